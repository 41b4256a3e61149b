/*
 * Picks a ledger's still-active orders, then the top-level ones not matched to an account's
 * protection exits.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>Exact-account helpers that cannot claim occupancy from symbol, role, or user takeover flags alone.</summary>
public static class AccountEntryOccupancy
{
    /// <summary>
    /// Active means not completed and not terminal by the latest observed status, else the order's
    /// own status.
    /// </summary>
    public static IReadOnlyList<ObservedOrder> ActiveOrders(TradingLedgerSnapshot ledger) =>
        ledger.Orders.Where(item => !item.Order.Completed
            && !TradingLedger.Terminal(item.LastStatus?.Status ?? item.Order.Status)).ToArray();

    public static IReadOnlyList<ObservedOrder> EntryOrders(TradingLedgerSnapshot ledger, string account)
    {
        var ownedExits = new HashSet<(int ClientId, int OrderId)>();
        foreach (var intent in ledger.Intents.Where(item => item.Plan.Draft.Account == account))
            try { foreach (var order in ProtectionEvidence.Orders(intent, ledger)) ownedExits.Add((order.Order.ClientId, order.Order.OrderId)); }
            catch (InvalidOperationException) { /* Incomplete/ambiguous protection is unverified, not absent. */ }
        // Only the intents are filtered by account; an intent whose protection lookup throws
        // excludes none of its orders.
        return ActiveOrders(ledger).Where(item => item.Order.ParentId == 0
            && !ownedExits.Contains((item.Order.ClientId, item.Order.OrderId))).ToArray();
    }
}
