/*
 * Turns a captured replay prefix into a NetLiquidation history and exports it. BuildAsync reads
 * the archive up to a given event count and keeps only the portfolio events of one recording that
 * belong to the requested account and connection. Reconstruct replays those events through a
 * RecordedPortfolioCoordinator and records a running peak and drawdown per currency, starting a
 * new segment at each gap. It then groups the points into segment and daily periods and hashes the
 * inputs. Verify re-runs Reconstruct on a deserialized report and rejects it unless the serialized
 * forms match; PointsCsv writes the points with invariant formatting.
 */
using DorneRa.Application.Abstractions;
using DorneRa.Domain;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace DorneRa.Application.Services;

/// <summary>Reconstructs an observed NetLiquidation history from captured portfolio inputs.</summary>
public static class PortfolioEquityHistory
{
    /// <summary>
    /// Reads events in archive order and stops after exactly eventsProcessed of them, counting
    /// every event rather than only the kept ones. Those kept are passed on with their availability
    /// time.
    /// </summary>
    public static async Task<PortfolioEquityReport> BuildAsync(IReplayArchive reader, ReplayArchiveDescriptor archive, long eventsProcessed, string sourceRecordingId,
        string account, string connection, PortfolioEquityConfiguration configuration, string productVersion, CancellationToken token = default, DateTimeOffset? positionUtc = null)
    {
        token.ThrowIfCancellationRequested();
        if (eventsProcessed < 0 || eventsProcessed > archive.EventCount) throw new ArgumentOutOfRangeException(nameof(eventsProcessed));
        // An archive with no parts is treated as its own single part when checking that the
        // recording is present.
        var parts = archive.Parts.Count == 0 ? new[] { archive } : archive.Parts;
        if (!parts.Any(part => part.Kind == ReplayRecordingKind.Portfolio && part.SourceRecordingId == sourceRecordingId))
            throw new ArgumentException("The selected portfolio recording is not in the captured archive.");
        // connections maps each (account, generation) pair to the connection announced by that
        // pair's SnapshotStarted event, so later events of the same generation can be matched.
        var inputs = new List<PortfolioEquityInput>(); var connections = new Dictionary<(string Account, string Generation), string>();
        long count = 0; var position = archive.StartUtc;
        // With eventsProcessed at zero no events are read, and the position stays at the archive's
        // StartUtc.
        if (eventsProcessed > 0) await foreach (var value in ReplayArchiveStream.ReadAsync(reader, archive, token))
        {
            token.ThrowIfCancellationRequested(); position = value.AvailableAtUtc; count++;
            if (value.SourceRecordingId == sourceRecordingId && value.Portfolio is { } eventFrame)
            {
                var key = (eventFrame.Account, eventFrame.Generation);
                if (eventFrame.Kind == PortfolioEventKind.SnapshotStarted) connections[key] = eventFrame.Connection;
                // Without a matching recorded connection, an account alone is not enough to join replay history.
                if ((eventFrame.Kind == PortfolioEventKind.SnapshotStarted && eventFrame.Connection == connection) ||
                    (eventFrame.Account == account && connections.GetValueOrDefault(key) == connection))
                    inputs.Add(new(eventFrame, value.AvailableAtUtc));
            }
            if (count == eventsProcessed) break;
        }
        // Reached when the stream ends before eventsProcessed events were read.
        if (count != eventsProcessed) throw new InvalidDataException("The captured replay prefix could not be read in full.");
        if (positionUtc is { } selected)
        {
            // An explicit position may not fall before the last event read, since inputs after it
            // would be missing, or past the archive end.
            if (selected < position || selected > archive.EndUtc) throw new ArgumentOutOfRangeException(nameof(positionUtc));
            position = selected;
        }
        return Reconstruct(new()
        {
            Archive = archive, EventsProcessed = count, PositionUtc = position, SourceRecordingId = sourceRecordingId, Account = account,
            Connection = connection, Configuration = configuration, ProductVersion = productVersion, Inputs = inputs
        }, token);
    }

    /// <summary>Recomputes all derived values from verified complete inputs; it does not trust a serialized result.</summary>
    public static PortfolioEquityReport Reconstruct(PortfolioEquityReport input, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (input.SchemaVersion != 1 || input.Method != "observed-net-liquidation-v1") throw new InvalidDataException("Unsupported equity history format.");
        if (String.IsNullOrWhiteSpace(input.Account) || String.IsNullOrWhiteSpace(input.Connection) || String.IsNullOrWhiteSpace(input.SourceRecordingId))
            throw new ArgumentException("A recorded account, connection and source are required.");
        // Rejects zero, negative and longer-than-one-day gaps. FindSystemTimeZoneById below throws
        // if the zone id is unknown.
        if (input.Configuration.MaximumObservationGapSeconds is < 1 or > 86400) throw new ArgumentException("Observation gap must be between 1 and 86400 seconds.");
        var zone = TimeZoneInfo.FindSystemTimeZoneById(input.Configuration.ReportingTimeZoneId);
        var maximumGap = TimeSpan.FromSeconds(input.Configuration.MaximumObservationGapSeconds);
        var coordinator = new RecordedPortfolioCoordinator();
        // peaks holds, per currency, the highest amount in the current segment and the receipt
        // time of the last accepted observation.
        var points = new List<PortfolioEquityPoint>(); var gaps = new List<PortfolioEquityGap>(); var peaks = new Dictionary<string, (decimal Peak, DateTimeOffset Seen)>(StringComparer.Ordinal);
        int segment = 0, ordinal = 0; PortfolioSnapshot? lastState = null;
        // Each cut clears every peak and advances the segment, so the next point starts a fresh
        // peak equal to its own amount.
        void Cut(DateTimeOffset time, string reason) { gaps.Add(new(ordinal, time, reason)); peaks.Clear(); segment++; }
        foreach (var observed in input.Inputs)
        {
            token.ThrowIfCancellationRequested(); var entry = observed.Event; var time = observed.AvailableAtUtc;
            // ordinal is pre-incremented, so Inputs[ordinal - 2] is the previous input. For the
            // third input, ordinal becomes 3 and index 1 is compared with index 2. Availability
            // must not decrease and must not exceed the report position.
            if (time > input.PositionUtc || entry.ReceivedAtUtc > time || ++ordinal > 1 && time < input.Inputs[ordinal - 2].AvailableAtUtc)
                throw new InvalidDataException("Equity input availability is invalid for the captured replay prefix.");
            var previous = lastState;
            coordinator.Apply(new() { Kind = ReplayEventKind.Portfolio, Sequence = ordinal, AvailableAtUtc = entry.ReceivedAtUtc, SourceRecordingId = input.SourceRecordingId, Portfolio = entry });
            // Picks the coordinator's state for the requested account and connection, or null when
            // there is none.
            lastState = coordinator.Snapshot().FirstOrDefault(row => row.Portfolio.Account == input.Account && row.Portfolio.Connection == input.Connection)?.Portfolio;
            if (entry.Kind == PortfolioEventKind.SnapshotStarted) Cut(time, entry.Account == input.Account ? "New account snapshot; continuity must be re-established." : "Another account was selected on this connection.");
            // A cut is recorded only on the change from Ready to not Ready, so a run of incomplete
            // states adds one gap.
            if (lastState is not { State: PortfolioState.Ready }) { if (previous is { State: PortfolioState.Ready }) Cut(time, "Account snapshot is unavailable or incomplete."); continue; }
            if (entry.Generation != lastState.Generation || entry.Account != input.Account) continue;
            // A cut happens when a Currency value differs from the one the previous state held for
            // that currency, including when the previous state had none.
            if (entry.Kind == PortfolioEventKind.AccountValue && entry.Value?.Key == "Currency" && previous?.Values.FirstOrDefault(value => value.Key == "Currency" && value.Currency == entry.Value.Currency)?.RawValue != entry.Value.RawValue)
                Cut(time, "Reported account currency changed; no conversion was inferred.");
            // On the first Ready state after a non-Ready one, every NetLiquidation value in the
            // snapshot is taken. After that, only an event that itself carries NetLiquidation
            // yields a point.
            var completed = previous is not { State: PortfolioState.Ready };
            var equityValues = completed
                ? lastState.Values.Where(value => value.Key == "NetLiquidation")
                : entry.Kind == PortfolioEventKind.AccountValue && entry.Value?.Key == "NetLiquidation" ? new[] { entry.Value } : Enumerable.Empty<AccountValue>();
            // A snapshot that completes without NetLiquidation still cuts the history.
            if (completed && !equityValues.Any()) Cut(time, "Complete snapshot contains no NetLiquidation observation.");
            foreach (var value in equityValues)
            {
                // The parsed number must match the raw text, and the value may not be newer than
                // its event. For example, with a 300 s gap, a value received at 10:04:00 but
                // available at 10:10:00 is 360 s old, so it is cut and skipped.
                if (String.IsNullOrWhiteSpace(value.Currency) || value.Number is not { } amount || PortfolioProjection.ParseNumber(value.RawValue) != amount || value.ReceivedAtUtc > entry.ReceivedAtUtc || time - value.ReceivedAtUtc > maximumGap)
                {
                    Cut(time, "NetLiquidation amount, currency or receipt time is unavailable, inconsistent or too old.");
                    continue;
                }
                // The spacing rule also applies between consecutive observations of one currency:
                // a receipt earlier than the last one, or more than the gap later, restarts the
                // peak.
                if (peaks.TryGetValue(value.Currency, out var current) && (value.ReceivedAtUtc < current.Seen || value.ReceivedAtUtc - current.Seen > maximumGap))
                    Cut(time, "NetLiquidation observation gap or backwards receipt time; peak restarted.");
                var peak = peaks.TryGetValue(value.Currency, out var previousPeak) ? Math.Max(previousPeak.Peak, amount) : amount;
                var drawdown = peak - amount;
                points.Add(new(ordinal, entry.Id, time, value.ReceivedAtUtc, entry.Generation, value.Currency, segment, amount, peak, drawdown,
                    peak <= 0 ? null : 100m * drawdown / peak));
                peaks[value.Currency] = (peak, value.ReceivedAtUtc);
            }
        }
        // Conditions are checked in order, so an unusable last state takes precedence over the
        // point count, staleness and peak checks.
        var status = lastState is not { State: PortfolioState.Ready } ? "Last account state is unavailable or incomplete; historical observations only."
            : points.Count == 0 ? "No usable NetLiquidation observation in the captured prefix."
            : input.PositionUtc - points[^1].ValueReceivedAtUtc > maximumGap ? "Last NetLiquidation observation is older than the configured gap; no value is extrapolated."
            : peaks.Count == 0 ? "Last NetLiquidation observation is unusable; historical observations only." : "Observed account value at the captured prefix; cash-flow effects are not separated.";
        // GroupBy never yields empty groups, so rows[0] exists. Max over the nullable percentages
        // skips nulls.
        static PortfolioEquityPeriod Period(IEnumerable<PortfolioEquityPoint> source, string currency, int segment, DateOnly? day)
        {
            var rows = source.ToArray(); return new(currency, segment, day, rows.Length, rows[0].Value, rows[^1].Value, rows[^1].Value - rows[0].Value, rows.Max(row => row.Drawdown), rows.Max(row => row.DrawdownPercent));
        }
        var segments = points.GroupBy(point => (point.Currency, point.Segment)).Select(group => Period(group, group.Key.Currency, group.Key.Segment, null)).ToArray();
        // Days are calendar dates of AvailableAtUtc in the reporting time zone, split further by
        // currency and segment.
        var daily = points.GroupBy(point => (point.Currency, point.Segment, Day: DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(point.AvailableAtUtc, zone).DateTime)))
            .Select(group => Period(group, group.Key.Currency, group.Key.Segment, group.Key.Day)).ToArray();
        // The hash covers only the inputs and settings, not the derived points, gaps or status.
        var inputSha256 = System.Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            input.SchemaVersion,
            input.Method,
            input.Account,
            input.Connection,
            input.SourceRecordingId,
            input.Archive,
            input.EventsProcessed,
            input.PositionUtc,
            input.Configuration,
            input.Inputs
        })));
        // Assumptions are reset to the default report's text, so an edited value in a serialized
        // report makes Verify fail.
        token.ThrowIfCancellationRequested(); return input with
        {
            InputSha256 = inputSha256, Points = points, Gaps = gaps,
            Segments = segments, Daily = daily, Status = status, Assumptions = new PortfolioEquityReport().Assumptions
        };
    }
}

/// <summary>Verifies and exports a previously captured equity report.</summary>
public static class PortfolioEquityExport
{
    public static JsonSerializerOptions JsonOptions { get; } = new() { WriteIndented = true };

    /// <summary>Reads, derives and checksums a report without invoking any broker operation.</summary>
    public static async Task<PortfolioEquityReport> ReadVerifiedAsync(Stream input, CancellationToken token = default)
        => Verify(await JsonSerializer.DeserializeAsync<PortfolioEquityReport>(input, JsonOptions, token) ??
            throw new InvalidDataException("Missing equity report."), token);

    /// <summary>Rejects changed or internally inconsistent exported input; derived results are recomputed, not trusted.</summary>
    public static PortfolioEquityReport Verify(PortfolioEquityReport report, CancellationToken token = default)
    {
        var computed = PortfolioEquityHistory.Reconstruct(report, token);
        // Both sides are serialized with the same options. Any difference in hash, points,
        // periods, status or assumptions from the recomputed report throws, and the caller
        // receives the report unchanged.
        if (JsonSerializer.Serialize(report, JsonOptions) != JsonSerializer.Serialize(computed, JsonOptions))
            throw new InvalidDataException("Equity report fingerprint or derived results differ from its inputs.");
        return report;
    }

    /// <summary>
    /// Writes a header followed by one row per point. Each row repeats the report-level identity
    /// columns, so a row can be read on its own.
    /// </summary>
    public static string PointsCsv(PortfolioEquityReport report)
    {
        var result = new StringBuilder();
        // Every cell is quoted and rows end with CRLF.
        void Row(params object?[] values) => result.AppendJoin(',', values.Select(Cell)).Append("\r\n");
        Row("SchemaVersion", "Method", "InputSha256", "Account", "Connection", "SourceRecordingId", "InputOrdinal", "EventId", "AvailableAtUtc", "ValueReceivedAtUtc", "Generation", "Currency", "Segment", "NetLiquidation", "SegmentPeak", "Drawdown", "DrawdownPercent");
        foreach (var point in report.Points)
            Row(report.SchemaVersion, report.Method, report.InputSha256, report.Account, report.Connection, report.SourceRecordingId, point.InputOrdinal, point.EventId, point.AvailableAtUtc,
                point.ValueReceivedAtUtc, point.Generation, point.Currency, point.Segment, point.Value, point.Peak, point.Drawdown, point.DrawdownPercent);
        return result.ToString();
    }

    static string Cell(object? value)
    {
        // Timestamps are converted to UTC in round-trip "O" format, other formattable values use
        // the invariant culture, and null becomes an empty cell.
        var text = value is DateTimeOffset timestamp ? timestamp.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture)
            : value is IFormattable formattable ? formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : value?.ToString() ?? "";
        // Only strings get the apostrophe prefix, so negative numbers stay numeric. The prefix
        // applies to a string that starts with +, -, = or @ after leading whitespace, or that
        // begins with a tab, CR or LF, so a spreadsheet does not read it as a formula.
        if (value is string &&
            (text.TrimStart().FirstOrDefault() is '+' or '-' or '=' or '@' || text.Length > 0 && text[0] is '\t' or '\n' or '\r'))
            text = "'" + text;
        // Embedded double quotes are doubled inside the quoted cell.
        return "\"" + text.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }
}
