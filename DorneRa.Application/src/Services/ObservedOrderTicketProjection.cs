/*
 * Turns a selected observed broker order into a seed for a new manual ticket. FromCurrentRootLimit
 * first requires a connected session and a complete, recent ledger for a managed account on that
 * same connection. It then re-finds the order by its full broker identity and rejects it if a
 * recorded protection uses it as a replacement target. Next it applies FromRootLimit's root-limit
 * checks and finally swaps in the single matching workspace instrument.
 */
namespace DorneRa.Application.Services;
using DorneRa.Domain;
using System;
using System.Linq;
/// <summary>
/// Values copied into a new review draft; no stop or target prices are carried.
/// </summary>
public sealed record ObservedOrderTicketSeed(
	string Account,
	ResolvedInstrument Instrument,
	OrderDirection Direction,
	decimal Quantity,
	decimal EntryLimit,
	string SourceDescription);
public static class ObservedOrderTicketProjection
{
	public static ObservedOrderTicketSeed FromCurrentRootLimit(ObservedOrder selected,
		string connection, OrderRiskContext context)
	{
		var ledger = context.Ledger; var session = context.Session;
		var maximumAge = new TradingRiskPolicy().MaxAccountAge;
		// The ledger must start no earlier than the connection, and its last receipt must be no
		// later than now and within the policy's account age. This refuses orders from an earlier
		// session or a stale snapshot.
		if (session.State != BrokerConnectionState.Connected || session.ConnectedAtUtc is not { } connectedAt
			|| connectedAt > context.NowUtc || ledger.Connection != connection
			|| ledger.Connection != BrokerConnectionIdentity.From(session).Key
			|| ledger.Account != selected.Order.Account
			|| !session.ManagedAccounts.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains(ledger.Account)
			|| ledger.State != TradingLedgerState.Ready || !ledger.OpenOrdersComplete
			|| !ledger.CompletedOrdersComplete || !ledger.ExecutionsComplete
			|| ledger.StartedAtUtc is not { } startedAt || startedAt < connectedAt
			|| ledger.LastReceivedAtUtc is not { } receivedAt || receivedAt < startedAt
			|| receivedAt > context.NowUtc || context.NowUtc - receivedAt > maximumAge)
		{
			throw new InvalidOperationException("Refresh complete orders for the current connected account before copying an entry to the ticket.");
		}

		// Matching on account, client id, order id, permanent id and both instrument keys keeps
		// ids from another client or contract from matching; zero or several matches both fail.
		var matches = ledger.Orders.Where(item =>
			item.Order.Account == selected.Order.Account
			&& item.Order.ClientId == selected.Order.ClientId
			&& item.Order.OrderId == selected.Order.OrderId
			&& item.Order.PermanentId == selected.Order.PermanentId
			&& item.Order.Instrument.ConId == selected.Order.Instrument.ConId
			&& item.Order.Instrument.StableKey == selected.Order.Instrument.StableKey).ToArray();
		if (matches.Length != 1 || matches[0].Order.PermanentId <= 0 || matches[0].Order.Instrument.ConId <= 0)
		{
			throw new InvalidOperationException("The selected order no longer has a unique current broker identity. Refresh and select it again.");
		}
		var current = matches[0].Order;
		// A protection whose id equals this order's reference, and whose OCA reservation starts at
		// this order id on the same client, account and contract, marks the order as a replacement
		// rather than an entry.
		if (ledger.Protections.Any(item =>
		{
			var target = item.Plan.OcaTarget;
			return target != null
				&& item.Id == current.OrderReference
				&& item.Plan.Exposure.Connection.ClientId == current.ClientId
				&& target.Reservation.FirstOrderId == current.OrderId
				&& item.Plan.Exposure.Parent.Plan.Draft.Account == current.Account
				&& item.Plan.Exposure.Parent.Plan.Draft.Instrument.ConId == current.Instrument.ConId;
		}))
		{
			throw new InvalidOperationException("The selected order is a recorded replacement target, not a root entry. Select an entry order.");
		}
		var seed = FromRootLimit(matches[0]);
		// System instruments are excluded, and the seed's instrument is replaced by the workspace
		// copy, which must be unique.
		var instruments = context.Market.Where(item => !item.IsSystemInstrument
			&& item.Instrument.ConId == seed.Instrument.ConId
			&& item.Instrument.StableKey == seed.Instrument.StableKey)
			.Select(item => item.Instrument).ToArray();
		if (instruments.Length != 1)
			throw new InvalidOperationException("The observed order instrument is not uniquely resolved in the current workspace.");
		return seed with { Instrument = instruments[0] };
	}
	public static ObservedOrderTicketSeed FromRootLimit(ObservedOrder observed)
	{
		var broker = observed.Order;
		if (!observed.ObservedInCurrentSnapshot)
		{
			throw new InvalidOperationException(
				"Only a root order observed in the current order snapshot can seed a new ticket.");
		}
		if (broker.ParentId != 0)
		{
			throw new InvalidOperationException(
				"Select the root entry order; a child/protection order is not enough to seed a new ticket.");
		}
		if (!broker.Side.Equals("BUY", StringComparison.OrdinalIgnoreCase) &&
			!broker.Side.Equals("SELL", StringComparison.OrdinalIgnoreCase))
		{
			throw new InvalidOperationException(
				"The observed order side is not a supported BUY/SELL entry.");
		}
		if (!broker.OrderType.Equals("LMT", StringComparison.OrdinalIgnoreCase) ||
			broker.LimitPrice is not > 0m)
		{
			throw new InvalidOperationException(
				"Only a root limit order with a positive observed limit can seed the manual ticket.");
		}
		// Quantity must be a positive whole number; for example, 1.5 fails because Truncate gives
		// 1.
		if (string.IsNullOrWhiteSpace(broker.Account) ||
			broker.Quantity is not { } quantity || quantity <= 0m || quantity != decimal.Truncate(quantity))
		{
			throw new InvalidOperationException(
				"The observed root order has no usable account or quantity.");
		}
		var dealName = string.IsNullOrWhiteSpace(broker.Instrument.DisplaySymbol)
			? broker.Instrument.Symbol
			: broker.Instrument.DisplaySymbol;
		// The description shows the order's own status once completed, otherwise the latest status
		// update, falling back to the order status when there is none.
		return new ObservedOrderTicketSeed(
			broker.Account,
			broker.Instrument,
			broker.Side.Equals("BUY", StringComparison.OrdinalIgnoreCase)
				? OrderDirection.Buy
				: OrderDirection.Sell,
			broker.Quantity.Value,
			broker.LimitPrice.Value,
			$"Observed order {broker.OrderId} / permanent {broker.PermanentId} · {dealName} · {(broker.Completed ? broker.Status : observed.LastStatus?.Status ?? broker.Status)}. This only seeds a new review draft; stop and target are not copied.");
	}
}
