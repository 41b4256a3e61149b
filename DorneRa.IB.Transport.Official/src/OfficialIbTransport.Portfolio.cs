/*
 * Keeps at most one portfolio subscription and turns account-value, portfolio-row and P&L
 * callbacks into PortfolioEvents on an unbounded channel, which ReadPortfolioEventsAsync reads.
 * SubscribePortfolioAsync first drops any earlier subscription. It then stores a new one stamped
 * with the current connection epoch and a fresh account P&L request id, and asks TWS for account
 * updates and account P&L. Account-value, portfolio-row and download-end callbacks pass only for
 * the subscribed account on the current epoch, and P&L callbacks only for the subscription's
 * request ids. Each non-zero position gets its own P&L request, kept in a map locked on itself
 * because the reader thread and unsubscribing callers both touch it. A lost connection publishes
 * Invalidated and a later reconnect publishes ConnectionRestored for the same generation.
 */
using System.Globalization;
using System.Threading.Channels;
using IBApi;
using DorneRa.Domain;

namespace DorneRa.IB.Transport.Official;

public sealed partial class OfficialIbTransport
{
    /// <summary>
    /// Unbounded, so TryWrite in PublishPortfolio succeeds until DisposeAsync completes the writer;
    /// later writes are dropped.
    /// </summary>
    private readonly Channel<PortfolioEvent> _portfolioEvents = Channel.CreateUnbounded<PortfolioEvent>();
    private PortfolioSubscription? _portfolio;
    /// <summary>
    /// Shared by all subscriptions and incremented atomically, so event ids such as "g7:42" stay
    /// unique even when a generation name is reused.
    /// </summary>
    private long _portfolioSequence;

    /// <summary>
    /// Callers can test this before calling StopAndDrainPortfolioAsync, which throws on every call.
    /// </summary>
    public bool SupportsPortfolioDrain => false;

    public Task StopAndDrainPortfolioAsync(CancellationToken cancellationToken)
        => throw new NotSupportedException("Acknowledged portfolio capture drain is not supported.");

    public IAsyncEnumerable<PortfolioEvent> ReadPortfolioEventsAsync(CancellationToken cancellationToken)
        => _portfolioEvents.Reader.ReadAllAsync(cancellationToken);

    /// <summary>
    /// Account values and portfolio rows (ending with accountDownloadEnd), account P&amp;L, and a
    /// P&amp;L per open position, all tagged with the caller's generation.
    /// </summary>
    public async Task SubscribePortfolioAsync(string account, string generation, CancellationToken cancellationToken)
    {
        // At most one subscription's requests stay live, and the old ones are cancelled before the
        // new ones are sent.
        await UnsubscribePortfolioAsync(cancellationToken).ConfigureAwait(false);
        var connection = RequireConnection();
        // The captured epoch ties the subscription to this connection; after a reconnect the
        // epochs differ, so Subscribed drops its callbacks and UnsubscribePortfolioAsync skips the
        // cancels.
        var subscription = new PortfolioSubscription(account, generation, connection.Key, connection.Epoch, NextRequestId());
        // Stored before the requests go out, so the earliest callbacks on the reader thread
        // already find it.
        Volatile.Write(ref _portfolio, subscription);
        connection.Client.reqAccountUpdates(true, account);
        connection.Client.reqPnL(subscription.PnlRequestId, account, string.Empty);
    }

    public Task UnsubscribePortfolioAsync(CancellationToken cancellationToken)
    {
        // Exchange means that of two concurrent unsubscribes only one gets the subscription and
        // sends the cancels.
        var subscription = Interlocked.Exchange(ref _portfolio, null);
        // Requests of a closed connection are already void at TWS.
        if (subscription is not null && _connection is { Closed: false } connection && connection.Epoch == subscription.Epoch)
        {
            connection.Client.reqAccountUpdates(false, subscription.Account);
            connection.Client.cancelPnL(subscription.PnlRequestId);
            // Same lock as updatePortfolio and pnlSingle, which change the map on the reader
            // thread.
            lock (subscription.PositionPnls)
                foreach (var requestId in subscription.PositionPnls.Values) connection.Client.cancelPnLSingle(requestId);
        }
        return Task.CompletedTask;
    }

    /// <summary>Marks the trading and portfolio snapshots stale when the connection is lost.</summary>
    private void InvalidateAccountStreams(string message)
    {
        // Exchange clears the trading observation, so one loss publishes its Invalidated event
        // only once.
        if (Interlocked.Exchange(ref _trading, null) is { } observation)
            PublishTrading(observation, TradingEventKind.Invalidated, message);
        // Read, not cleared: the subscription survives so RestorePortfolioAfterReconnect can
        // announce the restored connection under the same generation.
        if (Volatile.Read(ref _portfolio) is { } subscription)
            PublishPortfolio(subscription, PortfolioEventKind.Invalidated, message);
    }

    /// <summary>The portfolio consumer resubscribes on ConnectionRestored; TWS forgot the old requests.</summary>
    private void RestorePortfolioAfterReconnect()
    {
        // Fires only for a subscription made on an earlier connection; e.g. subscribed under epoch
        // "a", now "b", gives ConnectionRestored, while a subscription already on "b" stays quiet.
        if (Volatile.Read(ref _portfolio) is { } subscription && subscription.Epoch != ConnectionEpoch)
            PublishPortfolio(subscription, PortfolioEventKind.ConnectionRestored, "IB connection restored.");
    }

    private void PublishPortfolio(
        PortfolioSubscription subscription,
        PortfolioEventKind kind,
        string message = "",
        AccountValue? value = null,
        AccountPosition? position = null,
        BrokerPnl? pnl = null)
        => _portfolioEvents.Writer.TryWrite(new PortfolioEvent
        {
            Id = $"{subscription.Generation}:{Interlocked.Increment(ref _portfolioSequence)}",
            Kind = kind,
            Account = subscription.Account,
            Connection = subscription.Connection,
            Generation = subscription.Generation,
            ReceivedAtUtc = DateTimeOffset.UtcNow,
            Message = message,
            Value = value,
            Position = position,
            Pnl = pnl
        });

    /// <summary>
    /// Returns null for another account or an older epoch, so leftover callbacks are dropped
    /// instead of mixed into the current generation.
    /// </summary>
    private PortfolioSubscription? Subscribed(string account)
        => Volatile.Read(ref _portfolio) is { } subscription && subscription.Epoch == ConnectionEpoch
            && account == subscription.Account ? subscription : null;

    // ---- EWrapper: account and portfolio ----

    public void updateAccountValue(string key, string value, string currency, string accountName)
    {
        if (Subscribed(accountName) is { } subscription)
            PublishPortfolio(subscription, PortfolioEventKind.AccountValue, value: new AccountValue
            {
                Key = key,
                Currency = currency,
                RawValue = value,
                Number = decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : null,
                ReceivedAtUtc = DateTimeOffset.UtcNow
            });
    }

    public void updatePortfolio(Contract contract, decimal position, double marketPrice, double marketValue, double averageCost, double unrealizedPNL, double realizedPNL, string accountName)
    {
        if (Subscribed(accountName) is not { } subscription) return;
        PublishPortfolio(subscription, PortfolioEventKind.Position, position: new AccountPosition
        {
            Instrument = OfficialIbContractMapper.ToInstrument(contract),
            Quantity = position,
            AverageCost = Price(averageCost),
            MarketPrice = Price(marketPrice),
            MarketValue = Price(marketValue),
            UnrealizedPnl = Price(unrealizedPNL),
            RealizedPnl = Price(realizedPNL)
        });
        // An open position gets its own P&L request; a closed one gives it up.
        if (_connection is not { Closed: false } connection) return;
        // The lookup stops a repeated row for an already tracked open position from opening a
        // second P&L request.
        lock (subscription.PositionPnls)
        {
            if (position != 0 && !subscription.PositionPnls.ContainsKey(contract.ConId))
            {
                var requestId = NextRequestId();
                subscription.PositionPnls[contract.ConId] = requestId;
                connection.Client.reqPnLSingle(requestId, subscription.Account, string.Empty, contract.ConId);
            }
            else if (position == 0 && subscription.PositionPnls.Remove(contract.ConId, out var requestId))
            {
                connection.Client.cancelPnLSingle(requestId);
            }
        }
    }

    public void updateAccountTime(string timestamp) { }

    public void accountDownloadEnd(string account)
    {
        if (Subscribed(account) is not { } subscription) return;
        // One download end completes both the account values and the positions of the snapshot.
        PublishPortfolio(subscription, PortfolioEventKind.ValuesComplete);
        PublishPortfolio(subscription, PortfolioEventKind.PositionsComplete);
    }

    public void pnl(int reqId, double dailyPnL, double unrealizedPnL, double realizedPnL)
    {
        // Matches only the account P&L request id of the current subscription; other ids are
        // ignored.
        if (Volatile.Read(ref _portfolio) is { } subscription && reqId == subscription.PnlRequestId)
            PublishPortfolio(subscription, PortfolioEventKind.BrokerPnl, pnl: new BrokerPnl
            {
                State = BrokerPnlState.Received,
                ReceivedAtUtc = DateTimeOffset.UtcNow,
                Daily = Price(dailyPnL),
                Unrealized = Price(unrealizedPnL),
                Realized = Price(realizedPnL)
            });
    }

    public void pnlSingle(int reqId, decimal pos, double dailyPnL, double unrealizedPnL, double realizedPnL, double value)
    {
        if (Volatile.Read(ref _portfolio) is not { } subscription) return;
        int? conId;
        lock (subscription.PositionPnls)
            conId = subscription.PositionPnls.FirstOrDefault(pair => pair.Value == reqId) is { Value: > 0 } match ? match.Key : null;
        if (conId is null) return;
        PublishPortfolio(subscription, PortfolioEventKind.BrokerPnl, pnl: new BrokerPnl
        {
            ConId = conId,
            State = BrokerPnlState.Received,
            ReceivedAtUtc = DateTimeOffset.UtcNow,
            Quantity = pos,
            Daily = Price(dailyPnL),
            Unrealized = Price(unrealizedPnL),
            Realized = Price(realizedPnL),
            Value = Price(value)
        });
    }

    /// <summary>
    /// PnlRequestId is the account-level request; per-position requests live in PositionPnls.
    /// </summary>
    private sealed record PortfolioSubscription(string Account, string Generation, string Connection, string Epoch, int PnlRequestId)
    {
        /// <summary>P&amp;L request ids by position ConId.</summary>
        public Dictionary<int, int> PositionPnls { get; } = [];
    }
}
