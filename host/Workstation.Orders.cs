using DorneRa.Application.Services;
using DorneRa.Domain;
using DorneRa.Persistence;

namespace DorneRa.Host;

/// <summary>
/// The order area: the order stores under the data root, the portfolio capture, the trading ledger
/// fed by the broker's trading events through the trading journal, the order desk and the
/// scheduled close.
/// </summary>
public sealed partial class Workstation
{
    private readonly object _ledgerSync = new();
    private readonly SemaphoreSlim _ledgerReader = new(1, 1);
    private readonly CancellationTokenSource _tradingLifetime = new();
    private TradingLedger _ledger = new();
    private string _ledgerAccount = "";
    private string _ledgerGeneration = "";
    private long _ledgerSequence;
    private Task? _tradingPump;

    public SqliteOrderIntentStore OrderIntents { get; private set; } = null!;
    public SqliteOrderCancellationStore OrderCancellations { get; private set; } = null!;
    public SqliteOrderAmendmentStore OrderAmendments { get; private set; } = null!;
    public SqliteOrderProtectionStore OrderProtections { get; private set; } = null!;
    public SqliteOrderLiquidationStore OrderLiquidations { get; private set; } = null!;
    public SqliteTradingStore TradingJournal { get; private set; } = null!;
    public SqlitePortfolioStore PortfolioJournal { get; private set; } = null!;
    public PortfolioService Portfolio { get; private set; } = null!;
    public OrderCommandService Orders { get; private set; } = null!;
    public ScheduledCloseService ScheduledClose { get; private set; } = null!;
    public AccountDashboardService AccountDashboard { get; private set; } = null!;

    partial void CreateOrderServices()
    {
        var orders = Path.Combine(DataRoot, "orders.sqlite");
        OrderIntents = new SqliteOrderIntentStore(orders);
        OrderCancellations = new SqliteOrderCancellationStore(orders);
        OrderAmendments = new SqliteOrderAmendmentStore(orders);
        OrderProtections = new SqliteOrderProtectionStore(orders);
        OrderLiquidations = new SqliteOrderLiquidationStore(orders);
        TradingJournal = new SqliteTradingStore(Path.Combine(DataRoot, "trading.sqlite"));
        PortfolioJournal = new SqlitePortfolioStore(Path.Combine(DataRoot, "portfolio.sqlite"));
        Portfolio = new PortfolioService(BrokerClient, PortfolioJournal, Time);
        Portfolio.Start();
        _owned.Add(Portfolio);
        Orders = new OrderCommandService(BrokerClient, OrderIntents, OrderContext, OrderCancellations, OrderAmendments,
            TradingJournal, OrderLiquidations, OrderProtections, time: Time);
        ScheduledClose = new ScheduledCloseService(Orders, TradingJournal, RefreshAccountAsync, Time);
        ScheduledCloseAction = async (definition, occurrence, token) =>
        {
            await ScheduledClose.ExecuteAsync(definition, occurrence, token);
            return new SessionActionResult("Scheduled close completed: the bracket's owned orders are terminal and its position is flat.");
        };
        AccountDashboard = new AccountDashboardService(clock: Time);
        ObservationRiskContext = OrderContext;
        TradeCueLedger = LedgerSnapshot;
        _tradingPump = PumpTradingAsync(_tradingLifetime.Token);
        _owned.Add(new OrderAreaShutdown(this));
    }

    /// <summary>The broker, account, ledger and market state the order desk reviews against.</summary>
    public OrderRiskContext OrderContext() =>
        new(BrokerClient.Snapshot, Portfolio.Snapshot, LedgerSnapshot(), Workspace.GetRuntimeSnapshot(), Time.GetUtcNow());

    public TradingLedgerSnapshot LedgerSnapshot()
    {
        lock (_ledgerSync) return _ledger.Snapshot();
    }

    /// <summary>
    /// Selects the account for the portfolio capture and starts a fresh snapshot of its orders and
    /// executions; another account starts a ledger of its own, read from the journal's start.
    /// </summary>
    public async Task ObserveAccountAsync(string account, CancellationToken token = default)
    {
        await Portfolio.SelectAsync(account, token);
        var generation = Guid.NewGuid().ToString("N");
        var connection = BrokerConnectionIdentity.From(BrokerClient.Snapshot).Key;
        await _ledgerReader.WaitAsync(token);
        try
        {
            lock (_ledgerSync)
            {
                var header = _ledger.Snapshot();
                if (header.Account.Length == 0 || header.Account != account || header.Connection != connection)
                    (_ledger, _ledgerSequence) = (new TradingLedger(), 0);
                (_ledgerAccount, _ledgerGeneration) = (account, generation);
            }
        }
        finally { _ledgerReader.Release(); }
        await BrokerClient.ObserveTradingAsync(account, generation, token);
    }

    /// <summary>
    /// Takes fresh account and order snapshots of the account and waits until both are complete:
    /// the refresh a scheduled close runs before each of its reviews.
    /// </summary>
    public async Task RefreshAccountAsync(string account, CancellationToken token = default)
    {
        await ObserveAccountAsync(account, token);
        var generation = _ledgerGeneration;
        var portfolioGeneration = Portfolio.Snapshot.Generation;
        var deadline = Time.GetUtcNow().AddSeconds(30);
        while (true)
        {
            await CatchUpLedgerAsync(token);
            var ledger = LedgerSnapshot();
            var portfolio = Portfolio.Snapshot;
            if (ledger.Generation == generation && ledger.State == TradingLedgerState.Ready
                && portfolio.Generation == portfolioGeneration && portfolio.State == PortfolioState.Ready) return;
            if (Time.GetUtcNow() > deadline)
                throw new TimeoutException($"The account and order snapshots of {account} did not complete: {portfolio.Message} {ledger.Message}");
            await Task.Delay(TimeSpan.FromMilliseconds(200), Time, token);
        }
    }

    /// <summary>Journals each broker trading event, then lets the ledger read the journal.</summary>
    private async Task PumpTradingAsync(CancellationToken token)
    {
        try
        {
            await foreach (var item in BrokerClient.ReadTradingEventsAsync(token))
            {
                await TradingJournal.AppendAsync(item, token);
                // A record the ledger refuses stays in the journal; the next command that reads
                // the ledger reports it.
                try { await CatchUpLedgerAsync(token); }
                catch (InvalidDataException) { }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// Applies the journal entries after the last one applied, in journal order: the broker's
    /// events and the order desk's own records of the observed account and connection.
    /// </summary>
    public async Task CatchUpLedgerAsync(CancellationToken token = default)
    {
        await _ledgerReader.WaitAsync(token);
        try
        {
            var session = BrokerClient.Snapshot;
            var connection = session.ConnectedAtUtc is null ? "" : BrokerConnectionIdentity.From(session).Key;
            await foreach (var entry in TradingJournal.ReadAfterAsync(_ledgerSequence, token))
            {
                var item = entry.Event;
                if (item.Account == _ledgerAccount && item.Connection == connection)
                    lock (_ledgerSync) _ledger.Apply(item, entry.Sequence);
                _ledgerSequence = entry.Sequence;
            }
        }
        finally { _ledgerReader.Release(); }
    }

    /// <summary>Stops the trading pump and the order desk when the workstation closes.</summary>
    private sealed class OrderAreaShutdown(Workstation workstation) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            await workstation.Orders.ShutdownAsync();
            await workstation._tradingLifetime.CancelAsync();
            if (workstation._tradingPump is { } pump) await pump;
        }
    }
}
