/*
 * Turns an observation report into CSV text, with one header row and then one row per decision
 * frame, or one row per dispatch when a frame holds a combined batch. The header gains four batch
 * columns only when the report method is the combined v4 method. Every cell, header values
 * excepted, goes through Cell, which formats with the invariant culture, prefixes formula-leading
 * strings with an apostrophe, and wraps the value in double quotes.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public static class StrategyObservationCsv
{
    public static string Write(StrategyObservationReport report)
    {
        bool combined = report.Header.Method == "committed-combined-account-priority-v4";
        var text = new StringBuilder("session,account,strategy,event_index,source_file,source_sequence,signal_utc,dispatch_utc,enabled,disposition,candidate,direction,quantity,entry,stop,target,order_notional,stop_risk,reasons,method,raw_market_candidate,account_selected_candidate,account_candidate_checks_json");
        if (combined) text.Append(",batch_priority,dispatch_order,reservations_before_json,account_gross_after");
        text.Append('\n');
        foreach (var frame in report.Decisions)
        {
            var batch = frame.Decision.Combined;
            // Each row is a tuple of decision, strategy label and extra values. A plain frame uses
            // the configured label and no extras. A batch dispatch gets priority, a 1-based order
            // (the first dispatch is 1), its reservations as JSON and the gross notional after.
            var rows = batch is null
                ? new[] { (frame.Decision, report.Header.Configuration.StrategyLabel, Array.Empty<object?>()) }
                : batch.Dispatches.Select((d, i) => (d.Decision, d.StrategyLabel, new object?[] { batch.Priority, i + 1, JsonSerializer.Serialize(d.ReservationsBefore), d.Decision.Risk?.GrossNotionalAfter }));
            foreach (var row in rows)
            {
                var item = row.Item1;
                // The candidate column prefers the account-selected key, then the FutureTrend key,
                // then the AutoTrade key. Times use the round-trip "O" format.
                var values = new object?[] { report.Header.SessionId, report.Header.Configuration.Account, row.Item2, frame.Index, frame.RecordingPath, frame.MarketEvent.Sequence, frame.MarketEvent.AvailableAtUtc.ToString("O"), frame.Context.NowUtc.ToString("O"), frame.ProposalsEnabled, item.Disposition, item.AccountSelection is { } selection ? selection.SelectedCandidateKey : item.FutureTrend?.CandidateKey ?? item.AutoTrade?.CandidateKey, item.Draft?.Direction.ToString(), item.Draft?.Quantity, item.Draft?.EntryLimit, item.Draft?.StopPrice, item.Draft?.TargetPrice, item.Risk?.OrderNotional, item.Risk?.StopRisk, string.Join(" | ", item.Reasons), report.Header.Method, item.AutoTrade?.CandidateKey, item.AccountSelection?.SelectedCandidateKey, item.AccountSelection is null ? null : JsonSerializer.Serialize(item.AccountSelection.EvaluatedCandidates) };
                text.AppendLine(string.Join(',', values.Concat(row.Item3).Select(Cell)));
            }
        }
        return text.ToString();
    }

    internal static string Cell(object? value)
    {
        // A null format with the invariant culture keeps decimals as "1.5" on any machine. A null
        // value becomes an empty cell.
        var text = value is IFormattable formattable
            ? formattable.ToString(null, CultureInfo.InvariantCulture) ?? ""
            : value?.ToString() ?? "";
        // Only strings are checked, so the string "-5" becomes "'-5" while the decimal -5 stays as
        // it is. TrimStart keeps leading spaces from hiding the character, and an empty string
        // yields '\0', which is not in the set.
        if (value is string && "\t\r=+-@".Contains(text.TrimStart().FirstOrDefault()))
            text = "'" + text;
        // Inner quotes are doubled, so a"b is written as "a""b".
        return $"\"{text.Replace("\"", "\"\"")}\"";
    }
}
