/*
 * Replays one recorded event into an instrument runtime. The caller owns a set of instrument keys
 * that the recording has marked as no longer present. Capture events are only validated.
 * Instrument definitions register the instrument, set its role, status and benchmarks, and add its
 * key to or remove it from that set. Every other event is skipped for removed keys, gets a
 * placeholder instrument if its key is unknown, and is then dispatched by kind to the matching
 * runtime call. The same set must be passed on every call, so that later events see the effect of
 * earlier definitions.
 */
using DorneRa.Application.Coordinators;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

internal static class RecordedMarketProjection
{
    public static void Apply(
        InstrumentRuntimeCoordinator runtime,
        HashSet<string> removed,
        ReplayEvent item)
    {
        if (item.Kind == ReplayEventKind.Capture)
        {
            RecordingCaptureEvent.Validate(item);
            return;
        }
        // Only Capture events may carry a capture payload; any other kind that has one is rejected
        // as a mismatched payload.
        if (item.Capture is not null)
            throw InvalidPayload();
        if (item.Kind == ReplayEventKind.Instrument)
        {
            var definition = item.Definition ?? throw InvalidPayload();
            runtime.EnsureInstrument(
                definition.Instrument,
                definition.Preferences,
                subscribed: true,
                isSystemInstrument: definition.IsSystemInstrument);
            runtime.SetInstrumentRole(
                definition.Instrument.StableKey,
                definition.IsSystemInstrument);
            if (definition.RuntimeStatus is { } status)
                runtime.ApplyReplayStatus(definition.Instrument.StableKey, status);
            // A status explicitly marked not present puts the key in the removed set. No status,
            // or a present status, takes it out again, so a later definition can bring an
            // instrument back.
            if (definition.RuntimeStatus is { IsPresent: false })
                removed.Add(definition.Instrument.StableKey);
            else
                removed.Remove(definition.Instrument.StableKey);
            // When the definition has no benchmarks, relations are resolved from the instruments
            // now in the runtime snapshot, which includes the one just ensured above.
            runtime.SetBenchmarks(definition.Benchmarks
                ?? LegacyBenchmarkRelationResolver.Resolve(
                    [],
                    runtime.Snapshot().Select(state => state.Instrument).ToArray()));
            return;
        }

        // Market events for an instrument removed by an earlier definition are dropped without
        // error.
        if (removed.Contains(item.InstrumentKey))
            return;
        // A market event can arrive before any definition for its key. In that case a placeholder
        // is created that uses the key as both persistence key and display symbol, with empty
        // currency and security type, so the event can still be applied.
        if (runtime.GetState(item.InstrumentKey) is null)
            runtime.EnsureInstrument(
                new()
                {
                    PersistenceKey = item.InstrumentKey,
                    DisplaySymbol = item.InstrumentKey,
                    Currency = "",
                    SecurityType = "",
                },
                new() { InstrumentKey = item.InstrumentKey },
                subscribed: true);
        switch (item.Kind)
        {
            case ReplayEventKind.Quote:
                var quote = item.Quote ?? throw InvalidPayload();
                // The held quote is read before the new one is applied. For example, a
                // non-synthetic quote with Last 10.5 arriving while the held Last is 10.2 is
                // applied with Last 10.2 and Volume 0.
                var held = runtime.GetState(item.InstrumentKey)?.Quote;
                // Only these last-price sources are kept as recorded; for any other source the
                // last price and size stay those of the last live trade print (zero before one),
                // volume is zeroed and component volume cleared, before applying.
                runtime.ApplyQuote(quote.LastSource switch
                {
                    QuoteLastSource.Synthetic =>
                        quote,
                    _ => quote with
                    {
                        Last = held?.Last ?? 0m,
                        LastSize = held?.LastSize ?? 0m,
                        Volume = 0,
                        Components = quote.Components is null
                            ? null
                            : quote.Components with { Volume = null },
                    },
                });
                break;
            case ReplayEventKind.RealtimeBar:
                runtime.ApplyRealtimeBar(item.Bar ?? throw InvalidPayload());
                break;
            case ReplayEventKind.HistoricalRealtimeBar:
                runtime.ApplyHistoricalRealtimeBar(item.Bar ?? throw InvalidPayload());
                break;
            case ReplayEventKind.HistoricalBar:
                runtime.ApplyHistoricalBars([item.HistoricalBar ?? throw InvalidPayload()]);
                break;
            case ReplayEventKind.DailyBar:
                runtime.ApplyDailyBar(
                    item.DailyBar ?? throw InvalidPayload(),
                    item.IsContext);
                break;
            case ReplayEventKind.TradePrint:
                // Context prints take the historical path and never touch the quote's last price.
                if (item.IsContext)
                    runtime.ApplyHistoricalTradePrint(item.Trade ?? throw InvalidPayload());
                else
                {
                    var trade = item.Trade ?? throw InvalidPayload();
                    // After the print is applied, an eligible print overwrites the current quote's
                    // last price, its size and its component last timestamp. An ineligible print,
                    // or one for an instrument with no quote yet, leaves the quote as it was.
                    runtime.ApplyTradePrint(trade);
                    // A live print of the tape is the quote's last.
                    if (TradePricePolicy.IsEligible(trade) && runtime.GetState(item.InstrumentKey)?.Quote is { } current)
                        runtime.ApplyQuote(current with
                        {
                            Last = trade.Price,
                            LastSize = trade.Size,
                            Components = current.Components is null ? null : current.Components with { Last = trade.TimestampUtc },
                        });
                }
                break;
            case ReplayEventKind.MarketDepth:
                runtime.ApplyMarketDepth(item.Depth ?? throw InvalidPayload());
                break;
            // Any kind not listed above is rejected in the same way as a missing payload.
            default:
                throw InvalidPayload();
        }
    }

    private static InvalidDataException InvalidPayload() =>
        new("Recording payload does not match its event type.");
}
