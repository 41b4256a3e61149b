/*
 * Decides whether a portfolio and a ledger snapshot together give a complete, current view of one
 * account on one connection. Both must name that account, share a non-blank connection, be Ready
 * with every completeness flag set, and pass the freshness test.
 */
namespace DorneRa.Application.Services;

using DorneRa.Domain;

public static class ObservedAccountSnapshots
{
	public static bool Complete(
		string account,
		PortfolioSnapshot portfolio,
		TradingLedgerSnapshot ledger,
		DateTimeOffset now,
		TimeSpan maxAge)
		=> !string.IsNullOrWhiteSpace(account)
		&& !string.IsNullOrWhiteSpace(ledger.Connection)
		&& portfolio.Account == account
		&& ledger.Account == account
		&& portfolio.Connection == ledger.Connection
		&& portfolio.State == PortfolioState.Ready
		&& portfolio is { AccountReady: true, ValuesComplete: true, PositionsComplete: true }
		&& ledger.State == TradingLedgerState.Ready
		&& ledger is { OpenOrdersComplete: true, CompletedOrdersComplete: true, ExecutionsComplete: true }
		&& Fresh(portfolio.StartedAtUtc, portfolio.LastReceivedAtUtc, now, maxAge)
		&& Fresh(ledger.StartedAtUtc, ledger.LastReceivedAtUtc, now, maxAge);

	/// <summary>
	/// Freshness fails on a non-positive maxAge, a missing timestamp, a receipt before its start or
	/// after now, or age over the limit. For example, with maxAge 30 s, a receipt 31 s before now
	/// fails.
	/// </summary>
	private static bool Fresh(
		DateTimeOffset? started,
		DateTimeOffset? received,
		DateTimeOffset now,
		TimeSpan maxAge)
		=> maxAge > TimeSpan.Zero
		&& started is { } start
		&& received is { } last
		&& start <= last
		&& last <= now
		&& now - last <= maxAge;
}
