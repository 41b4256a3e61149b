/*
 * Reconciles a downloaded daily bar's close with a close already confirmed for the same date, and
 * records warning diagnostics whenever the two disagree. RetainVerifiedCloseAsync looks up the
 * instrument's runtime state and its stored bar for that date. While that bar is unverified, the
 * download passes through unchanged and any mismatch with the quote's previous close is only
 * reported. Once it is verified, the stored close and its evidence overwrite the download's close.
 * CloseNoticeAsync turns each mismatch into a readable message plus a JSON payload for the shared
 * diagnostics sink.
 */
using DorneRa.Application.Services;
using DorneRa.Domain;
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace DorneRa.Application.Coordinators;

public sealed partial class BrokerSessionCoordinator : IAsyncDisposable
{
	/// <summary>
	/// Value-compared record holding a session date, the broker close, an optional daily close, a
	/// calendar tuple of time zone and hour strings, and retry state (attempt count, next UTC retry
	/// time, completion flag).
	/// </summary>
	private sealed record CloseCheck(
		DateOnly Session, decimal BrokerClose, decimal? DailyClose,
		(string TimeZoneId, string LiquidHours, string TradingHours) Calendar,
		int Attempts, DateTimeOffset RetryAtUtc, bool Completed);

	/// <summary>
	/// The payload's tickReferenceAge is "tick-close" only when the stored input's previous close
	/// equals brokerClose. effectiveReference falls back from the explicit argument to the evidence
	/// price, then to dailyClose for "replace-unverified-reference", then to the quote's previous
	/// close; with no evidence, that decision and dailyClose 101.5 give 101.5.
	/// </summary>
	private Task CloseNoticeAsync(
		InstrumentRuntimeState state, DateOnly session, DateOnly? referenceDate, decimal brokerClose,
		decimal? dailyClose, RealtimeBarSnapshot? candidate, DailyCloseEvidence? evidence,
		string reason, string decision, int attempt, string detail, CancellationToken token,
		decimal? previousBrokerClose = null, decimal? effectiveReference = null) =>
		_diagnostics.RecordAsync(new()
		{
			TimestampUtc = DateTimeOffset.UtcNow, Severity = BrokerDiagnosticSeverity.Warning,
			Kind = BrokerDiagnosticKind.MarketData, Source = "previous-session-close",
			InstrumentKey = state.Instrument.StableKey,
			Message = FormattableString.Invariant(
				$"{ResolveInstrumentLabel(state.Instrument)}: {reason}; {decision}; session={session:yyyy-MM-dd}, reference={referenceDate:yyyy-MM-dd}, tickClose={brokerClose}, dailyClose={dailyClose}, localClose={candidate?.Close}, confirmedClose={evidence?.Price}. {detail}"),
			// Preserve every source that influenced the decision.
			Payload = System.Text.Json.JsonSerializer.Serialize(new
			{
				operationId = 1, reason, decision, attempt, schema = 3, session, referenceDate,
				instrumentKey = state.Instrument.StableKey, state.Instrument.ConId,
				state.Instrument.TimeZoneId, state.Instrument.Exchange,
				state.Instrument.PrimaryExchange,
				// Correlate every candidate with its exact prior observation.
				tickClose = brokerClose, previousBrokerClose,
				tickReferenceAge = _previousCloseInputs.TryGetValue(state.Instrument.StableKey, out var previous)
					&& previous.PreviousClose == brokerClose ? "tick-close" : "runtime-reference",
				tickTimestampUtc = previous?.TimestampUtc,
				dailyClose, dailyClosePhase = "daily-bar", localClose = candidate?.Close,
				localCloseTimestampUtc = candidate?.TimestampUtc,
				localClosePhase = "intraday-bar-candidate",
				preSelectionReference = state.Quote?.PreviousClose,
				effectiveReference = effectiveReference ?? (evidence?.Price ?? (decision == "replace-unverified-reference" ? dailyClose : state.Quote?.PreviousClose)),
				evidence, detail
			})
		}, token);

	private async Task<DailyBarSnapshot> RetainVerifiedCloseAsync(
		DailyBarSnapshot daily, CancellationToken token,
		bool preserveObservedPreviousClose = false)
	{
		var state = _runtimeCoordinator.GetState(daily.InstrumentKey);
		// Unknown or unsupported instruments get the download back untouched and no notice.
		if (state is null || !PrimarySessionCloseResolver.Supports(state.Instrument)) return daily;
		// Only a stored bar with the same date can supply a confirmed close.
		var existing = state.DailyBars.FirstOrDefault(b => b.Date == daily.Date);
		var currentSession = MarketAnalysisService.MarketDate(state.Instrument, DateTimeOffset.UtcNow);

		// The bounded close resolver owns the partial TWS day. A 1D aggregate
		// can be finalized or contradictory on that same date, so it neither
		// confirms nor discards the observed previous_close. After the session,
		// aggregate contradiction must not become a second source of truth.
		if (!PrimarySessionCloseResolver.IsVerified(existing, state.Instrument, DateTimeOffset.UtcNow))
		{
			// A notice needs a positive quote reference that differs from the download, on a bar
			// dated to the previous session.
			if (state.Quote?.PreviousClose is decimal reference && reference > 0m
				&& reference != daily.Close
				&& PreviousSessionCloseResolver.IsPreviousSession(state.Instrument, daily.Date, currentSession))
			{
				await CloseNoticeAsync(state, currentSession, daily.Date, reference,
					daily.Close, null, null, "daily-contradiction",
					preserveObservedPreviousClose ? "retain-observed-reference" : "replace-unverified-reference", 0,
					"Daily aggregate contradicts the observed reference; no primary closing proof yet. Consistency check still required.",
					token);
			}
			// Without verification the downloaded close is kept, whichever decision was reported.
			return daily;
		}
		// Past the check above, existing is assumed non-null. A 0m broker close is reported only
		// when neither a stored input nor a quote reference exists.
		if (existing!.Close != daily.Close)
		{
			// Do not overwrite decision-time PreviousClose or working orders.
			await CloseNoticeAsync(state, currentSession, daily.Date,
				_previousCloseInputs.GetValueOrDefault(daily.InstrumentKey)?.PreviousClose ?? state.Quote?.PreviousClose ?? 0m,
				daily.Close, null, existing.CloseEvidence, "daily-contradiction", "retain-confirmed-reference", 0,
				"Downloaded daily aggregate contradicts the primary closing trades; OHLC range refreshed, confirmed close retained.",
				token);
		}
		// High, low and open come from the download, while close and evidence come from the
		// verified bar.
		return daily with
		{
			Close = existing.Close, CloseEvidence = existing.CloseEvidence
		};
	}
	/// <summary>
	/// Fixed thirty-second span, static and so shared by every coordinator instance.
	/// </summary>
	private static readonly TimeSpan DataCapabilityPersistMinimumInterval = TimeSpan.FromSeconds(30);
	/// <summary>
	/// One calculator instance shared by all coordinators.
	/// </summary>
	private static readonly Base100RelativeStrengthCalculator Base100Calculator = new();
	/// <summary>
	/// Record struct equality compares both members, so each instrument and feed pair forms a
	/// distinct dictionary key.
	/// </summary>
	private readonly record struct BrokerFeedCapabilityKey(string InstrumentKey, BrokerFeedKind Feed);

}
