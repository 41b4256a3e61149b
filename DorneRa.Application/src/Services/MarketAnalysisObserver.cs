/*
 * Turns successive snapshots of each instrument's runtime state into market-analysis events by
 * remembering, per instrument key, the last trigger activity, the last accepted halt state and
 * when it was accepted. Observe compares each new reading with that memory and then stores the
 * reading. Halt and resume rows come only from fresh live quotes. Book and spread rows come only
 * on false-to-true edges, and tape rows only when a revision counter rises. Retain prunes memory
 * for instruments no longer tracked. Both public methods lock the same object, so calls from
 * several threads take turns on the shared dictionary.
 */
using System.Globalization;
using DorneRa.Domain;
namespace DorneRa.Application.Services;

public sealed class MarketAnalysisObserver
{
    /// <summary>
    /// Invariant number format with a space as group separator, used by Quantity so that 12345.5
    /// renders as "12 345.5".
    /// </summary>
    private static readonly NumberFormatInfo DeskNumbers = CreateDeskNumbers();
    private readonly object _sync = new();
    /// <summary>
    /// Keys compare case-insensitively. The stored ConId lets Observe treat a key reused for a
    /// different contract as unseen.
    /// </summary>
    private readonly Dictionary<string, (int? ConId, MarketTriggerActivity Activity, TradingHaltState OperationalHalt, DateTimeOffset HaltOccurredUtc)> _previous = new(StringComparer.OrdinalIgnoreCase);

    public void Retain(IEnumerable<string> keys)
    {
        lock (_sync)
        {
            // Every remembered key outside this set is dropped, so an instrument that is added
            // again starts as unseen and emits no edge rows on its first observation.
            var current = keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // ToArray snapshots the keys to drop, because the dictionary cannot be modified while
            // its key collection is being enumerated.
            foreach (var key in _previous.Keys.Where(key => !current.Contains(key)).ToArray())
            {
                _previous.Remove(key);
            }
        }
    }

    public IReadOnlyList<MarketAnalysisEvent> Observe(InstrumentRuntimeState state, DateTimeOffset nowUtc)
    {
        lock (_sync)
        {
            var key = state.Instrument.StableKey;
            // System instruments yield no events and leave the memory untouched.
            if (state.IsSystemInstrument)
            {
                return Array.Empty<MarketAnalysisEvent>();
            }

            var current = MarketTriggerObservation.Read(state, nowUtc);
            // A stored entry counts only when its ConId matches the instrument's; otherwise
            // previous is the default tuple.
            var found = _previous.TryGetValue(key, out var seen)
                && seen.ConId == state.Instrument.ConId;
            var previous = found ? seen : default;
            var rows = new List<MarketAnalysisEvent>();
            var quote = state.Quote;
            // When the halt component carries its own timestamp, it takes precedence over the
            // quote timestamp.
            var timestamp = quote?.Components?.HaltState ?? quote?.TimestampUtc;
            // For an unseen instrument, -1 acts as a value unequal to every real halt state. A
            // first accepted halted quote therefore emits TradingHalt, while a first NotHalted
            // quote emits nothing.
            var operationalHalt = found
                ? previous.OperationalHalt
                : (TradingHaltState)(-1);
            var haltOccurred = found ? previous.HaltOccurredUtc : DateTimeOffset.MinValue;
            // A halt state is accepted only from a subscribed, live quote no older than 30 seconds
            // whose timestamp is not earlier than the last accepted one. This keeps a stale or
            // out-of-order quote from reverting the remembered state.
            if (state.IsSubscribed && quote is not null
                && (quote.FeedState ?? state.QuoteStatus.State) == InstrumentFeedStateKind.Live
                && QuoteFreshness.Fresh(timestamp, nowUtc, TimeSpan.FromSeconds(30))
                && timestamp >= haltOccurred
                && quote.HaltState is TradingHaltState.NotHalted or TradingHaltState.VolatilityHalt or TradingHaltState.GeneralHalt)
            {
                if (quote.HaltState != operationalHalt)
                {
                    if (quote.HaltState is TradingHaltState.VolatilityHalt or TradingHaltState.GeneralHalt)
                    {
                        Add(MarketAnalysisKind.TradingHalt, timestamp!.Value,
                            quote.HaltState == TradingHaltState.VolatilityHalt
                                ? "Volatility halt · trading suspended"
                                : "Trading halt · trading suspended");
                    }
                    else if (operationalHalt is TradingHaltState.VolatilityHalt or TradingHaltState.GeneralHalt)
                    {
                        // A resume row needs an earlier accepted halt, so moving from the unseen
                        // value to NotHalted adds nothing.
                        Add(MarketAnalysisKind.TradingResumed, timestamp!.Value, "Trading resumed · halt lifted");
                    }
                }

                // The accepted state and its timestamp are stored even when unchanged, which
                // raises the lower bound for later quotes.
                operationalHalt = quote.HaltState;
                haltOccurred = timestamp!.Value;
            }

            _previous[key] = (state.Instrument.ConId, current, operationalHalt, haltOccurred);
            // On first sight the reading only seeds memory. Halt rows may still be returned, but
            // no edge comparisons are made.
            if (!found)
            {
                return rows;
            }

            var bookPreferences = state.Preferences.Triggers;
            // Fires only on the false-to-true edge. When the alert also rises in the same reading,
            // only the alert row is added.
            if (!previous.Activity.BookEvent && current.BookEvent && !current.BookAlert)
            {
                AddBlock(MarketAnalysisKind.BookEvent,
                    (decimal)bookPreferences.BookBlockEventValue);
            }

            if (!previous.Activity.BookAlert && current.BookAlert)
            {
                AddBlock(MarketAnalysisKind.BookAlert, (decimal)bookPreferences.BookBlockAlertValue);
            }

            if (!previous.Activity.SpreadAlert && current.SpreadAlert)
            {
                rows.Add(new()
                {
                    TimestampUtc = quote!.TimestampUtc,
                    ObservedUtc = nowUtc,
                    InstrumentKey = key,
                    DisplaySymbol = state.Instrument.DisplaySymbol,
                    Kind = MarketAnalysisKind.SpreadAlert,
                    Message = FormattableString.Invariant($"Spread is exceeding limits ({quote.Ask - quote.Bid})"),
                    Evidence = FormattableString.Invariant($"bid {quote.Bid} / ask {quote.Ask} · spread {quote.Ask - quote.Bid} · threshold {bookPreferences.BookSpreadAlertValue}")
                });
            }
            var bar = state.Bars.FirstOrDefault();
            // Tape rows follow a growing revision counter rather than a boolean edge, so each new
            // fresh tape event adds a row even while the flag stays on.
            if (current.TapeEventFresh && current.TapeEventRevision > previous.Activity.TapeEventRevision)
            {
                AddTape(MarketAnalysisKind.TapeEvent, bookPreferences.TapeTransactionEventValue);
            }

            if (current.TapeAlertFresh && current.TapeAlertRevision > previous.Activity.TapeAlertRevision)
            {
                AddTape(MarketAnalysisKind.TapeAlert, bookPreferences.TapeTransactionAlertValue);
            }

            return rows;

            void Add(MarketAnalysisKind kind, DateTimeOffset timestamp, string message)
                => rows.Add(new()
                {
                    TimestampUtc = timestamp,
                    ObservedUtc = nowUtc,
                    InstrumentKey = key,
                    DisplaySymbol = state.Instrument.DisplaySymbol,
                    Kind = kind,
                    Message = message
                });

            void AddBlock(MarketAnalysisKind kind, decimal threshold)
            {
                // A bid size at or above the threshold reads as buying at the bid; anything else,
                // including a null bid size, reads as selling at the ask. Example: with threshold
                // 5000 and bid size 6000, the message is "BUYING block (6 000)" followed by the
                // bid.
                var buying = (current.BidSize >= threshold);
                var size = buying ? current.BidSize : current.AskSize;
                var at = buying ? quote!.Bid : quote!.Ask;
                rows.Add(new()
                {
                    TimestampUtc = quote!.TimestampUtc,
                    ObservedUtc = nowUtc,
                    InstrumentKey = key,
                    DisplaySymbol = state.Instrument.DisplaySymbol,
                    Kind = kind,
                    Message = (buying ? "BUYING" : "SELLING") + " block (" + (size.HasValue ? Quantity(size.Value) : "—") + ")" + At(at),
                    Direction = buying ? MarketAnalysisDirection.Up : MarketAnalysisDirection.Down,
                    Evidence = FormattableString.Invariant($"bid size {LiquidityNumber(current.BidSize)} / ask size {LiquidityNumber(current.AskSize)} · threshold {threshold}")
                });
            }

            void AddTape(MarketAnalysisKind kind, long threshold)
            {
                // Bars are read newest first: index 0 is the current bar and index 1 the one
                // before it. With a single bar, previousClose is 0 and the direction is None.
                var previousClose = state.Bars.Count > 1 ? state.Bars[1].Close : 0;
                rows.Add(new()
                {
                    TimestampUtc = bar!.TimestampUtc,
                    ObservedUtc = nowUtc,
                    InstrumentKey = key,
                    DisplaySymbol = state.Instrument.DisplaySymbol,
                    Kind = kind,
                    Message = "Transaction (" + Quantity(bar.Volume) + ")" + At(bar.Close),
                    Direction = previousClose <= 0 || bar.Close <= 0 || bar.Close == previousClose
                        ? MarketAnalysisDirection.None
                        : bar.Close > previousClose ? MarketAnalysisDirection.Up : MarketAnalysisDirection.Down,
                    Evidence = FormattableString.Invariant($"five-second volume {bar.Volume} · threshold {threshold}")
                });
            }
        }
    }

    private static NumberFormatInfo CreateDeskNumbers()
    {
        var numbers = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
        numbers.NumberGroupSeparator = " ";
        return numbers;
    }

    private static string Quantity(decimal value)
        => value.ToString("#,##0.####", DeskNumbers);

    /// <summary>
    /// A non-positive price leaves out the " at" suffix.
    /// </summary>
    private static string At(decimal price)
        => price <= 0 ? "" : " at " + price.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A null size shows as a dash in the evidence text.
    /// </summary>
    internal static string LiquidityNumber(decimal? value)
        => value?.ToString(CultureInfo.InvariantCulture) ?? "—";
}
