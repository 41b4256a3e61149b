/*
 * Registers the order and account console commands on the shell and prints their results. Most
 * order commands follow a four-step cycle, each step its own command: prepare, send, reconcile and
 * discard. The prepare step returns an intent whose id the later steps take, and each step is
 * forwarded to the Orders service, whose result one of the Print overloads formats. Commands that
 * read the ledger first await CatchUpLedgerAsync so their snapshot includes recently journaled
 * events. The static helpers at the end turn the raw argument array into positional values,
 * invariant-culture decimals, key=value numbers, leg indexes and the ack flag.
 */
using System.Globalization;
using DorneRa.Application.Services;
using DorneRa.Domain;

namespace DorneRa.Host;

/// <summary>
/// The order and account commands: paper consent, brackets under the pre-trade risk
/// check, amendments, cancellations, market exits, the scheduled close, the portfolio, the
/// trading ledger, the order desk, the account dashboard and the observed stop risk. Commands
/// that change an order name the linked-order risk they accept with the word `ack`.
/// </summary>
public sealed partial class Workstation
{
    /// <summary>
    /// Each handler receives the arguments after the command name, so index 0 is the first word the
    /// help text shows, such as ACCOUNT for arm.
    /// </summary>
    partial void RegisterOrderCommands(CommandShell shell)
    {
        // Consent and brackets.
        shell.Add("arm", "arm ACCOUNT [MINUTES]: consent to sending orders on this paper account (default 60 minutes)", args =>
            Print(Orders.ConsentToPaperSession(Arg(args, 0), TimeSpan.FromMinutes(args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 60))));
        // Like arm, but grants the strategy mandate that the close command's scheduled close runs
        // under. MINUTES is parsed as an invariant integer, so `arm-mandate ACC 90` consents for
        // 90 minutes and a missing value gives 60.
        shell.Add("arm-mandate", "arm-mandate ACCOUNT [MINUTES]: consent to scheduled closes on this paper account", args =>
            Print(Orders.ConsentToStrategyMandate(Arg(args, 0), TimeSpan.FromMinutes(args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 60))));
        // Disarm is synchronous, so the handler returns a completed task itself; after it, sends
        // need a fresh arm or arm-mandate.
        shell.Add("disarm", "disarm: withdraw every consent", _ => { Orders.Disarm(); Output.WriteLine("Disarmed: no order is sent until a fresh consent."); return Task.CompletedTask; });
        shell.Add("bracket", "bracket ACCOUNT SYMBOL buy|sell QUANTITY ENTRY STOP TARGET [strategy=NAME] [budget=AMOUNT]: prepare a bracket after the pre-trade risk check (good for one hour)", async args =>
        {
            // ACCOUNT is argument 0, so the symbol is argument 1; the instrument is resolved
            // before anything else so an unknown symbol fails before the draft is built.
            var symbol = Arg(args, 1);
            // The instrument must already be in the workspace runtime snapshot. The symbol matches
            // either the display symbol or the raw symbol, ignoring case, and the first matching
            // instrument wins.
            var instrument = Workspace.GetRuntimeSnapshot().Select(state => state.Instrument)
                .FirstOrDefault(item => symbol.Equals(item.DisplaySymbol, StringComparison.OrdinalIgnoreCase) || symbol.Equals(item.Symbol, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"{symbol} is not on the workspace; subscribe its quote first.");
            // Any direction word other than sell, in any case, gives a buy. Quantity and the three
            // prices are invariant-culture decimals, so they take a period as the decimal
            // separator. The good-till time is one hour after the injected clock's now, and the
            // strategy defaults to Manual.
            var draft = new BracketDraft
            {
                Account = Arg(args, 0), Instrument = instrument,
                Direction = Arg(args, 2).Equals("sell", StringComparison.OrdinalIgnoreCase) ? OrderDirection.Sell : OrderDirection.Buy,
                Quantity = Number(args, 3), EntryLimit = Number(args, 4), StopPrice = Number(args, 5), TargetPrice = Number(args, 6),
                GoodTillUtc = Time.GetUtcNow().AddHours(1), Strategy = Option(args, "strategy") ?? "Manual",
            };
            // Without budget= the policy's MaxAccountStopRisk stays null; `budget=250` sets it to
            // 250, and the policy goes to PrepareBracketAsync with the draft.
            var budget = Option(args, "budget");
            Print(await Orders.PrepareBracketAsync(draft, new TradingRiskPolicy { MaxAccountStopRisk = budget is null ? null : decimal.Parse(budget, CultureInfo.InvariantCulture) }));
        });
        // Send, reconcile and discard each take only the bracket id that the bracket command
        // printed.
        shell.Add("bracket-send", "bracket-send ID: send a prepared bracket once, under the paper consent", async args => Print(await Orders.SendBracketAsync(Arg(args, 0))));
        shell.Add("bracket-reconcile", "bracket-reconcile ID: confirm a sent bracket's three legs in a fresh snapshot (refresh first)", async args => Print(await Orders.ReconcileBracketAsync(Arg(args, 0))));
        shell.Add("bracket-discard", "bracket-discard ID: discard a bracket that was never sent", async args => Print(await Orders.DiscardBracketAsync(Arg(args, 0))));

        // Amendments, protection amendments, exit quantity repair.
        shell.Add("amend", "amend ID entry|target|stop [limit=P] [stop=P] [trail=A] [qty=N] [ack]: prepare an amendment of one bracket leg", async args =>
            Print(await Orders.PrepareAmendmentAsync(Arg(args, 0), Leg(Arg(args, 1)), Change(args), Ack(args))));
        // A protection amendment has no leg argument. The bare word target anywhere in the
        // arguments, matched ignoring case, sets targetLeg. The limit, stop and trail options are
        // read through Change as for amend.
        shell.Add("protection-amend", "protection-amend PROTECTION_ID [target] [limit=P] [stop=P] [trail=A] [ack]: prepare an amendment of a replacement protection", async args =>
            Print(await Orders.PrepareProtectionAmendmentAsync(Arg(args, 0), Change(args), Ack(args), targetLeg: args.Contains("target", StringComparer.OrdinalIgnoreCase))));
        // Only the intent id and the ack flag are passed; PrepareNextExitQuantityRepairAsync
        // decides which step comes next.
        shell.Add("repair", "repair ID [ack]: prepare the next step that brings the exits back to the open quantity", async args =>
            Print(await Orders.PrepareNextExitQuantityRepairAsync(Arg(args, 0), Ack(args))));
        // The amendment cycle's send, reconcile and discard steps take the amendment id printed
        // when it was prepared.
        shell.Add("amend-send", "amend-send ID: send a prepared amendment once", async args => Print(await Orders.SendAmendmentAsync(Arg(args, 0))));
        shell.Add("amend-reconcile", "amend-reconcile ID: confirm a sent amendment in a fresh snapshot", async args => Print(await Orders.ReconcileAmendmentAsync(Arg(args, 0))));
        shell.Add("amend-discard", "amend-discard ID: discard an amendment that was never sent", async args => Print(await Orders.DiscardAmendmentAsync(Arg(args, 0))));

        // Cancellation, market exit, scheduled close.
        shell.Add("cancel", "cancel ID entry|target|stop [ack]: prepare the cancellation of one bracket leg", async args =>
            Print(await Orders.PrepareCancellationAsync(Arg(args, 0), Leg(Arg(args, 1)), Ack(args))));
        // The cancellation cycle mirrors the amendment cycle, keyed by the cancellation id.
        shell.Add("cancel-send", "cancel-send ID: send a prepared cancellation once", async args => Print(await Orders.SendCancellationAsync(Arg(args, 0))));
        shell.Add("cancel-reconcile", "cancel-reconcile ID: confirm a sent cancellation in a fresh snapshot", async args => Print(await Orders.ReconcileCancellationAsync(Arg(args, 0))));
        shell.Add("cancel-discard", "cancel-discard ID: discard a cancellation that was never sent", async args => Print(await Orders.DiscardCancellationAsync(Arg(args, 0))));
        // QUANTITY is an invariant decimal passed unchanged. The printed intent shows that
        // quantity and the single order id reserved for the exit.
        shell.Add("liquidate", "liquidate ID QUANTITY [ack]: prepare one market exit of a reconciled bracket's open position", async args =>
            Print(await Orders.PrepareLiquidationAsync(Arg(args, 0), Number(args, 1), Ack(args))));
        // The market exit's send, reconcile and discard steps take the id printed by liquidate.
        shell.Add("liquidate-send", "liquidate-send ID: send a prepared market exit once", async args => Print(await Orders.SendLiquidationAsync(Arg(args, 0))));
        shell.Add("liquidate-reconcile", "liquidate-reconcile ID: confirm a sent market exit in a fresh snapshot", async args => Print(await Orders.ReconcileLiquidationAsync(Arg(args, 0))));
        shell.Add("liquidate-discard", "liquidate-discard ID: discard a market exit that was never sent", async args => Print(await Orders.DiscardLiquidationAsync(Arg(args, 0))));
        // Runs a scheduled close at once: a one-off task definition and occurrence are built by
        // hand and handed to the same ScheduledClose executor, and then the journal steps of that
        // occurrence are printed.
        shell.Add("close", "close ID [ack]: run the scheduled close of a bracket now (cancel its orders, exit its position) under the strategy mandate", async args =>
        {
            // Fails at once when the id names no stored order intent.
            var intent = await OrderIntents.GetAsync(Arg(args, 0)) ?? throw new InvalidOperationException("Order intent not found.");
            var draft = intent.Plan.Draft;
            var now = Time.GetUtcNow();
            // The definition id is derived from the intent id, so closing intent B1 gives
            // close-B1. The close target carries the intent's account, its connection key, the
            // instrument key and the ack flag.
            var definition = new SessionTaskDefinition
            {
                Id = "close-" + intent.Id, Name = "Close " + draft.Instrument.DisplaySymbol, Action = SessionTaskAction.CloseBracket,
                InstrumentKey = draft.Instrument.StableKey, CreatedAtUtc = now,
                CloseTarget = new ScheduledCloseTarget(intent.Id, draft.Account, intent.Plan.Connection.Key, draft.Instrument.StableKey, Ack(args)),
            };
            // Each manual run gets a fresh occurrence id: manual: followed by a Guid's 32 hex
            // digits in N format. The occurrence is dated by the UTC day and already marked
            // Running, and its id is how the step entries are found in the journal afterwards.
            var occurrence = new SessionOccurrence("manual:" + Guid.NewGuid().ToString("N"), definition.Id, definition.Name,
                DateOnly.FromDateTime(now.UtcDateTime), now, SessionRunState.Running, "Manual execution started.", now);
            await ScheduledClose.ExecuteAsync(definition, occurrence);
            // The ledger is caught up after the close has run, so the journal entries it wrote are
            // in the snapshot read on the next line.
            await CatchUpLedgerAsync();
            // Only entries carrying a scheduled-close event for this occurrence id pass the
            // filter. Entries without one have a null ScheduledClose, which the null-conditional
            // comparison rejects, so the step! dereference only ever sees matching steps.
            foreach (var step in LedgerSnapshot().Journal.Select(entry => entry.Event.ScheduledClose).Where(item => item?.Occurrence.Id == occurrence.Id))
                Output.WriteLine($"{step!.Phase}: {step.Message}");
        });

        // Portfolio.
        shell.Add("accounts", "accounts: the accounts the connected session manages", _ =>
        {
            // An empty account list is reported as not connected.
            Output.WriteLine(Portfolio.Accounts.Count == 0 ? "No account: connect first." : string.Join(", ", Portfolio.Accounts));
            return Task.CompletedTask;
        });
        shell.Add("account", "account ACCOUNT: select the account and take fresh account and order snapshots", async args =>
        {
            // RefreshAccountAsync selects the account and takes its snapshots, so the portfolio
            // and ledger printed below belong to that account.
            await RefreshAccountAsync(Arg(args, 0));
            PrintPortfolio(Portfolio.Snapshot);
            var ledger = LedgerSnapshot();
            // Counts only the orders seen in the current snapshot, not every order the ledger
            // remembers.
            Output.WriteLine($"Orders: {ledger.State}, {ledger.Orders.Count(item => item.ObservedInCurrentSnapshot)} observed. {ledger.Message}");
        });
        shell.Add("positions", "positions: the selected account's positions with a local valuation", _ =>
        {
            // The snapshot is read once so the header and the position lines describe the same
            // state.
            var snapshot = Portfolio.Snapshot;
            PrintPortfolio(snapshot);
            foreach (var position in snapshot.Positions)
            {
                // The valuation is local: each position is estimated against the workspace's
                // runtime quotes at the current time. A missing market value or P&L prints as a
                // dash.
                var estimate = PortfolioProjection.Estimate(position, Workspace.GetRuntimeSnapshot(), Time.GetUtcNow());
                Output.WriteLine($"  {position.Instrument.DisplaySymbol} {position.Quantity} @ {position.AverageCost} " +
                    $"value {estimate.MarketValue?.ToString(CultureInfo.InvariantCulture) ?? "—"} P&L {estimate.UnrealizedPnl?.ToString(CultureInfo.InvariantCulture) ?? "—"} {estimate.Currency}: {estimate.Message}");
            }
            return Task.CompletedTask;
        });
        shell.Add("values", "values [KEY...]: the selected account's values (all, or the keys named)", args =>
        {
            // With no arguments every value is listed. Otherwise only the keys named are listed,
            // matched ignoring case, so `values netliquidation` shows the NetLiquidation key.
            foreach (var value in Portfolio.Snapshot.Values.Where(item => args.Length == 0 || args.Contains(item.Key, StringComparer.OrdinalIgnoreCase)))
                Output.WriteLine($"  {value.Key} = {value.RawValue} {value.Currency}");
            return Task.CompletedTask;
        });
        shell.Add("pnl", "pnl: the broker's daily, unrealized and realized P&L of the account and each position", _ =>
        {
            var snapshot = Portfolio.Snapshot;
            var now = Time.GetUtcNow();
            // The account P&L is prepended so it prints first. A null account P&L prints only the
            // broker status line, and a P&L without a ConId is labelled Account.
            foreach (var pnl in snapshot.PositionPnls.Prepend(snapshot.AccountPnl))
                Output.WriteLine(pnl is null ? "Account: " + PortfolioProjection.BrokerPnlStatus(snapshot, null, now)
                    : $"{(pnl.ConId is { } conId ? "ConId " + conId : "Account")}: daily {pnl.Daily} unrealized {pnl.Unrealized} realized {pnl.Realized}. {PortfolioProjection.BrokerPnlStatus(snapshot, pnl, now)}");
            return Task.CompletedTask;
        });

        // Ledger, order desk, dashboard, stop risk.
        shell.Add("ledger", "ledger: the observed orders and executions of the selected account", async _ =>
        {
            // Caught up first so the listing includes the latest observed orders and executions.
            await CatchUpLedgerAsync();
            var ledger = LedgerSnapshot();
            Output.WriteLine($"Ledger {ledger.Account}: {ledger.State}. {ledger.Message}");
            // Orders missing from the current snapshot are still listed, marked "(not in this
            // snapshot)".
            foreach (var item in ledger.Orders)
                Output.WriteLine($"  order {item.Order.OrderId} client {item.Order.ClientId} {item.Order.Side} {item.Order.Quantity} {item.Order.Instrument.DisplaySymbol} {item.Order.OrderType} " +
                    $"lmt {item.Order.LimitPrice} stp {item.Order.StopPrice} ref {item.Order.OrderReference}: {OrderLiquidationContract.Status(item)}, " +
                    $"executed {item.ExecutionQuantity}{(item.ObservedInCurrentSnapshot ? "" : " (not in this snapshot)")}");
            foreach (var item in ledger.Executions)
                Output.WriteLine($"  execution {item.Execution.ExecutionId} {item.Execution.Side} {item.Execution.Quantity} @ {item.Execution.Price} order {item.Execution.OrderId}");
        });
        shell.Add("orders", "orders: the order desk: each bracket's protection and every pending or resolved command", async _ =>
        {
            // The context is taken after the catch-up, and that one context serves both the live
            // protection evaluation and the management projection below.
            await CatchUpLedgerAsync();
            var context = OrderContext();
            foreach (var intent in await OrderIntents.ListAsync())
            {
                // Protection is evaluated live for each stored bracket intent, giving its state,
                // its open quantity and its reasons.
                var protection = BracketProtectionEvaluator.EvaluateLive(intent, context);
                Output.WriteLine($"Bracket {intent.Id} {intent.Plan.Draft.Direction} {intent.Plan.Draft.Quantity} {intent.Plan.Draft.Instrument.DisplaySymbol}: " +
                    $"{intent.State}, protection {protection.State} (open {protection.OpenQuantity}). {string.Join(" ", protection.Reasons)}");
            }
            // The ledger record is copied with `with`, replacing its cancellation, amendment,
            // liquidation and protection lists by the stored intents, so the projected rows cover
            // every command the order desk knows.
            foreach (var row in TradingManagementProjection.Project(context.Ledger with
            {
                Cancellations = await OrderCancellations.ListAsync(), Amendments = await OrderAmendments.ListAsync(),
                Liquidations = await OrderLiquidations.ListAsync(), Protections = await OrderProtections.ListAsync(),
            }))
                Output.WriteLine($"{row.Action} {row.Id} {row.Subject}: {row.Lifecycle}. {row.Confirmation}");
        });
        shell.Add("ticket", "ticket ORDER_ID: seed a new ticket from an observed root limit order", async args =>
        {
            await CatchUpLedgerAsync();
            var context = OrderContext();
            // ORDER_ID must parse as an invariant integer.
            var orderId = int.Parse(Arg(args, 0), CultureInfo.InvariantCulture);
            // The match requires both the order id and the session's client id, so an order placed
            // under another client id is not found. LastOrDefault takes the latest ledger entry
            // for that pair.
            var selected = context.Ledger.Orders.LastOrDefault(item => item.Order.OrderId == orderId && item.Order.ClientId == context.Session.ClientId)
                ?? throw new InvalidOperationException($"Order {orderId} is not in the ledger.");
            // The seed copies account, direction, quantity, instrument and entry limit from the
            // observed root limit order.
            var seed = ObservedOrderTicketProjection.FromCurrentRootLimit(selected, context.Ledger.Connection, context);
            Output.WriteLine($"Ticket: {seed.Account} {seed.Direction} {seed.Quantity} {seed.Instrument.DisplaySymbol} limit {seed.EntryLimit}. {seed.SourceDescription}");
        });
        shell.Add("account-dashboard", "account-dashboard [BUDGET]: the account dashboard (stop-risk budget, default 250)", async args =>
        {
            await CatchUpLedgerAsync();
            // With a budget argument a one-off dashboard service is built with that stop-risk
            // budget and the same clock. Without one, the shared AccountDashboard instance is
            // used.
            var service = args.Length == 0 ? AccountDashboard
                : new AccountDashboardService(new AccountDashboardConfiguration { StopRiskBudget = Number(args, 0) }, Time);
            // The report combines the broker client's snapshot, the portfolio snapshot and the
            // caught-up ledger, labelled as a live observation.
            var report = service.Build(AccountDashboardSource.LiveObservation, BrokerClient.Snapshot, Portfolio.Snapshot, LedgerSnapshot());
            Output.WriteLine($"Dashboard {report.Result.Account}: {(report.Result.CompleteSnapshots ? "complete" : "incomplete")} snapshots.");
            foreach (var section in AccountDashboardSummaryProjection.Build(report))
                Output.WriteLine($"  {section.Title}: " + string.Join("; ", section.Metrics.Select(metric => $"{metric.Label} {metric.Value}")));
        });
        shell.Add("stoprisk", "stoprisk BUDGET: the nominal stop risk of the account's open brackets against a budget", async args =>
        {
            await CatchUpLedgerAsync();
            var portfolio = Portfolio.Snapshot;
            // BUDGET is required here and becomes the policy's MaxAccountStopRisk. The portfolio's
            // own account is observed, together with the caught-up ledger and the current time.
            var evidence = AccountStopRiskCalculator.Observe(portfolio.Account, new TradingRiskPolicy { MaxAccountStopRisk = Number(args, 0) },
                portfolio, LedgerSnapshot(), Time.GetUtcNow());
            // An unknown total prints as a dash. Incomplete evidence is followed by its reasons
            // instead of a full stop.
            Output.WriteLine($"Stop risk {evidence.TotalRisk?.ToString(CultureInfo.InvariantCulture) ?? "—"} of {evidence.Limit} {evidence.Currency}" +
                (evidence.Complete ? "." : ": " + string.Join(" ", evidence.Reasons)));
            foreach (var component in evidence.Components)
                Output.WriteLine($"  {component.IntentId} {component.InstrumentKey}: {component.Risk}");
        });
    }

    /// <summary>
    /// Returns a completed task so it can be the entire body of the synchronous arm handlers. A
    /// null Scope prints as interactive.
    /// </summary>
    private Task Print(PaperSessionConsent consent)
    {
        Output.WriteLine($"Armed {consent.Scope?.ToString() ?? "interactive"} consent for {consent.Account} on {consent.Connection.Key} until {consent.ExpiresAtUtc:u}.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The reservation spans three consecutive order ids, one per leg, so a first id of 100 prints
    /// as orders 100-102.
    /// </summary>
    private void Print(OrderIntent intent) => Output.WriteLine(
        $"Bracket {intent.Id} {intent.Plan.Draft.Direction} {intent.Plan.Draft.Quantity} {intent.Plan.Draft.Instrument.DisplaySymbol} " +
        $"entry {intent.Plan.Draft.EntryLimit} stop {intent.Plan.Draft.StopPrice} target {intent.Plan.Draft.TargetPrice} " +
        $"(orders {intent.Plan.Reservation.FirstOrderId}-{intent.Plan.Reservation.FirstOrderId + 2}): {intent.State}. {intent.Message}");

    /// <summary>
    /// Amendments and cancellations are identified by the order id of the leg they target.
    /// </summary>
    private void Print(OrderAmendmentIntent intent) => Output.WriteLine(
        $"Amendment {intent.Id} of order {intent.Plan.Target.Order.OrderId}: {intent.State}. {intent.Message}");

    private void Print(OrderCancellationIntent intent) => Output.WriteLine(
        $"Cancellation {intent.Id} of order {intent.Plan.Target.Order.OrderId}: {intent.State}. {intent.Message}");

    private void Print(OrderLiquidationIntent intent) => Output.WriteLine(
        $"Market exit {intent.Id} of {intent.Plan.Quantity} (order {intent.Plan.Reservation.FirstOrderId}): {intent.State}. {intent.Message}");

    /// <summary>
    /// Only positions with a non-zero quantity count as open.
    /// </summary>
    private void PrintPortfolio(PortfolioSnapshot snapshot) => Output.WriteLine(
        $"Portfolio {snapshot.Account}: {snapshot.State}, {snapshot.Positions.Count(item => item.Quantity != 0)} open positions. {snapshot.Message}");

    /// <summary>
    /// Internal so RecordingCommands can reuse it. The message counts from one, so a missing
    /// args[1] reports argument 2.
    /// </summary>
    internal static string Arg(string[] args, int index) =>
        index < args.Length ? args[index] : throw new ArgumentException($"Missing argument {index + 1}; see `help`.");

    /// <summary>
    /// A missing argument throws from Arg before any parsing is attempted.
    /// </summary>
    private static decimal Number(string[] args, int index) => decimal.Parse(Arg(args, index), CultureInfo.InvariantCulture);

    /// <summary>
    /// Gives null when the option is absent, so only the options actually given become values.
    /// </summary>
    private static decimal? OptionNumber(string[] args, string name) =>
        Option(args, name) is { } text ? decimal.Parse(text, CultureInfo.InvariantCulture) : null;

    /// <summary>
    /// The flag is the bare word ack anywhere in the arguments, matched ignoring case.
    /// </summary>
    private static bool Ack(string[] args) => args.Contains("ack", StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts a leg name or its digit, in any case: entry or 0, target or 1, stop or 2. Anything
    /// else throws.
    /// </summary>
    private static int Leg(string leg) => leg.ToLowerInvariant() switch
    {
        "entry" or "0" => 0,
        "target" or "1" => 1,
        "stop" or "2" => 2,
        _ => throw new ArgumentException("Name the leg: entry, target or stop."),
    };

    /// <summary>
    /// Each of the four values is null unless its option is given, so `amend B1 stop stop=99.5`
    /// sets only the second value, 99.5.
    /// </summary>
    private static OrderAmendmentChange Change(string[] args) =>
        new(OptionNumber(args, "limit"), OptionNumber(args, "stop"), OptionNumber(args, "trail"), OptionNumber(args, "qty"));
}
