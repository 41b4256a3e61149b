/*
 * Finds futures in the saved watchlist whose expiry falls within the configured lead window of the
 * workspace's local date, asks the broker for the nearest later contract, and rewrites workspace
 * state to point at it. RunAsync walks a working copy of the watchlist; for each swap,
 * MigrateInstrumentAsync saves that list, carries quote preferences over, retargets other
 * instruments' daily benchmarks and remaps layout cards, benchmark relations and dashboard
 * indicators. Diagnostics gets an info event per swap and a warning for each self-comparison or
 * failed contract refresh. The watchlist list is shared mutable state: each swap edits it in place
 * and saves it before the next instrument is examined.
 */
using System.Globalization;
using DorneRa.Application.Coordinators;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>Automatically advances expired future instruments to their successor and preserves dependent workspace state.</summary>
public sealed class FuturesRolloverService(
    WorkspaceCoordinator workspace,
    BrokerSessionCoordinator broker,
    InstrumentRuntimeCoordinator runtime,
    DiagnosticsCoordinator diagnostics,
    FuturesRolloverOptions? options = null,
    TimeProvider? timeProvider = null)
{
    private readonly WorkspaceCoordinator _workspace = workspace;
    private readonly BrokerSessionCoordinator _broker = broker;
    private readonly InstrumentRuntimeCoordinator _runtime = runtime;
    private readonly DiagnosticsCoordinator _diagnostics = diagnostics;
    /// <summary>
    /// Normalized once here, so LeadDays read in RunAsync and RecordInfoAsync is the normalized
    /// value.
    /// </summary>
    private readonly FuturesRolloverOptions _options = (options ?? new()).Normalize();
    /// <summary>
    /// Both "today" and every diagnostic timestamp come from this provider.
    /// </summary>
    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;

    public async Task<FuturesRolloverResult> RunAsync(CancellationToken cancellationToken = default)
    {
        // A calendar date in the workspace time zone, not UTC, so expiry distances are counted in
        // that zone's days.
        var today = ResolveWorkspaceToday();
        var watchlist = (await _workspace.LoadWatchlistAsync(cancellationToken)).ToList();
        var replacements = new List<FuturesRolloverReplacement>();
        var warnings = new List<FuturesRolloverWarning>();

        // Iterates a snapshot array because the loop body replaces or removes entries of the live
        // list, which would break enumeration of the list itself.
        foreach (var instrument in watchlist.ToArray())
        {
            if (!IsFuture(instrument))
            {
                continue;
            }

            // May return a broker-refreshed instrument that has already replaced the entry in the
            // working watchlist.
            var currentInstrument = await ResolveExpiryIfMissingAsync(instrument, watchlist, cancellationToken);
            // With LeadDays 5 and expiry on the 20th: today the 14th gives 6 days and is skipped,
            // today the 15th gives 5 and rolls; an already past expiry gives a negative count and
            // also rolls.
            if (!TryResolveFutureExpiryDate(currentInstrument, out var expiryDate)
                || (expiryDate.Date - today).Days > _options.LeadDays)
            {
                continue;
            }

            // Candidates must expire after both the current expiry and today; the earliest wins,
            // ties go to display symbol order. No candidate throws, ending the run while swaps
            // already saved stay saved.
            var next = (await _broker.GetProximalFuturesContractsAsync(currentInstrument, 8, cancellationToken))
                .Select(candidate => new
                {
                    Instrument = candidate,
                    Expiry = TryResolveFutureExpiryDate(candidate, out var candidateExpiry) ? candidateExpiry : (DateTime?)null
                })
                .Where(candidate => candidate.Expiry is { } candidateExpiry
                    && candidateExpiry.Date > expiryDate.Date
                    && candidateExpiry.Date > today)
                .OrderBy(candidate => candidate.Expiry)
                .ThenBy(candidate => candidate.Instrument.DisplaySymbol)
                .FirstOrDefault()?.Instrument
                ?? throw new InvalidOperationException($"{currentInstrument.DisplaySymbol} reaches its expiration date on {expiryDate:yyyy-MM-dd}, but IB did not return a later proximal future contract.");
            // Merged means the successor is already in the watchlist, so the old entry will be
            // dropped instead of overwritten.
            var merged = watchlist.Any(instrument => instrument.StableKey.Equals(next.StableKey, StringComparison.OrdinalIgnoreCase));
            // The system-instrument check runs before any migration, so a rejected successor
            // leaves this instrument's workspace state untouched.
            if (merged
                && _runtime.GetState(next.StableKey)?.IsSystemInstrument is true)
            {
                throw new InvalidOperationException($"{currentInstrument.DisplaySymbol} cannot roll into {next.DisplaySymbol} because that successor is a reserved system instrument.");
            }

            await MigrateInstrumentAsync(currentInstrument, next, watchlist, merged, warnings, cancellationToken);
            await RecordInfoAsync(currentInstrument, next, expiryDate, merged, cancellationToken);
            replacements.Add(new()
            {
                OldInstrument = currentInstrument,
                NewInstrument = next,
                ExpiryDate = expiryDate,
                MergedWithExisting = merged
            });
        }

        // Runs after every swap so that instruments whose keys were just rolled out of the
        // watchlist are unsubscribed, lose display interest and leave the runtime. Any other
        // instrument (a market pulse future, one still in the watchlist) is kept.
        var retained = watchlist.Select(instrument => instrument.StableKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var removed = _runtime.Snapshot().Where(state => !retained.Contains(state.Instrument.StableKey)
            && replacements.Any(replacement => replacement.OldInstrument.StableKey.Equals(state.Instrument.StableKey, StringComparison.OrdinalIgnoreCase))).ToArray();
        foreach (var state in removed)
        {
            // Each removed instrument is unsubscribed first, then its display interest is cleared.
            await _broker.UnsubscribeAsync(state.Instrument.StableKey, cancellationToken);
            _broker.SetDisplayInterest(state.Instrument.StableKey, false);
        }
        // Passes every current runtime key except the removed ones, so only the rolled-out states
        // are dropped.
        _runtime.RemoveMissing(_runtime.Snapshot().Select(state => state.Instrument.StableKey).Except(removed.Select(state => state.Instrument.StableKey)));

        return new()
        {
            Replacements = replacements,
            RemovedExpiredInstruments = removed.Select(state => state.Instrument).ToArray(),
            Warnings = warnings
        };
    }

    /// <summary>
    /// Contacts the broker only when no expiry can be parsed from the instrument as it stands.
    /// </summary>
    private async Task<ResolvedInstrument> ResolveExpiryIfMissingAsync(ResolvedInstrument instrument, List<ResolvedInstrument> watchlist, CancellationToken cancellationToken)
    {
        if (TryResolveFutureExpiryDate(instrument, out _))
        {
            return instrument;
        }

        try
        {
            var resolved = await _broker.ResolveAsync(instrument, cancellationToken);
            // Overwrites in place without persisting; the list is saved only if a roll later
            // reaches MigrateInstrumentAsync.
            ReplaceInWatchlist(watchlist, instrument.StableKey, resolved, false);
            return resolved;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation propagates; any other failure is recorded in diagnostics only and the
            // unrefreshed instrument is returned, which usually then fails the expiry parse and is
            // skipped.
            await WarnAsync(instrument, $"{instrument.DisplaySymbol}: unable to refresh contract details before rollover: {exception.Message}", cancellationToken);
            return instrument;
        }
    }

    private async Task MigrateInstrumentAsync(ResolvedInstrument oldInstrument, ResolvedInstrument newInstrument, List<ResolvedInstrument> watchlist, bool merged, List<FuturesRolloverWarning> warnings, CancellationToken cancellationToken)
    {
        // Watchlist must be updated and saved before preferences, because the dependent scan below
        // reads the updated list.
        ReplaceInWatchlist(watchlist, oldInstrument.StableKey, newInstrument, merged);
        await _workspace.SaveWatchlistAsync(watchlist, cancellationToken);

        // When merged, the successor keeps its own existing preferences; otherwise the old
        // contract's preferences are carried over under the new key.
        var preferences = await _workspace.LoadPreferencesAsync(merged ? newInstrument.StableKey : oldInstrument.StableKey, cancellationToken);
        preferences = preferences with { InstrumentKey = newInstrument.StableKey };
        await SaveRolloverPreferencesAsync(newInstrument, preferences, oldInstrument.StableKey, newInstrument.StableKey, warnings, cancellationToken);

        // Dependents are watchlist entries plus runtime system instruments, de-duplicated by key
        // and excluding both contracts themselves.
        foreach (var dependent in watchlist
            .Concat(_runtime.Snapshot().Where(state => state.IsSystemInstrument).Select(state => state.Instrument))
            .DistinctBy(instrument => instrument.StableKey, StringComparer.OrdinalIgnoreCase)
            .Where(instrument => !instrument.StableKey.Equals(newInstrument.StableKey, StringComparison.OrdinalIgnoreCase)
                && !instrument.StableKey.Equals(oldInstrument.StableKey, StringComparison.OrdinalIgnoreCase)))
        {
            var dependentPreferences = await _workspace.LoadPreferencesAsync(dependent.StableKey, cancellationToken);
            // Dependents already benchmarked on the successor are re-saved too, which reapplies
            // them to the runtime and forces a benchmark reload.
            if (string.Equals(dependentPreferences.DailyBenchmarkInstrumentKey, oldInstrument.StableKey, StringComparison.OrdinalIgnoreCase)
                || string.Equals(dependentPreferences.DailyBenchmarkInstrumentKey, newInstrument.StableKey, StringComparison.OrdinalIgnoreCase))
            {
                await SaveRolloverPreferencesAsync(dependent, dependentPreferences, oldInstrument.StableKey, newInstrument.StableKey, warnings, cancellationToken);
            }
        }

        var layout = await _workspace.LoadLayoutAsync(cancellationToken);
        var migratedLayout = MigrateLayout(layout, oldInstrument.StableKey, newInstrument.StableKey, newInstrument.DisplaySymbol);
        await _workspace.SaveLayoutAsync(migratedLayout, cancellationToken);
        // A relation comparing the successor with itself is kept as is; only a warning is added.
        if (migratedLayout.Benchmarks.Any(relation => relation.SourceInstrumentKey.Trim().Equals(newInstrument.StableKey, StringComparison.OrdinalIgnoreCase)
            && relation.BenchmarkInstrumentKey.Trim().Equals(newInstrument.StableKey, StringComparison.OrdinalIgnoreCase)))
        {
            warnings.Add(await WarnAsync(newInstrument, $"{newInstrument.DisplaySymbol}: intraday comparison unavailable because rollover would compare the contract with itself. Choose another benchmark. The explicit selection is retained without automatic fallback.", cancellationToken));
        }
    }

    private async Task SaveRolloverPreferencesAsync(ResolvedInstrument instrument, QuotePreferences preferences, string oldKey, string newKey, List<FuturesRolloverWarning> warnings, CancellationToken cancellationToken)
    {
        // Only an exact case-insensitive match on the old key is remapped; any other benchmark
        // passes through unchanged.
        var daily = string.Equals(preferences.DailyBenchmarkInstrumentKey, oldKey, StringComparison.OrdinalIgnoreCase)
            ? newKey
            : preferences.DailyBenchmarkInstrumentKey;
        // Example: the successor carried over a daily benchmark on the old key; it becomes the
        // successor's own key, so it is cleared to null and a warning follows.
        var selfReference = string.Equals(daily, instrument.StableKey, StringComparison.OrdinalIgnoreCase);
        var updated = preferences with { DailyBenchmarkInstrumentKey = selfReference ? null : daily };
        await _workspace.SavePreferencesAsync(updated, cancellationToken);
        // Preferences are persisted first, then applied to the runtime, then the broker reloads
        // context only for instruments that have runtime state.
        _runtime.ApplyPreferences(updated);
        var state = _runtime.GetState(instrument.StableKey);
        if (state is not null)
        {
            await _broker.RecordRuntimeContextAsync(state.Instrument, cancellationToken: cancellationToken, forceDailyBenchmarkReload: true);
        }

        if (selfReference)
        {
            warnings.Add(await WarnAsync(instrument, $"{instrument.DisplaySymbol}: daily benchmark cleared because rollover would compare the contract with itself. Choose another daily benchmark.", cancellationToken));
        }
    }

    /// <summary>
    /// Only the last entry matching oldKey is acted on, since the scan runs from the end and
    /// returns on the first hit; no match leaves the list unchanged.
    /// </summary>
    private static void ReplaceInWatchlist(List<ResolvedInstrument> watchlist, string oldKey, ResolvedInstrument replacement, bool removeIfReplacementExists)
    {
        // Checked before any change, so a replacement whose key equals oldKey counts as already
        // existing.
        var replacementAlreadyExists = watchlist.Any(instrument => instrument.StableKey.Equals(replacement.StableKey, StringComparison.OrdinalIgnoreCase));
        for (var i = watchlist.Count - 1; i >= 0; i--)
        {
            if (!watchlist[i].StableKey.Equals(oldKey, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (removeIfReplacementExists && replacementAlreadyExists)
            {
                watchlist.RemoveAt(i); return;
            }
            // Overwriting keeps the instrument's position in the watchlist.
            watchlist[i] = replacement;
            return;
        }
    }

    private static WorkspaceLayoutDocument MigrateLayout(WorkspaceLayoutDocument layout, string oldKey, string newKey, string newDisplaySymbol)
    {
        // Computed before remapping: true when the successor already has its own relation with a
        // non-blank benchmark.
        var targetRelationExists = layout.Benchmarks.Any(relation => relation.SourceInstrumentKey.Equals(newKey, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(relation.BenchmarkInstrumentKey));
        // Card remapping is delegated to WorkspaceLayouts.RemapCard.
        layout = WorkspaceLayouts.RemapCard(layout, oldKey, newKey);

        return layout with
        {
            Benchmarks = layout.Benchmarks
                .Where(relation => !targetRelationExists || !relation.SourceInstrumentKey.Equals(oldKey, StringComparison.OrdinalIgnoreCase))
                .Select(benchmark => benchmark with
                {
                    SourceInstrumentKey = ReplaceKey(benchmark.SourceInstrumentKey, oldKey, newKey),
                    BenchmarkInstrumentKey = ReplaceKey(benchmark.BenchmarkInstrumentKey, oldKey, newKey),
                    BenchmarkDisplaySymbol = benchmark.BenchmarkInstrumentKey.Equals(oldKey, StringComparison.OrdinalIgnoreCase)
                        ? newDisplaySymbol
                        : benchmark.BenchmarkDisplaySymbol
                })
                .ToList(),
            Dashboard = layout.Dashboard with
            {
                Indicators = layout.Dashboard.Indicators.Select(indicator => indicator with
                {
                    SourceInstrumentKey = ReplaceKey(indicator.SourceInstrumentKey, oldKey, newKey),
                    BenchmarkInstrumentKey = ReplaceKey(indicator.BenchmarkInstrumentKey, oldKey, newKey)
                }).ToList()
            }
        };
    }

    /// <summary>
    /// Whole-value case-insensitive match only; keys that merely contain oldKey are left alone.
    /// </summary>
    private static string ReplaceKey(string value, string oldKey, string newKey)
        => value.Equals(oldKey, StringComparison.OrdinalIgnoreCase) ? newKey : value;

    /// <summary>
    /// The message carries both contract ids, the expiry, the lead window and the merged flag in
    /// lower case.
    /// </summary>
    private async Task RecordInfoAsync(ResolvedInstrument oldInstrument, ResolvedInstrument newInstrument, DateTime expiryDate, bool merged, CancellationToken cancellationToken)
        => await _diagnostics.RecordAsync(new IBrokerDiagnosticsEvent
        {
            TimestampUtc = _timeProvider.GetUtcNow(),
            Severity = BrokerDiagnosticSeverity.Info,
            Kind = BrokerDiagnosticKind.Request,
            Source = "futures-rollover",
            InstrumentKey = newInstrument.StableKey,
            Message = $"{oldInstrument.DisplaySymbol} ({oldInstrument.ConId}) rolled to {newInstrument.DisplaySymbol} ({newInstrument.ConId}) before {expiryDate:yyyy-MM-dd}; lead={_options.LeadDays} days; merged={merged.ToString().ToLowerInvariant()}."
        }, cancellationToken);

    /// <summary>
    /// Records the event and returns the warning; callers decide whether it joins the result's
    /// warning list.
    /// </summary>
    private async Task<FuturesRolloverWarning> WarnAsync(ResolvedInstrument instrument, string message, CancellationToken cancellationToken)
    {
        await _diagnostics.RecordAsync(new()
        {
            TimestampUtc = _timeProvider.GetUtcNow(),
            Severity = BrokerDiagnosticSeverity.Warning,
            Kind = BrokerDiagnosticKind.Request,
            Source = "futures-rollover",
            InstrumentKey = instrument.StableKey,
            Message = message
        }, cancellationToken);
        return new() { Instrument = instrument, Message = message };
    }

    private DateTime ResolveWorkspaceToday()
    {
        // The workspace's default zone decides where the day boundary falls.
        var timeZone = WorkspaceTimeZone.Resolve(WorkspaceTimeZone.DefaultId);
        return TimeZoneInfo.ConvertTime(_timeProvider.GetUtcNow(), timeZone).Date;
    }

    /// <summary>
    /// Only security type FUT, compared case-insensitively, is treated as a future.
    /// </summary>
    private static bool IsFuture(ResolvedInstrument instrument) => instrument.SecurityType.Equals("FUT", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Priority is RealExpirationDate, then LastTradeDateOrContractMonth, then ContractMonth; each
    /// date field also accepts a month-only value. Also used to rank broker candidates.
    /// </summary>
    public static bool TryResolveFutureExpiryDate(ResolvedInstrument instrument, out DateTime expiryDate)
    {
        if (TryParseIbDate(instrument.RealExpirationDate, out expiryDate)
            || TryParseIbDate(instrument.LastTradeDateOrContractMonth, out expiryDate))
        {
            return true;
        }

        if (TryParseIbMonth(instrument.ContractMonth, out expiryDate))
        {
            return true;
        }

        expiryDate = default;
        return false;
    }

    private static bool TryParseIbDate(string value, out DateTime date)
    {
        var text = value.Trim();
        // Only the first eight characters are parsed, so "20240315 08:30" yields March 15, 2024.
        if (text.Length >= 8
            && DateTime.TryParseExact(text[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
        {
            return true;
        }

        return TryParseIbMonth(text, out date);
    }

    private static bool TryParseIbMonth(string value, out DateTime date)
    {
        var text = value.Trim();
        if (text.Length >= 6
            && DateTime.TryParseExact(text[..6], "yyyyMM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var month))
        {
            // A month-only value resolves to the month's last day: "202406" becomes June 30, 2024,
            // and "202402" becomes February 29, 2024.
            date = new DateTime(month.Year, month.Month, DateTime.DaysInMonth(month.Year, month.Month));
            return true;
        }

        date = default;
        return false;
    }
}
