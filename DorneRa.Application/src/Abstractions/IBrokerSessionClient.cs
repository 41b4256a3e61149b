/*
 * Defines the broker session: connection lifecycle, instrument search and resolution, market-data
 * subscriptions, and asynchronous streams of session snapshots, diagnostics, quotes, bars, trade
 * prints and depth. Disposal goes through IAsyncDisposable. Connecting, searching, resolving,
 * subscribing and realtime-bar backfill must be implemented. Permission switches, tick backfill
 * and per-feed toggles are optional. Unlike the order client's defaults, these optional members
 * fail through a faulted task rather than a thrown exception.
 */
using DorneRa.Application.Services;
using DorneRa.Domain;
using System;
using System.Collections.Generic;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Threading;

namespace DorneRa.Application.Abstractions;

public interface IBrokerSessionClient : IAsyncDisposable
{
    /// <summary>
    /// Current session state; ReadSessionUpdatesAsync streams further snapshots of the same type.
    /// </summary>
    BrokerSessionSnapshot Snapshot { get; }
    IAsyncEnumerable<BrokerSessionSnapshot> ReadSessionUpdatesAsync(CancellationToken cancellationToken = default);
    IAsyncEnumerable<IBrokerDiagnosticsEvent> ReadDiagnosticsAsync(CancellationToken cancellationToken = default);
    IAsyncEnumerable<QuoteTick> ReadQuoteTicksAsync(CancellationToken cancellationToken = default);
    IAsyncEnumerable<RealtimeBarSnapshot> ReadRealtimeBarsAsync(CancellationToken cancellationToken = default);
    IAsyncEnumerable<TradePrint> ReadTradePrintsAsync(CancellationToken cancellationToken = default);
    IAsyncEnumerable<MarketDepthSnapshot> ReadMarketDepthAsync(
        CancellationToken cancellationToken = default);
    Task ConnectAsync(BrokerSessionOptions options, CancellationToken cancellationToken = default);
    Task DisconnectAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ResolvedInstrument>> SearchAsync(string query, CancellationToken cancellationToken = default);
    Task<ResolvedInstrument> ResolveAsync(ResolvedInstrument instrument, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ResolvedInstrument>> FindFutureChainAsync(ResolvedInstrument seed, CancellationToken cancellationToken = default);
    /// <summary>
    /// The cancellation token comes before the optional request. A positional call that supplies a
    /// request must therefore also pass a token; a named argument avoids this.
    /// </summary>
    Task<BrokerSubscriptionResult> SubscribeAsync(
        ResolvedInstrument instrument,
        CancellationToken cancellationToken = default,
        BrokerSubscriptionRequest? request = null);
    /// <summary>
    /// The two overloads differ only by request type, Base100AnchorBackfillRequest or
    /// HistoricalRealtimeBarBackfillRequest. The compiler picks one from the static type of the
    /// argument.
    /// </summary>
    Task<IReadOnlyList<RealtimeBarSnapshot>> BackfillHistoricalRealtimeBarsAsync(
        ResolvedInstrument instrument,
        Base100AnchorBackfillRequest request,
        CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RealtimeBarSnapshot>> BackfillHistoricalRealtimeBarsAsync(
        ResolvedInstrument instrument,
        HistoricalRealtimeBarBackfillRequest request,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Unsubscribing is keyed by the instrument key string, not by the ResolvedInstrument passed to
    /// SubscribeAsync.
    /// </summary>
    Task UnsubscribeAsync(string instrumentKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Both permission switches take the expected connection identity and account string with the
    /// flag. Their defaults return a faulted task, so NotSupportedException appears only when the
    /// task is awaited.
    /// </summary>
    Task SetRealAccountApiWritesEnabledAsync(
        BrokerConnectionIdentity expectedConnection,
        string expectedAccounts,
        bool enabled,
        CancellationToken cancellationToken = default)
        => Task.FromException(
            new NotSupportedException("Session API write permissions are unavailable."));

    Task SetApiWritesEnabledAsync(
        BrokerConnectionIdentity expectedConnection,
        string expectedAccounts,
        bool enabled,
        CancellationToken cancellationToken = default)
        => Task.FromException(
            new NotSupportedException("Session trading permissions are unavailable."));

    Task<HistoricalMarketDataBatch> BackfillHistoricalTicksAsync(
        ResolvedInstrument instrument,
        HistoricalTicksBackfillRequest request,
        CancellationToken cancellationToken = default)
        => Task.FromException<HistoricalMarketDataBatch>(
            new NotSupportedException(
                "Historical tick recovery is not supported by this broker client."));

    /// <summary>
    /// The realtime-bar, temporary-depth and depth-retry defaults fault their
    /// BrokerFeedSubscriptionResult task instead of producing a result.
    /// </summary>
    Task<BrokerFeedSubscriptionResult> SetRealtimeBarsEnabledAsync(
        string instrumentKey,
        bool enabled,
        CancellationToken cancellationToken = default)
        => Task.FromException<BrokerFeedSubscriptionResult>(
            new NotSupportedException("Realtime bar switching is unavailable."));

    Task SetTransactionPrecisionAsync(
        string instrumentKey, bool enabled,
        CancellationToken cancellationToken = default)
        => Task.FromException(
            new NotSupportedException("Transaction precision is unavailable."));

    Task<BrokerFeedSubscriptionResult> SetTemporaryDepthAsync(
        string instrumentKey,
        bool enabled,
        CancellationToken cancellationToken = default)
        => Task.FromException<BrokerFeedSubscriptionResult>(
            new NotSupportedException(
                "Temporary market depth is not supported by this broker client."));

    Task<BrokerFeedSubscriptionResult> RetryMarketDepthAsync(
        string instrumentKey,
        CancellationToken cancellationToken = default)
        => Task.FromException<BrokerFeedSubscriptionResult>(
            new NotSupportedException("Market depth retry is unavailable."));
}
