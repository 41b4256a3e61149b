/*
 * Declares what OfficialBrokerSessionClient needs from a TWS connection. A caller connects first,
 * then reads the session, diagnostic, market, trading and portfolio sequences it wants. Order
 * writes take two steps: reserve ids (the implementation takes three for a bracket and one for a
 * protection or liquidation), check the reservation is still current, then send the plan built on
 * it; a reservation that will not be sent is released. Trading and portfolio observation are
 * started per account and generation and stopped separately.
 */
using IBApi;
using DorneRa.Domain;

namespace DorneRa.IB.Transport.Official;

/// <summary>
/// The TWS side of OfficialBrokerSessionClient: one API connection, request bookkeeping, and the
/// session, diagnostic, market, trading and portfolio streams that the client pumps. Market
/// requests return their request id at once; callbacks are routed by that id.
/// </summary>
public interface IOfficialIbTransport : IAsyncDisposable
{
    /// <summary>Changes on every successful connect; empty before the first one.</summary>
    string ConnectionEpoch { get; }
    bool IsConnected { get; }
    int? ServerVersion { get; }
    string ServerTime { get; }
    /// <summary>
    /// Two independent switches: real accounts need writes enabled, demo accounts need writes not
    /// disabled; the implementation checks both before any order write.
    /// </summary>
    bool RealAccountApiWritesEnabled { get; }
    bool DemoAccountApiWritesDisabled { get; }
    ApiWriteAccessCheck ApiWriteAccessCheck { get; }
    string ApiWriteAccessMessage { get; }
    CapturePauseInfo? CapturePause { get; }
    /// <summary>
    /// Whether the StopAndDrain methods may be called; the official transport reports false for
    /// trading and its StopAndDrainTradingAsync throws.
    /// </summary>
    bool SupportsPortfolioDrain { get; }
    bool SupportsTradingDrain { get; }

    /// <summary>
    /// Returns once TWS has announced the managed accounts and the next order id; a client id in use
    /// raises <see cref="BrokerClientIdInUseException"/>.
    /// </summary>
    Task<OfficialIbSessionEvent> ConnectAsync(BrokerSessionOptions options, CancellationToken cancellationToken);
    Task DisconnectAsync(CancellationToken cancellationToken);
    IAsyncEnumerable<OfficialIbSessionEvent> ReadSessionEventsAsync(CancellationToken cancellationToken);
    IAsyncEnumerable<IBrokerDiagnosticsEvent> ReadDiagnosticsAsync(CancellationToken cancellationToken);
    IAsyncEnumerable<OfficialIbMarketEvent> ReadMarketEventsAsync(CancellationToken cancellationToken);
    /// <summary>Queues a barrier behind every market callback received so far and waits for it.</summary>
    Task FlushMarketEventsAsync(CancellationToken cancellationToken, bool invalidateMarketFeeds);
    Task SetApiWritesEnabledAsync(string connectionEpoch, string expectedAccounts, bool enabled, CancellationToken cancellationToken);

    /// <summary>
    /// Request-and-reply lookups: each waits for TWS's answer and returns the collected results.
    /// </summary>
    Task<IReadOnlyList<ContractDescription>> SearchAsync(string pattern, CancellationToken cancellationToken);
    Task<IReadOnlyList<ContractDetails>> ResolveManyAsync(Contract contract, CancellationToken cancellationToken);
    Task<IReadOnlyList<PriceIncrement>> RequestMarketRuleAsync(int marketRuleId, CancellationToken cancellationToken);

    /// <summary>
    /// Each Subscribe returns the request id that tags every tick of that feed; pass the same id to
    /// the matching Unsubscribe.
    /// </summary>
    Task<int> SubscribeMarketDataAsync(Contract contract, CancellationToken cancellationToken);
    Task UnsubscribeMarketDataAsync(int requestId, CancellationToken cancellationToken);
    Task<int> SubscribeRealtimeBarsAsync(Contract contract, CancellationToken cancellationToken);
    Task UnsubscribeRealtimeBarsAsync(int requestId, CancellationToken cancellationToken);
    Task<int> SubscribeTickByTickTradesAsync(Contract contract, CancellationToken cancellationToken);
    Task UnsubscribeTickByTickTradesAsync(int requestId, CancellationToken cancellationToken);
    Task<int> SubscribeMarketDepthAsync(Contract contract, CancellationToken cancellationToken);
    Task UnsubscribeMarketDepthAsync(int requestId, CancellationToken cancellationToken);

    Task<IReadOnlyList<OfficialIbHistoricalBar>> RequestHistoricalDataAsync(Contract contract, OfficialIbHistoricalDataRequest request, CancellationToken cancellationToken);
    Task<OfficialIbHistoricalTicksResult> RequestHistoricalTicksAsync(Contract contract, OfficialIbHistoricalTicksRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Reserved ids are tied to the connection that reserved them, so a reservation made before a
    /// reconnect is no longer current.
    /// </summary>
    Task<OrderIdReservation> ReserveBracketIdsAsync(CancellationToken cancellationToken);
    Task<OrderIdReservation> ReserveProtectionIdAsync(CancellationToken cancellationToken);
    Task<OrderIdReservation> ReserveLiquidationIdAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Call before sending; the Send methods also refuse a reservation that is no longer current.
    /// </summary>
    bool IsReservationCurrent(PreparedBracket plan);
    bool IsProtectionReservationCurrent(OrderProtectionPlan plan);
    bool IsLiquidationReservationCurrent(OrderLiquidationPlan plan);
    void ReleaseReservation(OrderIdReservation reservation);
    Task SendBracketAsync(PreparedBracket plan, CancellationToken cancellationToken);
    Task SendProtectionAsync(OrderProtectionPlan plan, CancellationToken cancellationToken);
    Task SendLiquidationAsync(OrderLiquidationPlan plan, CancellationToken cancellationToken);
    Task CancelOrderAsync(string operationId, OrderCancellationPlan plan, CancellationToken cancellationToken);
    Task AmendOrderAsync(string operationId, OrderAmendmentPlan plan, CancellationToken cancellationToken);
    /// <summary>
    /// Returns the fingerprint the order echo will carry once TWS holds the amendment; the evidence
    /// variant adds a quantity-independent one.
    /// </summary>
    Task<string> ReviewAmendmentAsync(OrderAmendmentPlan plan, CancellationToken cancellationToken);
    Task<OrderAmendmentNativeReview> ReviewAmendmentWithQuantityEvidenceAsync(OrderAmendmentPlan plan, CancellationToken cancellationToken);

    IAsyncEnumerable<TradingEvent> ReadTradingEventsAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Starts a snapshot whose events arrive through ReadTradingEventsAsync under the given
    /// generation.
    /// </summary>
    Task ObserveTradingAsync(string account, string generation, CancellationToken cancellationToken);
    Task StopObservingTradingAsync(CancellationToken cancellationToken);
    Task StopAndDrainTradingAsync(CancellationToken cancellationToken);
    IAsyncEnumerable<PortfolioEvent> ReadPortfolioEventsAsync(CancellationToken cancellationToken);
    Task SubscribePortfolioAsync(string account, string generation, CancellationToken cancellationToken);
    Task UnsubscribePortfolioAsync(CancellationToken cancellationToken);
    Task StopAndDrainPortfolioAsync(CancellationToken cancellationToken);
}
