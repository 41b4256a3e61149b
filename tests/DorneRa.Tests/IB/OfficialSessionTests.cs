using DorneRa.Application.Services;
using DorneRa.Domain;
using DorneRa.IB.Session;
using DorneRa.IB.Transport.Official;
using TwsStandIn;

namespace DorneRa.Tests.IB;

/// <summary>
/// The broker jobs through OfficialBrokerSessionClient (as the start creates it) against the TWS
/// stand-in on a free loopback port, trading around the clock.
/// </summary>
public sealed class OfficialSessionTests : IAsyncLifetime
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);
    private readonly TwsStandInServer _tws = new(seed: 3, alwaysOpen: true);
    private readonly OfficialBrokerSessionClient _client = new();
    private readonly CancellationTokenSource _stop = new(TimeSpan.FromSeconds(60));
    private int _port;

    public Task InitializeAsync()
    {
        _port = _tws.Start(0);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await _client.DisposeAsync();
        _stop.Cancel();
        await _tws.DisposeAsync();
    }

    private BrokerSessionOptions Options(int clientId = 11) => new() { Port = _port, ClientId = clientId };

    private async Task<ResolvedInstrument> ConnectAndResolveAsync(string symbol = "AAPL")
    {
        await _client.ConnectAsync(Options());
        var found = await _client.SearchAsync(symbol);
        return await _client.ResolveAsync(found.First(item => item.SecurityType == "STK"));
    }

    [Fact]
    public async Task Connect_search_resolve_and_disconnect()
    {
        var instrument = await ConnectAndResolveAsync();

        var session = _client.Snapshot;
        Assert.Equal(BrokerConnectionState.Connected, session.State);
        Assert.Equal(_tws.Account, session.ManagedAccounts);
        Assert.NotNull(session.NextValidOrderId);
        Assert.NotNull(session.ConnectedAtUtc);
        Assert.True(session.ApiWriteRequestsAllowed);
        Assert.Equal("AAPL", instrument.Symbol);
        Assert.True(instrument.ConId > 0);
        Assert.NotNull(instrument.PriceRule);
        // A future search resolves the listed contract months behind the root symbol.
        Assert.Contains(await _client.SearchAsync("GC"), item => item.SecurityType == "FUT");

        await _client.DisconnectAsync();
        Assert.Equal(BrokerConnectionState.Disconnected, _client.Snapshot.State);
    }

    [Fact]
    public async Task Subscription_delivers_quote_bar_trade_and_depth_in_order()
    {
        _client.EnableOrderedMarketDelivery();
        var instrument = await ConnectAndResolveAsync();
        var seen = new HashSet<string>();
        var all = new TaskCompletionSource();
        // The recorder reads the ordered stream until the end and acknowledges each barrier, as the
        // session coordinator does.
        _ = Task.Run(async () =>
        {
            await foreach (var message in _client.ReadMarketEventsAsync(_stop.Token))
            {
                if (message is BrokerMarketBarrier barrier) barrier.Completion.TrySetResult();
                if (message is not BrokerMarketEvent item) continue;
                if (item.Quote is { Bid: > 0, Ask: > 0 }) seen.Add("quote");
                if (item.Bar is not null) seen.Add("bar");
                if (item.Trade is { Price: > 0 }) seen.Add("trade");
                if (item.Depth is { Levels.Count: > 0 }) seen.Add("depth");
                if (seen.Count == 4) all.TrySetResult();
            }
        });

        var result = await _client.SubscribeAsync(instrument, default, new BrokerSubscriptionRequest());
        Assert.All(result.Feeds, feed => Assert.True(feed.IsUsable, feed.Message));
        await all.Task.WaitAsync(Patience);
        await _client.DisconnectAsync();
        Assert.Equal(BrokerConnectionState.Disconnected, _client.Snapshot.State);
    }

    [Fact]
    public async Task Historical_bars_backfill_and_an_empty_window_raises_no_data()
    {
        var instrument = await ConnectAndResolveAsync();
        var request = new HistoricalRealtimeBarBackfillRequest
        {
            InstrumentKey = instrument.StableKey,
            Duration = TimeSpan.FromMinutes(5),
            TimeZoneId = instrument.TimeZoneId
        };

        var bars = await _client.BackfillHistoricalRealtimeBarsAsync(instrument, request);
        Assert.True(bars.Count > 10);
        Assert.Equal(bars.OrderBy(bar => bar.TimestampUtc), bars);
        await Assert.ThrowsAsync<HistoricalDataNoDataException>(() => _client.BackfillHistoricalRealtimeBarsAsync(
            instrument, request with { EndTimestampUtc = new DateTimeOffset(1990, 1, 2, 0, 0, 0, TimeSpan.Zero) }));
    }

    [Fact]
    public async Task Bracket_fills_with_executions_positions_and_account_values_reported()
    {
        var instrument = await ConnectAndResolveAsync();
        using var timeout = new CancellationTokenSource(Patience);
        await _client.SubscribeAsync(instrument, default, new BrokerSubscriptionRequest());
        var ask = 0m;
        await foreach (var tick in _client.ReadQuoteTicksAsync(timeout.Token))
            if ((ask = tick.Ask) > 0) break;
        var account = _client.Snapshot.ManagedAccounts;
        var ledger = new TradingLedger();
        var portfolio = PortfolioProjection.Apply(new PortfolioSnapshot(), new PortfolioEvent
        {
            Kind = PortfolioEventKind.SnapshotStarted, Account = account, Generation = "P1", ReceivedAtUtc = DateTimeOffset.UtcNow
        });
        var trading = Task.Run(async () =>
        {
            await foreach (var item in _client.ReadTradingEventsAsync(timeout.Token))
            {
                ledger.Apply(item);
                if (ledger.Snapshot().Executions.Count > 0) return;
            }
        });
        var positions = Task.Run(async () =>
        {
            await foreach (var item in _client.ReadPortfolioEventsAsync(timeout.Token))
            {
                portfolio = PortfolioProjection.Apply(portfolio, item);
                if (portfolio is { State: PortfolioState.Ready, Positions.Count: > 0 }) return;
            }
        });
        await _client.ObserveTradingAsync(account, "G1");
        await _client.SubscribePortfolioAsync(account, "P1");

        var plan = new PreparedBracket
        {
            Reference = "IBO-test-1",
            Reservation = await _client.ReserveBracketIdsAsync(),
            Connection = BrokerConnectionIdentity.From(_client.Snapshot),
            Draft = new BracketDraft
            {
                Account = account, Instrument = instrument, Direction = OrderDirection.Buy, Quantity = 10,
                // A marketable entry: the stand-in fills it against its ask on the next second.
                EntryLimit = decimal.Round(ask * 1.01m, 2), StopPrice = decimal.Round(ask * 0.9m, 2),
                TargetPrice = decimal.Round(ask * 1.1m, 2), GoodTillUtc = DateTimeOffset.UtcNow.AddHours(1)
            }
        };
        Assert.True(_client.IsReservationCurrent(plan));
        await _client.SendBracketAsync(plan);
        await Task.WhenAll(trading, positions);

        var snapshot = ledger.Snapshot();
        Assert.Equal(TradingLedgerState.Ready, snapshot.State);
        var legs = snapshot.Orders.Where(order => order.Order.OrderReference == plan.Reference).OrderBy(order => order.Order.OrderId).ToArray();
        Assert.Equal(["LMT", "LMT", "STP"], legs.Select(leg => leg.Order.OrderType));
        Assert.Equal(10m, legs[0].ExecutionQuantity);
        Assert.All(legs.Skip(1), leg => Assert.Equal(plan.Reservation.FirstOrderId, leg.Order.ParentId));
        Assert.False(_client.IsReservationCurrent(plan));
        Assert.Contains(portfolio.Positions, position => position.Instrument.ConId == instrument.ConId && position.Quantity == 10m);
        Assert.True(portfolio.AccountReady);
        Assert.Contains(portfolio.Values, value => value.Key == "NetLiquidation" && value.Number > 0);
    }

    [Fact]
    public async Task Client_id_in_use_and_unknown_contract_are_refused()
    {
        await _client.ConnectAsync(Options(12));
        await using var second = new OfficialBrokerSessionClient();
        await Assert.ThrowsAsync<BrokerClientIdInUseException>(() => second.ConnectAsync(Options(12)));
        Assert.Equal(BrokerConnectionState.Disconnected, second.Snapshot.State);
        // An automatic client id moves on to the next free one.
        await second.ConnectAsync(Options(12) with { AutomaticClientId = true });
        Assert.Equal(13, second.Snapshot.ClientId);

        var unknown = new ResolvedInstrument { Symbol = "NOSUCH", DisplaySymbol = "NOSUCH", SecurityType = "STK", Exchange = "SMART", Currency = "USD" };
        var refused = await Assert.ThrowsAsync<OfficialIbRequestException>(() => _client.ResolveAsync(unknown));
        Assert.Equal(200, refused.ErrorCode);
    }

    [Fact]
    public async Task Lost_connection_reconnects_and_restores_the_subscription()
    {
        var instrument = await ConnectAndResolveAsync();
        await _client.SubscribeAsync(instrument, default, new BrokerSubscriptionRequest());
        await _tws.DisposeAsync();
        await using var restarted = new TwsStandInServer(seed: 3, alwaysOpen: true);
        restarted.Start(_port);

        using var timeout = new CancellationTokenSource(Patience);
        await foreach (var session in _client.ReadSessionUpdatesAsync(timeout.Token))
            if (session is { State: BrokerConnectionState.Connected, StatusMessage: "Reconnected." }) break;
        Assert.Equal(1, _client.Snapshot.MarketDataSubscriptions);
        Assert.NotNull(_client.Snapshot.ConnectedAtUtc);
        await foreach (var tick in _client.ReadQuoteTicksAsync(timeout.Token))
            if (tick.TimestampUtc > _client.Snapshot.ConnectedAtUtc) break;
    }
}
