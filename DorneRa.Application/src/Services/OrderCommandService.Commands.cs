using System.Reflection;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// The command gate, paper-session consent and the shared reads and records of every order
/// command: one command runs at a time, nothing reaches the broker without a current paper
/// consent, and every claim is durable before the transport call.
/// </summary>
public sealed partial class OrderCommandService
{
    private static readonly TimeSpan MaximumConsent = TimeSpan.FromHours(12);

    /// <summary>The running product version, recorded with every amendment risk check.</summary>
    internal static string ProductVersion => typeof(OrderCommandService).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";

    /// <summary>
    /// The interactive paper consent, while it is unexpired and its connection and paper account
    /// are still the connected, write-enabled session's.
    /// </summary>
    public PaperSessionConsent? Consent => Current(_consent);

    /// <summary>The strategy-mandate consent (scheduled closes), under the same conditions.</summary>
    public PaperSessionConsent? StrategyConsent => Current(_strategyConsent);

    /// <summary>
    /// Arms interactive sending for one paper account on the current connection for a bounded
    /// time. A real or unidentified account is refused.
    /// </summary>
    public PaperSessionConsent ConsentToPaperSession(string account, TimeSpan duration)
        => _consent = NewConsent(account, duration, null);

    /// <summary>
    /// Arms the strategy mandate: scheduled closes may then cancel and exit the exact paper
    /// positions they name, without an interactive consent.
    /// </summary>
    public PaperSessionConsent ConsentToStrategyMandate(string account, TimeSpan duration)
        => _strategyConsent = NewConsent(account, duration, PaperSessionConsentScope.StrategyMandate);

    /// <summary>Withdraws both consents; any later send needs a fresh one.</summary>
    public void Disarm()
    {
        _consent = null!;
        _strategyConsent = null!;
    }

    /// <summary>The broker, account and ledger state as the application currently observes it.</summary>
    public OrderRiskContext GetContext() => contextProvider();

    /// <summary>
    /// Refuses new commands, withdraws consent, then waits for a running command to record its
    /// outcome.
    /// </summary>
    public async Task ShutdownAsync(CancellationToken token = default)
    {
        lock (_shutdownSync) _stopping = true;
        Disarm();
        await _gate.WaitAsync(token);
        _gate.Release();
    }

    private PaperSessionConsent NewConsent(string account, TimeSpan duration, PaperSessionConsentScope? scope)
    {
        BrokerSessionSnapshot session = orders.Snapshot;
        if (!BrokerAccountAccess.IsDetectedDemoAccount(session, account))
            throw new InvalidOperationException("Consent applies only to a paper account announced by the connected, write-enabled IB session. Nothing was armed.");
        if (duration <= TimeSpan.Zero || duration > MaximumConsent)
            throw new ArgumentOutOfRangeException(nameof(duration), "Choose a consent of at most 12 hours.");
        DateTimeOffset now = _time.GetUtcNow();
        return new PaperSessionConsent(account, BrokerConnectionIdentity.From(session), now + duration)
        {
            ConfirmedAtUtc = now,
            Scope = scope
        };
    }

    private PaperSessionConsent? Current(PaperSessionConsent? consent)
    {
        BrokerSessionSnapshot session = orders.Snapshot;
        return consent is not null && consent.ExpiresAtUtc > _time.GetUtcNow()
            && BrokerAccountAccess.IsDetectedDemoAccount(session, consent.Account)
            && BrokerConnectionIdentity.From(session) == consent.Connection ? consent : null;
    }

    /// <summary>Takes the command gate, unless the service is shutting down.</summary>
    private async Task EnterCommandAsync(CancellationToken token)
    {
        lock (_shutdownSync)
            if (_stopping) throw new InvalidOperationException("The order desk is shutting down. No command was sent.");
        await _gate.WaitAsync(token);
        lock (_shutdownSync)
        {
            if (!_stopping) return;
        }
        _gate.Release();
        throw new InvalidOperationException("The order desk is shutting down. No command was sent.");
    }

    private async Task<OrderIntent> Get(string id, CancellationToken token)
        => await intents.GetAsync(id, token) ?? throw new InvalidOperationException("Order intent not found. No command was sent.");

    /// <summary>
    /// The observed context with the records of every order store laid over the ledger's, so a
    /// command always sees the durable state of earlier commands, journaled or not.
    /// </summary>
    private async Task<OrderRiskContext> WithStoredIntents(CancellationToken token)
    {
        OrderRiskContext context = contextProvider();
        TradingLedgerSnapshot ledger = context.Ledger;
        return context with
        {
            Ledger = ledger with
            {
                Intents = Merge(ledger.Intents, await intents.ListAsync(token), item => item.Id),
                Cancellations = Merge(ledger.Cancellations, await cancellations.ListAsync(token), item => item.Id),
                Amendments = amendments is null ? ledger.Amendments
                    : Merge(ledger.Amendments, await amendments.ListAsync(token), item => item.Id),
                Liquidations = liquidations is null ? ledger.Liquidations
                    : Merge(ledger.Liquidations, await liquidations.ListAsync(token), item => item.Id),
                Protections = protections is null ? ledger.Protections
                    : Merge(ledger.Protections, await protections.ListAsync(token), item => item.Id),
            }
        };
    }

    private static IReadOnlyList<T> Merge<T>(IReadOnlyList<T> observed, IReadOnlyList<T> stored, Func<T, string> id)
    {
        var ids = stored.Select(id).ToHashSet(StringComparer.Ordinal);
        return [.. observed.Where(item => !ids.Contains(id(item))), .. stored];
    }

    /// <summary>
    /// The connection identity of the current session, which must be the one the command was
    /// prepared for.
    /// </summary>
    private static BrokerConnectionIdentity CurrentConnection(OrderRiskContext snapshot, string key)
    {
        if (snapshot.Session.State != BrokerConnectionState.Connected || snapshot.Session.ConnectedAtUtc is null
            || BrokerConnectionIdentity.From(snapshot.Session).Key != key)
            throw new InvalidOperationException("Connect the IB session this order was sent on. No command was sent.");
        return BrokerConnectionIdentity.From(snapshot.Session);
    }

    private static string SessionKey(BrokerSessionSnapshot session) => $"{session.Host}:{session.Port}/client:{session.ClientId}";

    private static string NewId(string prefix) => prefix + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Appends a local record to the trading journal. Before transport a failure stops the
    /// command; the caller decides.
    /// </summary>
    private Task Journal(TradingEventKind kind, string account, string connection, string subject, string message,
        CancellationToken token, OrderIntent? intent = null, OrderCancellationIntent? cancellation = null,
        OrderLiquidationIntent? liquidation = null)
    {
        if (tradingLedger is null) return Task.CompletedTask;
        return tradingLedger.AppendAsync(new TradingEvent
        {
            Id = NewId("IBJ-"), Kind = kind, Account = account, Connection = connection, Generation = "command:" + subject,
            ReceivedAtUtc = _time.GetUtcNow(), Message = message, Intent = intent, Cancellation = cancellation,
            Liquidation = liquidation
        }, token);
    }

    /// <summary>Records an outcome after the transport call; the store already holds it.</summary>
    private async Task JournalOutcome(Func<Task> append)
    {
        try { await append(); }
        catch { }
    }

    /// <summary>The shared tail of every send: what the caller learns when the claimed call fails.</summary>
    private static string FailureMessage(bool invoked, string what, Exception exception)
        => (invoked ? what + " outcome uncertain. Reconcile with IB; never resend. "
            : "Stopped before the transport call. No command was sent. ") + exception.Message;
}
