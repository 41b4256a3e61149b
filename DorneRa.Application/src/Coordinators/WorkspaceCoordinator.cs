/*
 * Gives callers one entry point for saved workspace state. The layout document goes to the layout
 * store, while the watchlist, per-instrument quote preferences and broker feed capabilities go to
 * the instrument state store. Each method passes its arguments and cancellation token through
 * unchanged and returns the store's ValueTask without awaiting it, so failures and cancellation
 * come straight from the store.
 */
using DorneRa.Application.Abstractions;
using DorneRa.Domain;

namespace DorneRa.Application.Coordinators;

public sealed class WorkspaceCoordinator
{
    private readonly IWorkspaceLayoutStore _layoutStore;
    private readonly IInstrumentStateStore _instrumentStateStore;

    public WorkspaceCoordinator(
        IWorkspaceLayoutStore layoutStore,
        IInstrumentStateStore instrumentStateStore)
    {
        _layoutStore = layoutStore;
        _instrumentStateStore = instrumentStateStore;
    }

    /// <summary>
    /// The ValueTask comes directly from the store, so a caller should await it only once and not
    /// keep it for reuse.
    /// </summary>
    public ValueTask<WorkspaceLayoutDocument> LoadLayoutAsync(CancellationToken cancellationToken = default) =>
        _layoutStore.LoadAsync(cancellationToken);

    public ValueTask SaveLayoutAsync(WorkspaceLayoutDocument document, CancellationToken cancellationToken = default) =>
        _layoutStore.SaveAsync(document, cancellationToken);

    public ValueTask<IReadOnlyList<ResolvedInstrument>> LoadWatchlistAsync(CancellationToken cancellationToken = default) =>
        _instrumentStateStore.LoadWatchlistAsync(cancellationToken);

    public ValueTask SaveWatchlistAsync(
        IReadOnlyList<ResolvedInstrument> instruments,
        CancellationToken cancellationToken = default) =>
        _instrumentStateStore.SaveWatchlistAsync(instruments, cancellationToken);

    /// <summary>
    /// The nullable result is passed through as the store returns it, so callers must handle null
    /// for a key.
    /// </summary>
    public ValueTask<QuotePreferences?> LoadPreferencesAsync(
        string instrumentKey,
        CancellationToken cancellationToken = default) =>
        _instrumentStateStore.LoadPreferencesAsync(instrumentKey, cancellationToken);

    public ValueTask SavePreferencesAsync(QuotePreferences preferences, CancellationToken cancellationToken = default) =>
        _instrumentStateStore.SavePreferencesAsync(preferences, cancellationToken);

    public ValueTask<IReadOnlyList<BrokerFeedCapability>> LoadBrokerCapabilitiesAsync(
        string instrumentKey,
        CancellationToken cancellationToken = default) =>
        _instrumentStateStore.LoadBrokerCapabilitiesAsync(instrumentKey, cancellationToken);

    /// <summary>
    /// Saves one capability per call, whereas loading returns a list for an instrument key.
    /// </summary>
    public ValueTask SaveBrokerCapabilityAsync(
        BrokerFeedCapability capability,
        CancellationToken cancellationToken = default) =>
        _instrumentStateStore.SaveBrokerCapabilityAsync(capability, cancellationToken);
}
