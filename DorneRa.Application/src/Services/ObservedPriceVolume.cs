/*
 * Resolves the instrument's volume for the current market date. It prefers the day volume rebuilt
 * from bars when that window ended by now, on today's market date, and covers at least one
 * observed or verified-empty bar. Otherwise it uses a fresh broker last-price quote's volume
 * stamped on today's market date, and returns null if neither applies.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public static class ObservedPriceVolume
{
	public static long? Resolve(InstrumentRuntimeState state, DateTimeOffset now)
	{
		var reconstructed = state.Indicators.DayVolume;
		if (reconstructed.WindowEndUtc is { } barEnding &&
			barEnding <= now &&
			reconstructed.ObservedBars + reconstructed.VerifiedEmptyBars > 0 &&
			MarketAnalysisService.MarketDate(state.Instrument, barEnding) ==
			MarketAnalysisService.MarketDate(state.Instrument, now))
		{
			return reconstructed.TotalVolume;
		}

		var quote = state.Quote;
		if (quote == null ||
			quote.LastSource != QuoteLastSource.IbLast ||
			!QuoteFreshness.HasMarketObservation(quote))
		{
			return null;
		}

		return QuoteFreshness.VolumeAt(quote) is { } volumeAt &&
			volumeAt <= now &&
			MarketAnalysisService.MarketDate(state.Instrument, volumeAt) ==
			MarketAnalysisService.MarketDate(state.Instrument, now)
				? quote.Volume
				: null;
	}
}
