/*
 * Captures the broker session, portfolio and trading ledger as one order-risk context stamped with
 * the current UTC time, then reads each source again to confirm that none changed during the
 * capture. After three unstable tries, the last context is returned with its portfolio and ledger
 * marked faulted.
 */
namespace DorneRa.Application.Services;

using DorneRa.Domain;

public static class ObservationAccountCapture
{
    public static OrderRiskContext Capture(
        System.Func<BrokerSessionSnapshot> session,
        System.Func<PortfolioSnapshot> portfolio,
        System.Func<TradingLedgerSnapshot> ledger,
        System.TimeProvider? clock = null)
    {
        OrderRiskContext? context = null;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var firstSession = session();
            var firstPortfolio = portfolio();
            var firstLedger = ledger();
            var time = (clock ?? System.TimeProvider.System).GetUtcNow();
            context = new OrderRiskContext(firstSession, firstPortfolio, firstLedger, [], time);
            // Portfolio and ledger are compared by reference and the session by value equality, so
            // a source that handed out a new snapshot between the two reads forces another try.
            if (ReferenceEquals(firstPortfolio, portfolio()) &&
                ReferenceEquals(firstLedger, ledger()) &&
                firstSession == session())
            {
                return context;
            }
        }
        return context! with
        {
            Portfolio = context!.Portfolio with { State = PortfolioState.Faulted },
            Ledger = context.Ledger with { State = TradingLedgerState.Faulted }
        };
    }
}
