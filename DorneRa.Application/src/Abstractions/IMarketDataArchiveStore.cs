/*
 * Defines a sink that archives market data by kind: quotes, realtime, historical and daily bars,
 * trade prints and depth. Default interface methods route composite inputs to those per-kind
 * appenders. A replay event goes by its bar or daily bar, and a broker market event by its quote,
 * bar, trade or depth. Restored realtime bars pass through AppendHistoricalRealtimeBarAsync, which
 * by default joins the live realtime path unless an implementation overrides it. Flushing, runtime
 * context and instrument registration default to completed no-ops.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Abstractions;

public interface IMarketDataArchiveStore
{
    ValueTask AppendQuoteAsync(QuoteTick quote, CancellationToken cancellationToken = default);

    ValueTask AppendRealtimeBarAsync(RealtimeBarSnapshot bar, CancellationToken cancellationToken = default);

    ValueTask AppendHistoricalBarAsync(HistoricalBarSnapshot bar, CancellationToken cancellationToken = default);

    ValueTask AppendDailyBarAsync(DailyBarSnapshot bar, CancellationToken cancellationToken = default);

    ValueTask AppendTradePrintAsync(TradePrint trade, CancellationToken cancellationToken = default);

    ValueTask AppendMarketDepthAsync(MarketDepthSnapshot depth, CancellationToken cancellationToken = default);

    /// <summary>
    /// Bar is checked before DailyBar, so an event carrying both archives only the bar; with
    /// neither set, nothing is written and a completed task is returned.
    /// </summary>
    ValueTask AppendRestoredEventAsync(ReplayEvent item, CancellationToken token = default)
    {
        if (item.Bar is not null)
            return AppendHistoricalRealtimeBarAsync(item.Bar, token);
        if (item.DailyBar is not null)
            return AppendDailyBarAsync(item.DailyBar, token);
        return ValueTask.CompletedTask;
    }

    Task FlushAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <summary>
    /// Validate runs before any routing, so whatever it rejects never reaches an appender; after
    /// that the first non-null of quote, bar and trade wins, in that order, and any other event
    /// goes to AppendMarketDepthAsync.
    /// </summary>
    ValueTask AppendMarketEventAsync(BrokerMarketEvent item, CancellationToken cancellationToken = default)
    {
        item.Validate();
        if (item.Quote is { } quote)
            return AppendQuoteAsync(quote, cancellationToken);
        if (item.Bar is { } bar)
            return AppendRealtimeBarAsync(bar, cancellationToken);
        if (item.Trade is { } trade)
            return AppendTradePrintAsync(trade, cancellationToken);
        return AppendMarketDepthAsync(item.Depth, cancellationToken);
    }

    ValueTask AppendRuntimeContextAsync(InstrumentRuntimeState state, CancellationToken cancellationToken = default) =>
        ValueTask.CompletedTask;

    ValueTask RegisterInstrumentAsync(
        ResolvedInstrument instrument,
        QuotePreferences preferences,
        CancellationToken cancellationToken = default,
        IReadOnlyList<BenchmarkRelation>? benchmarks = null,
        bool isSystemInstrument = false,
        ReplayRuntimeStatus? runtimeStatus = null) =>
        ValueTask.CompletedTask;

    /// <summary>
    /// Forwarding to AppendRealtimeBarAsync means restored bars land alongside live ones unless an
    /// implementation overrides this method.
    /// </summary>
    ValueTask AppendHistoricalRealtimeBarAsync(RealtimeBarSnapshot bar, CancellationToken cancellationToken = default) =>
        AppendRealtimeBarAsync(bar, cancellationToken);
}
