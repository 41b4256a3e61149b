/*
 * Turns an account dashboard export into titled sections of display metrics. Build makes a Global
 * account section, one section per reported strategy, and Market and Trend metrics when a strategy
 * observation is current for the same connected account. BuildLegacyWindow reshapes Build's output
 * into a fixed four-window layout, computes Position and Slots straight from the report, and
 * appends any other built sections after the four windows. EmptyLegacyWindow returns that layout
 * with every value unknown. Unknown values render as an em dash, and identity and freshness checks
 * decide whether observation or capacity data is used at all.
 */
namespace DorneRa.Application.Services;

using System.Globalization;
using DorneRa.Domain;

/// <summary>
/// Title is the key BuildLegacyWindow uses, compared ordinally, to match a built section to a
/// layout window.
/// </summary>
public sealed record AccountDashboardSummarySection(
    string Title,
    IReadOnlyList<AccountDashboardSummaryMetric> Metrics);

public static class AccountDashboardSummaryProjection
{
    /// <summary>
    /// Window titles and label order are fixed; titles must equal Build's section titles exactly,
    /// Winrate stands for Build's Win rate, and Position and Slots are never produced by Build.
    /// </summary>
    private static readonly (string Title, string[] Labels)[] LegacyWindowLayout =
    [
        ("Global", ["Opened", "Risk", "Unrealized P&L", "Realized P&L", "Closed", "Winrate"]),
        ("Future Trend Following", ["Position", "Risk", "Unrealized P&L", "Realized P&L", "Closed", "Winrate"]),
        ("Always The Trend [FR]", ["Trend", "Slots", "Unrealized P&L", "Realized P&L", "Winrate"]),
        ("Auto Trade", ["Trend", "Market", "Slots", "Unrealized P&L", "Realized P&L", "Winrate"]),
    ];

    /// <summary>
    /// Needs no report: every layout label becomes an em dash with neutral tone, and no extra
    /// strategy sections are appended.
    /// </summary>
    public static IReadOnlyList<AccountDashboardSummarySection> EmptyLegacyWindow()
        => LegacyWindowLayout
            .Select(layout => new AccountDashboardSummarySection(
                layout.Title,
                layout.Labels.Select(label => new AccountDashboardSummaryMetric(
                        label,
                        "—",
                        "No matching verified account or strategy observation is available.",
                        AccountDashboardSummaryTone.Neutral))
                    .ToArray()))
            .ToArray();

    public static IReadOnlyList<AccountDashboardSummarySection> BuildLegacyWindow(
        AccountDashboardExport report,
        AutoTradeLegacySignalProjection.DashboardObservation? observation = null,
        AutoTradeLegacySignalProjection.DashboardCapacity? capacity = null)
    {
        // Build's titles must be unique under ordinal comparison or ToDictionary throws; Build
        // renames a strategy called Global, so the Global key always holds the account-level
        // section.
        var sourceSections = Build(report, observation);
        var byTitle = sourceSections.ToDictionary(
            section => section.Title,
            StringComparer.Ordinal);
        var sections = LegacyWindowLayout.Select(layout =>
        {
            // A window with no built section leaves section null, so its labels fall back to the
            // unknown metric, except Position and Slots, which read the report directly.
            _ = byTitle.TryGetValue(layout.Title, out var section);
            var metrics = layout.Labels.Select(label => LegacyMetric(
                    report,
                    section,
                    layout.Title,
                    label,
                    capacity))
                .ToArray();
            return new AccountDashboardSummarySection(layout.Title, metrics);
        }).ToList();
        // Keep current observed strategies outside the frozen legacy order
        // instead of hiding them or changing the inherited four-window layout.
        sections.AddRange(sourceSections.Where(section =>
            !LegacyWindowLayout.Any(layout => layout.Title == section.Title)));
        return sections;
    }

    /// <summary>
    /// Position and Slots are computed here; other labels are copied from the built section. Trend
    /// and Market exist there only when Build accepted a current signal for that strategy, so
    /// otherwise they show the placeholder.
    /// </summary>
    private static AccountDashboardSummaryMetric LegacyMetric(
        AccountDashboardExport report,
        AccountDashboardSummarySection? section,
        string title,
        string label,
        AutoTradeLegacySignalProjection.DashboardCapacity? capacity)
    {
        if (label == "Position") return FutureTrendPosition(report);
        if (label == "Slots") return StrategySlots(report, title, capacity);
        // The copied metric is relabelled back to the layout spelling by the with expression
        // below.
        var sourceLabel = label == "Winrate" ? "Win rate" : label;
        var metric = section?.Metrics.FirstOrDefault(item => item.Label == sourceLabel);
        if (metric is null) return new AccountDashboardSummaryMetric(label, "—", "No matching verified account or strategy observation is available.", AccountDashboardSummaryTone.Neutral);
        // In the inherited Global window, Opened shows the exact verified occupancy count.
        return title == "Global" && label == "Opened"
            ? metric with { Value = report.Result.OccupiedSlots?.ToString(CultureInfo.InvariantCulture) ?? "—" }
            : metric with { Label = label };
    }

    /// <summary>
    /// Shows direction and symbol only when snapshots are complete and the Future Trend Following
    /// strategy has exactly one open, fully verified bracket; every other case returns the em dash
    /// with the same detail.
    /// </summary>
    private static AccountDashboardSummaryMetric FutureTrendPosition(AccountDashboardExport report)
    {
        var empty = new AccountDashboardSummaryMetric("Position", "—", "One identified, protected Future Trend Following position in complete account and order snapshots.", AccountDashboardSummaryTone.Neutral);
        var strategy = report.Result.Strategies.SingleOrDefault(item => item.Strategy == "Future Trend Following");
        if (!report.Result.CompleteSnapshots || strategy is null || strategy.Open != 1 || strategy.Unverified != 0) return empty;
        // Exactly one stop-covered bracket with positive open quantity must belong to the
        // strategy's intents; zero or several give the unknown value.
        var open = report.Result.Brackets.Where(item =>
            item.State == BracketProtectionState.StopCovered
            && item.OpenQuantity is > 0
            && strategy.IntentIds.Contains(item.IntentId, StringComparer.Ordinal)).ToArray();
        if (open.Length != 1) return empty;
        var intent = report.Input.Ledger.Intents.SingleOrDefault(item => item.Id == open[0].IntentId);
        if (intent is null) return empty;
        var instrument = intent.Plan.Draft.Instrument;
        // Falls back from DisplaySymbol to Symbol to StableKey, skipping blank or whitespace
        // values.
        var symbol = !string.IsNullOrWhiteSpace(instrument.DisplaySymbol) ? instrument.DisplaySymbol
            : !string.IsNullOrWhiteSpace(instrument.Symbol) ? instrument.Symbol : instrument.StableKey;
        // Any direction other than Buy shows as SELL. Example: Sell with a blank DisplaySymbol and
        // Symbol mes gives SELL MES.
        var direction = intent.Plan.Draft.Direction == OrderDirection.Buy ? "BUY " : "SELL ";
        return empty with { Value = direction + symbol.ToUpperInvariant() };
    }

    /// <summary>
    /// Counts open brackets plus waiting entries against a limit shown only when CurrentCapacity
    /// accepts the capacity observation.
    /// </summary>
    private static AccountDashboardSummaryMetric StrategySlots(
        AccountDashboardExport report,
        string title,
        AutoTradeLegacySignalProjection.DashboardCapacity? capacity)
    {
        var strategy = report.Result.Strategies.SingleOrDefault(item => item.Strategy == title);
        // A missing strategy entry does not block the count; only incomplete snapshots or
        // unverified brackets hide it.
        if (!report.Result.CompleteSnapshots || (strategy is not null && strategy.Unverified > 0))
            return new AccountDashboardSummaryMetric("Slots", "—", "Identified open brackets plus waiting entries for this strategy; the limit comes only from a matching active AutoTrade observation.", AccountDashboardSummaryTone.Neutral);
        var limit = CurrentCapacity(report, title, capacity)
            ? capacity!.MaximumSlots.ToString(CultureInfo.InvariantCulture)
            : "—";
        // Examples: 2 open and 1 awaiting with an accepted limit of 4 gives 3 / 4; the same counts
        // without capacity give 3 / —; no strategy entry with a limit of 4 gives 0 / 4; neither
        // gives —.
        var value = strategy is null && limit == "—"
            ? "—"
            : $"{(strategy?.Open ?? 0) + (strategy?.AwaitingEntry ?? 0)} / {limit}";
        return new AccountDashboardSummaryMetric("Slots", value, "Identified open brackets plus waiting entries for this strategy; the limit comes only from a matching active AutoTrade observation.", AccountDashboardSummaryTone.Neutral);
    }

    /// <summary>
    /// Accepts a capacity only if it names this window, has a limit from 1 to 1000, and comes from
    /// a live account update feed whose session start, connection key and account match the result,
    /// portfolio and ledger; any mismatch hides the limit.
    /// </summary>
    private static bool CurrentCapacity(
        AccountDashboardExport report,
        string title,
        AutoTradeLegacySignalProjection.DashboardCapacity? capacity)
    {
        if (capacity is null
            || capacity.MaximumSlots is < 1 or > 1000
            || capacity.StrategyLabel != title
            || report.Input.Source != AccountDashboardInputSource.AccountUpdateFeed
            || !report.Result.CompleteSnapshots
            || report.Input.Session is not { State: BrokerConnectionState.Connected } session
            || session.ConnectedAtUtc != capacity.Connection.ConnectedAtUtc
            || capacity.Connection.Key != report.Result.Connection
            || capacity.Account != report.Result.Account
            || capacity.Account != report.Input.Portfolio.Account
            || capacity.Account != report.Input.Ledger.Account
            || capacity.Connection.Key != report.Input.Portfolio.Connection)
            return false;
        return capacity.Connection.Key == report.Input.Ledger.Connection;
    }

    /// <summary>
    /// Per-strategy P&amp;L and every win rate stay unknown because nothing here attributes profit
    /// to a strategy or qualifies a FIFO accounting period.
    /// </summary>
    public static IReadOnlyList<AccountDashboardSummarySection> Build(AccountDashboardExport report,
        AutoTradeLegacySignalProjection.DashboardObservation? observation = null)
    {
        var result = report.Result;
        var currency = report.Configuration.Currency;
        var currentSignal = CurrentSignal(report, observation);
        var strategyTitles = result.Strategies.Select(strategy => strategy.Strategy).ToHashSet(StringComparer.Ordinal);
        // The signal label joins the set so the renamed Global title cannot collide with a section
        // created for the signal either.
        if (currentSignal) strategyTitles.Add(observation!.StrategyLabel);
        var globalStrategyTitle = "Global (strategy)";
        // Picks the first unused title: Global (strategy), then Global (strategy 2), and so on.
        // Example: if a strategy is already named Global (strategy), a strategy named Global
        // becomes Global (strategy 2).
        for (var suffix = 2; strategyTitles.Contains(globalStrategyTitle); suffix++)
            globalStrategyTitle = $"Global (strategy {suffix})";
        string DisplayTitle(string title) => title == "Global" ? globalStrategyTitle : title;
        var sections = new List<AccountDashboardSummarySection>
        {
            new("Global",
            [
                new("Opened", result.OccupiedSlots is { } occupied ? $"{occupied} / {report.Configuration.MaximumSlots}" : "—", "Observed nonzero positions plus active entry reservations; unknown until matching snapshots are complete.", AccountDashboardSummaryTone.Neutral),
                new("Closed", result.CompleteSnapshots ? result.Strategies.Sum(strategy => strategy.Closed).ToString(CultureInfo.InvariantCulture) : "—", "Identified closed brackets only, when matching snapshots are complete; this is not the count of all completed trades.", AccountDashboardSummaryTone.Neutral),
                new("Risk", Money(result.StopRisk.TotalRisk, currency), "Nominal stop risk from verified protection components; unknown when account evidence is incomplete.", AccountDashboardSummaryTone.Neutral),
                AccountPnl("Realized P&L", result.Values, "RealizedPnL", currency, "Broker-reported account value in the selected currency; its daily reset time is not inferred."),
                AccountPnl("Unrealized P&L", result.Values, "UnrealizedPnL", currency, "Broker-reported account value in the selected currency, subject to snapshot freshness."),
                new("Win rate", "—", "Requires a qualified FIFO trade accounting period; bracket counts cannot establish win rate.", AccountDashboardSummaryTone.Neutral),
            ]),
        };
        // Counts and their detail text switch to unknown together when snapshots are incomplete,
        // while Risk depends only on whether NominalStopRisk has a value.
        foreach (var strategy in result.Strategies)
        {
            sections.Add(new AccountDashboardSummarySection(DisplayTitle(strategy.Strategy),
            [
                new("Opened", result.CompleteSnapshots ? strategy.Open.ToString(CultureInfo.InvariantCulture) : "—", result.CompleteSnapshots ? $"Identified open brackets; {strategy.AwaitingEntry} awaiting entry and {strategy.Unverified} unverified." : "Matching account and order snapshots are incomplete; strategy occupancy is unverified.", AccountDashboardSummaryTone.Neutral),
                new("Closed", result.CompleteSnapshots ? strategy.Closed.ToString(CultureInfo.InvariantCulture) : "—", result.CompleteSnapshots ? "Identified closed brackets for this strategy, not completed FIFO campaigns." : "Matching account and order snapshots are incomplete; strategy closed brackets are unverified.", AccountDashboardSummaryTone.Neutral),
                new("Risk", Money(strategy.NominalStopRisk, currency), "Known only when every outstanding bracket in this strategy has a proven stop-risk component.", AccountDashboardSummaryTone.Neutral),
                new("Realized P&L", "—", "The broker account total is not attributed to this strategy.", AccountDashboardSummaryTone.Neutral),
                new("Unrealized P&L", "—", "The broker account total is not attributed to this strategy.", AccountDashboardSummaryTone.Neutral),
                new("Win rate", "—", "Requires strategy-attributed FIFO trade accounting.", AccountDashboardSummaryTone.Neutral),
            ]));
        }
        if (currentSignal)
        {
            var signal = observation!;
            AccountDashboardSummaryMetric[] metrics =
            [
                new("Market", signal.Signal.Market, signal.Signal.Detail + " The corresponding strategy observation recording is the signal evidence.", AccountDashboardSummaryTone.Neutral),
                new("Trend", signal.Signal.Trend, signal.Signal.Detail + " The corresponding strategy observation recording is the signal evidence.", AccountDashboardSummaryTone.Neutral),
            ];
            var signalTitle = DisplayTitle(signal.StrategyLabel);
            // Market and Trend are appended after a matching strategy's six metrics; a signal for
            // a strategy with no ledger entry gets its own two-metric section.
            var existing = sections.FindIndex(section => section.Title == signalTitle);
            if (existing < 0)
                sections.Add(new AccountDashboardSummarySection(signalTitle, metrics));
            else
                sections[existing] = sections[existing] with { Metrics = sections[existing].Metrics.Concat(metrics).ToArray() };
        }
        return sections;
    }

    /// <summary>
    /// Applies the same identity checks as CurrentCapacity, without the title and limit tests, and
    /// requires the signal to appear within the current connection and no later than the report's
    /// position time.
    /// </summary>
    private static bool CurrentSignal(AccountDashboardExport report,
        AutoTradeLegacySignalProjection.DashboardObservation? observation)
    {
        if (observation is null
            || report.Input.Source != AccountDashboardInputSource.AccountUpdateFeed
            || !report.Result.CompleteSnapshots
            || report.Input.Session is not { State: BrokerConnectionState.Connected } session
            || session.ConnectedAtUtc != observation.Connection.ConnectedAtUtc
            || observation.Connection.Key != report.Result.Connection
            || observation.Account != report.Result.Account
            || observation.Account != report.Input.Portfolio.Account
            || observation.Account != report.Input.Ledger.Account
            || observation.Connection.Key != report.Input.Portfolio.Connection
            || observation.Connection.Key != report.Input.Ledger.Connection
            || observation.MaximumAge <= TimeSpan.Zero
            || observation.Signal.AvailableAtUtc < observation.Connection.ConnectedAtUtc
            || observation.Signal.AvailableAtUtc > report.Result.PositionUtc)
            return false;
        // The signal must fit both its own MaximumAge and the configured MaximumAgeSeconds.
        // Example: a signal 30 seconds old passes a 60 second observation limit but fails a
        // configured 20 seconds.
        var age = report.Result.PositionUtc - observation.Signal.AvailableAtUtc;
        return age <= observation.MaximumAge
            && age <= TimeSpan.FromSeconds(report.Configuration.MaximumAgeSeconds);
    }

    /// <summary>
    /// A missing key gives null, shown as the em dash with neutral tone; zero is neutral too.
    /// </summary>
    private static AccountDashboardSummaryMetric AccountPnl(string label,
        IReadOnlyList<AccountDashboardValue> values, string key, string currency, string detail)
    {
        var amount = values.SingleOrDefault(value => value.Key == key)?.Amount;
        var tone = amount switch
        {
            > 0 => AccountDashboardSummaryTone.Positive,
            < 0 => AccountDashboardSummaryTone.Negative,
            _ => AccountDashboardSummaryTone.Neutral,
        };
        return new AccountDashboardSummaryMetric(label, Money(amount, currency), detail, tone);
    }

    /// <summary>
    /// Invariant N2 formatting turns 1234.5 with currency USD into 1,234.50 USD; null becomes the
    /// em dash.
    /// </summary>
    private static string Money(decimal? value, string currency)
        => value is null ? "—" : $"{value.Value.ToString("N2", CultureInfo.InvariantCulture)} {currency}";
}
