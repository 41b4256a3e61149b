/*
 * Persists instrument state: the watchlist as one whole list, quote preferences and broker feed
 * capabilities.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Abstractions;

public interface IInstrumentStateStore
{
    ValueTask<IReadOnlyList<ResolvedInstrument>> LoadWatchlistAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Saves replace the watchlist in one call, taking the full list rather than single entries.
    /// </summary>
    ValueTask SaveWatchlistAsync(IReadOnlyList<ResolvedInstrument> instruments, CancellationToken cancellationToken = default);
    /// <summary>
    /// Loads are addressed by instrument key, while saves receive only the object, so the saved
    /// object is what identifies its instrument.
    /// </summary>
    ValueTask<QuotePreferences> LoadPreferencesAsync(string instrumentKey, CancellationToken cancellationToken = default);
    ValueTask SavePreferencesAsync(QuotePreferences preferences, CancellationToken cancellationToken = default);
    /// <summary>
    /// Capabilities are saved one at a time but come back as a list per instrument.
    /// </summary>
    ValueTask<IReadOnlyList<BrokerFeedCapability>> LoadBrokerCapabilitiesAsync(string instrumentKey, CancellationToken cancellationToken = default);
    ValueTask SaveBrokerCapabilityAsync(BrokerFeedCapability capability, CancellationToken cancellationToken = default);
}
