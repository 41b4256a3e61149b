/*
 * Turns a ledger snapshot into a realized-trade report. Each non-superseded execution becomes a
 * signed fill. Fills are grouped by contract key and replayed in time order against a first-in,
 * first-out book seeded from the configured opening lots; each crossing closes a lot, and whatever
 * is left stays open. Closed lots are then summarised per currency, per reporting-zone day and per
 * opening strategy, and drawn as a cumulative curve. Executions that cannot be read, and contracts
 * whose opening inventory is unknown, are reported as issues instead of matched.
 * TradeAccountingExport rebuilds the ledger from a stored report, reruns Build and rejects the
 * report unless the result is identical.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// Realized-trade accounting of one observed ledger: effective executions are matched first in,
/// first out within each contract, starting from the opening inventory the operator supplied (or a
/// flat book when the operator assumes it). Nothing is inferred that was not observed.
/// </summary>
public static class TradeAccounting
{
    /// <summary>
    /// One readable execution prepared for matching: Signed is positive for buys and negative for
    /// sells, and UnitFee is commission per unit, or null when unknown.
    /// </summary>
    private sealed record Fill(ObservedExecution Source, string Key, DateTimeOffset TimeUtc, decimal Signed, decimal Multiplier, decimal? UnitFee, string Strategy);

    /// <summary>
    /// A book entry whose Signed shrinks toward zero as later opposite fills consume it, while its
    /// price, time and per-unit fee stay those of the opening.
    /// </summary>
    private sealed class Open(string executionId, DateTimeOffset openedUtc, decimal signed, decimal price, decimal? unitFee, string strategy)
    {
        public string ExecutionId { get; } = executionId;
        public DateTimeOffset OpenedUtc { get; } = openedUtc;
        public decimal Signed { get; set; } = signed;
        public decimal Price { get; } = price;
        public decimal? UnitFee { get; } = unitFee;
        public string Strategy { get; } = strategy;
    }

    public static TradeAccountingReport Build(TradingLedgerSnapshot ledger, TradeAccountingConfiguration configuration, string productVersion)
    {
        var issues = new List<TradeAccountingIssue>();
        // Both zone lookups throw when the id is not found; with no unzoned id configured the zone
        // stays null, so broker times without a zone name cannot be read.
        var reporting = TimeZoneInfo.FindSystemTimeZoneById(configuration.ReportingTimeZoneId);
        var unzoned = configuration.UnzonedBrokerTimeZoneId is { Length: > 0 } id ? TimeZoneInfo.FindSystemTimeZoneById(id) : null;
        // Superseded executions are left out of matching and out of the input hash, but the full
        // list is still copied into the report.
        var effective = ledger.Executions.Where(execution => !execution.Superseded).ToArray();
        var fills = new List<Fill>();
        foreach (var observed in effective)
        {
            var execution = observed.Execution;
            var key = Key(execution.Instrument);
            var time = BrokerTime(execution.BrokerTime, unzoned);
            // An unrecognised side gives sign zero, which marks the execution unreadable on the
            // next line.
            var sign = execution.Side.ToUpperInvariant() switch { "BOT" or "BUY" => 1m, "SLD" or "SELL" => -1m, _ => 0m };
            if (time is null || sign == 0 || execution.Quantity <= 0)
            { issues.Add(new(key, execution.ExecutionId, "Execution time, side or quantity cannot be read; the execution is not matched.")); continue; }
            // Fees count only in the contract's currency; any other currency leaves them unknown.
            decimal? unitFee = observed.Commission is { } commission && commission.Currency.Equals(execution.Instrument.Currency, StringComparison.OrdinalIgnoreCase)
                ? commission.Amount / execution.Quantity : null;
            // Example: a sell of 3 with commission 6 in the contract's currency gives Signed -3
            // and UnitFee 2.
            fills.Add(new(observed, key, time.Value, sign * execution.Quantity, Multiplier(execution.Instrument), unitFee, Strategy(execution, ledger.Intents)));
        }

        var closed = new List<AccountedTradeLot>();
        var open = new List<AccountedOpenLot>();
        // Contracts are processed in ordinal key order, so the same input always yields lots in
        // the same order.
        foreach (var contract in fills.GroupBy(fill => fill.Key, StringComparer.Ordinal).OrderBy(group => group.Key, StringComparer.Ordinal))
        {
            // Fills with equal broker times fall back to the order in which they were first
            // observed.
            var ordered = contract.OrderBy(fill => fill.TimeUtc).ThenBy(fill => fill.Source.FirstObservationOrdinal).ToArray();
            var instrument = ordered[0].Source.Execution.Instrument;
            var book = new List<Open>();
            // Opening lots for this contract enter the book oldest first, so they are consumed
            // before any execution.
            var opening = configuration.OpeningLots.Where(lot => Key(lot.Instrument) == contract.Key).OrderBy(lot => lot.OpenedAtUtc).ToArray();
            foreach (var lot in opening)
                book.Add(new(lot.Id, lot.OpenedAtUtc, lot.SignedQuantity, lot.Price, lot.NativeFees is { } fees && lot.SignedQuantity != 0 ? fees / Math.Abs(lot.SignedQuantity) : null, lot.Strategy));
            // Without opening lots, a contract is matched only if a flat start is assumed;
            // otherwise one issue is recorded and none of its fills are matched.
            if (opening.Length == 0 && !configuration.AssumeFlatBeforeFirstExecution)
            { issues.Add(new(contract.Key, ordered[0].Source.Execution.ExecutionId, "Opening inventory is unknown; supply it or assume a flat book before the first execution.")); continue; }
            foreach (var fill in ordered)
            {
                var remaining = fill.Signed;
                // Matching continues only while the oldest lot's sign is opposite to what remains
                // of the fill; a same-sign fill skips the loop and is added to the book.
                while (remaining != 0 && book.Count > 0 && Math.Sign(book[0].Signed) != Math.Sign(remaining))
                {
                    var lot = book[0];
                    // Example: book lot +5 at 100, sell fill -3 at 104, multiplier 50: quantity 3,
                    // signed +3, gross (104-100)*3*50 = 600; the lot becomes +2 and remaining
                    // becomes 0.
                    var quantity = Math.Min(Math.Abs(lot.Signed), Math.Abs(remaining));
                    var signed = Math.Sign(lot.Signed) * quantity;
                    var exitPrice = fill.Source.Execution.Price;
                    var gross = (exitPrice - lot.Price) * signed * fill.Multiplier;
                    // An unknown fee on either side makes that fee null, and through the nullable
                    // subtraction the net profit as well.
                    decimal? entryFees = lot.UnitFee * quantity, exitFees = fill.UnitFee * quantity;
                    closed.Add(new(contract.Key, instrument.Symbol, instrument.Currency, fill.Multiplier, lot.ExecutionId, fill.Source.Execution.ExecutionId,
                        lot.OpenedUtc, fill.TimeUtc, signed, lot.Price, exitPrice, gross, entryFees, exitFees, gross - entryFees - exitFees, lot.Strategy, fill.Strategy));
                    // Because remaining has the opposite sign, subtracting from the lot and adding
                    // to remaining moves both toward zero by the matched quantity.
                    lot.Signed -= signed;
                    remaining += signed;
                    if (lot.Signed == 0) book.RemoveAt(0);
                }
                // Quantity left after the opposite lots run out opens a new lot in the fill's
                // direction; a sell of 8 against a +5 book leaves a short lot of -3.
                if (remaining != 0)
                    book.Add(new(fill.Source.Execution.ExecutionId, fill.TimeUtc, remaining, fill.Source.Execution.Price, fill.UnitFee, fill.Strategy));
            }
            // Lots still in the book become open lots, with fees rebuilt from the per-unit fee
            // times the size left.
            open.AddRange(book.Select(lot => new AccountedOpenLot(contract.Key, instrument.Symbol, instrument.Currency, lot.ExecutionId, lot.OpenedUtc,
                lot.Signed, lot.Price, lot.UnitFee * Math.Abs(lot.Signed), lot.Strategy)));
        }

        // Closed lots come out grouped by contract, so they are reordered by close time, then by
        // closing execution id; the curve's running totals follow this order.
        closed = closed.OrderBy(lot => lot.ClosedAtUtc).ThenBy(lot => lot.ClosingExecutionId, StringComparer.Ordinal).ToList();
        // The input hash covers account, connection, effective executions and configuration. The
        // daily split takes each lot's date after converting its close time into the reporting
        // zone.
        return new TradeAccountingReport
        {
            Account = ledger.Account,
            Connection = ledger.Connection,
            SourceState = ledger.State,
            ProductVersion = productVersion,
            ObservedThroughUtc = ledger.LastReceivedAtUtc,
            Configuration = configuration,
            InputSha256 = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { ledger.Account, ledger.Connection, Executions = effective, configuration }))),
            EffectiveExecutions = effective.Length,
            SupersededExecutions = ledger.Executions.Count - effective.Length,
            Executions = ledger.Executions,
            Intentions = ledger.Intents,
            Liquidations = ledger.Liquidations,
            Protections = ledger.Protections,
            ClosedLots = closed,
            OpenLots = open,
            Totals = Aggregate(closed, lot => (null, null)),
            Daily = Aggregate(closed, lot => (DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(lot.ClosedAtUtc, reporting).DateTime), null)),
            Strategies = Aggregate(closed, lot => (null, lot.OpeningStrategy)),
            RealizedCurve = Curve(closed),
            Issues = issues
        };
    }

    /// <summary>The IB contract id when known, else the instrument's stable key.</summary>
    private static string Key(ResolvedInstrument instrument) =>
        instrument.ConId > 0 ? $"IB:{instrument.ConId}" : "KEY:" + instrument.StableKey.ToUpperInvariant();

    /// <summary>
    /// A multiplier that is missing, unparsable or not positive counts as 1.
    /// </summary>
    private static decimal Multiplier(ResolvedInstrument instrument) =>
        decimal.TryParse(instrument.Multiplier, NumberStyles.Number, CultureInfo.InvariantCulture, out var multiplier) && multiplier > 0 ? multiplier : 1m;

    /// <summary>The strategy of the intent that reserved the order id, else the order reference, else manual.</summary>
    private static string Strategy(BrokerExecution execution, IReadOnlyList<OrderIntent> intents)
    {
        // An intent matches when its reservation has the same client id and the order id falls in
        // the half-open range from FirstOrderId; first 100 with count 5 covers ids 100 to 104. The
        // first matching intent wins.
        var reservation = intents.FirstOrDefault(intent => intent.Plan.Reservation is { } r && r.ClientId == execution.ClientId &&
            execution.OrderId >= r.FirstOrderId && execution.OrderId < r.FirstOrderId + r.Count);
        return reservation?.StrategySource?.Key ?? (execution.OrderReference.Length > 0 ? execution.OrderReference : "Manual");
    }

    /// <summary>IB times: "yyyyMMdd-HH:mm:ss" is UTC; "yyyyMMdd HH:mm:ss [zone]" is in the named or configured zone.</summary>
    private static DateTimeOffset? BrokerTime(string text, TimeZoneInfo? unzoned)
    {
        text = text.Trim();
        // The dash form is read as UTC.
        if (DateTime.TryParseExact(text, "yyyyMMdd-HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var utc))
            return new DateTimeOffset(utc, TimeSpan.Zero);
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The space form needs a date part and a time part, optionally followed by one zone name.
        if (parts.Length is 2 or 3 && DateTime.TryParseExact(parts[0] + " " + parts[1], "yyyyMMdd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
        {
            var zone = unzoned;
            // A named zone overrides the configured one; an unknown name, or no zone at all, makes
            // the time unreadable.
            if (parts.Length == 3 && !TimeZoneInfo.TryFindSystemTimeZoneById(parts[2], out zone)) return null;
            // The offset is taken for that local wall-clock time, so daylight saving in the zone
            // is applied.
            return zone is null ? null : new DateTimeOffset(local, zone.GetUtcOffset(local)).ToUniversalTime();
        }
        // Any other text falls back to the general invariant parser and is converted to UTC.
        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed.ToUniversalTime() : null;
    }

    /// <summary>
    /// A null day or strategy from the split merges all lots on that dimension, so a split
    /// returning (null, null) gives one total per currency.
    /// </summary>
    private static IReadOnlyList<TradeAccountingAggregate> Aggregate(IReadOnlyList<AccountedTradeLot> lots, Func<AccountedTradeLot, (DateOnly? Day, string? Strategy)> split) =>
        lots.GroupBy(lot => (lot.Currency, split(lot).Day, split(lot).Strategy))
            .OrderBy(group => group.Key.Currency, StringComparer.Ordinal).ThenBy(group => group.Key.Day).ThenBy(group => group.Key.Strategy, StringComparer.Ordinal)
            .Select(group =>
            {
                var items = group.ToArray();
                var quantity = items.Sum(lot => Math.Abs(lot.SignedQuantity));
                // Net total and win rate are given only when every lot's net is known; the fee
                // total likewise needs both fees on every lot.
                var known = items.All(lot => lot.NetProfit is not null);
                // Holding time is averaged weighted by quantity: one unit held 60 s and three
                // units held 20 s give (60 + 60) / 4 = 30 s.
                return new TradeAccountingAggregate(group.Key.Currency, group.Key.Day, group.Key.Strategy, items.Length, quantity,
                    items.Sum(lot => lot.GrossProfit),
                    items.All(lot => lot.EntryFees is not null && lot.ExitFees is not null) ? items.Sum(lot => lot.EntryFees!.Value + lot.ExitFees!.Value) : null,
                    known ? items.Sum(lot => lot.NetProfit!.Value) : null,
                    items.Count(lot => lot.NetProfit > 0), items.Count(lot => lot.NetProfit < 0), items.Count(lot => lot.NetProfit == 0),
                    items.Count(lot => lot.NetProfit is null),
                    known ? Math.Round(100m * items.Count(lot => lot.NetProfit > 0) / items.Length, 2) : null,
                    quantity == 0 ? null : (double)items.Sum(lot => Math.Abs(lot.SignedQuantity) * (decimal)lot.HoldingTime.TotalSeconds) / (double)quantity);
            }).ToArray();

    /// <summary>Cumulative net and drawdown from its running peak, per currency; unknown once a lot's net is unknown.</summary>
    private static IReadOnlyList<RealizedTradePoint> Curve(IReadOnlyList<AccountedTradeLot> lots)
    {
        var points = new List<RealizedTradePoint>();
        // Each currency keeps its own running total and peak, and its lots stay in the close-time
        // order set by Build.
        foreach (var currency in lots.GroupBy(lot => lot.Currency).OrderBy(group => group.Key, StringComparer.Ordinal))
        {
            decimal? total = 0, peak = 0;
            foreach (var lot in currency)
            {
                // Adding an unknown net makes the total null, and it stays null for the rest of
                // that currency.
                total = total + lot.NetProfit;
                // Peak starts at zero, so nets of 50 and then -70 give a total of -20, a peak of
                // 50 and a drawdown of 70.
                peak = total is null ? null : Math.Max(peak!.Value, total.Value);
                points.Add(new(currency.Key, lot.ClosedAtUtc, total, total is null ? null : peak - total));
            }
        }
        return points;
    }
}

/// <summary>Reads a trade-accounting report back and rebuilds it from its own inputs before trusting it.</summary>
public static class TradeAccountingExport
{
    /// <summary>
    /// Used both to read a report and to serialize both sides of the comparison, so the two texts
    /// are formatted alike.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new() { WriteIndented = true };

    public static async Task<TradeAccountingReport> ReadVerifiedAsync(Stream input, CancellationToken token = default)
    {
        // A JSON null document deserializes to null and is rejected here.
        var report = await JsonSerializer.DeserializeAsync<TradeAccountingReport>(input, JsonOptions, token)
            ?? throw new InvalidDataException("Missing trade accounting report.");
        // Only schema version 1 with this matching method is accepted.
        if (report.SchemaVersion != 1 || report.Method != "observed-execution-fifo-v1")
            throw new InvalidDataException("Unsupported trade accounting format.");
        // The ledger is rebuilt from the inputs the report carries, including its superseded
        // executions.
        var ledger = new TradingLedgerSnapshot
        {
            Account = report.Account, Connection = report.Connection, State = report.SourceState, LastReceivedAtUtc = report.ObservedThroughUtc,
            Executions = report.Executions, Intents = report.Intentions, Liquidations = report.Liquidations, Protections = report.Protections
        };
        // Build is rerun with the stored configuration and product version, and the two serialized
        // texts must match exactly, so an edited figure, lot or issue makes the read fail.
        if (JsonSerializer.Serialize(TradeAccounting.Build(ledger, report.Configuration, report.ProductVersion), JsonOptions) != JsonSerializer.Serialize(report, JsonOptions))
            throw new InvalidDataException("Trade accounting results differ from the executions they were built from.");
        return report;
    }
}
