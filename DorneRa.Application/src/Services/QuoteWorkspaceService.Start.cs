/*
 * Starts the quote workspace by first repairing stored watchlist entries whose ConId is not
 * positive: the whole preset is resolved through the broker and saved back. It then runs a futures
 * rollover without resubscribing, reloads the watchlist and subscribes each instrument. With a
 * startupContractsReady callback, instruments are first registered unsubscribed, the callback
 * runs, and history, market pulse, header subscriptions and intraday backfill are skipped.
 * Benchmark relations and the three monitors start in both modes.
 */
using DorneRa.Application.Abstractions;
using DorneRa.Application.Coordinators;
using DorneRa.Domain;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace DorneRa.Application.Services;

public sealed partial class QuoteWorkspaceService : IQuoteWorkspaceService, IAsyncDisposable
{
    public async Task StartAsync(
        CancellationToken cancellationToken,
        Func<Task>? startupContractsReady = null)
    {
        // Cleared first so attempts from an earlier start do not carry over.
        _priceRuleRefreshAttempts.Clear();
        var stored = await _workspace.LoadWatchlistAsync(cancellationToken);
        if (stored.Any(instrument => instrument.ConId <= 0))
        {
            // Keys compare case-insensitively, so entries differing only in case share one
            // preference, and the last one loaded wins.
            var preferences = new Dictionary<string, QuotePreferences>(StringComparer.OrdinalIgnoreCase);
            foreach (var instrument in stored)
            {
                preferences[instrument.StableKey] = await _workspace.LoadPreferencesAsync(instrument.StableKey, cancellationToken);
            }
            var preset = new WorkspacePreset
            {
                Layout = await _workspace.LoadLayoutAsync(cancellationToken),
                Instruments = stored.ToList(),
                Preferences = preferences
            };
            preset = await WorkspacePresetContractResolution.ResolveAsync(preset, _broker.ResolveAsync, cancellationToken);
            foreach (var preference in preset.Preferences.Values)
            {
                await _workspace.SavePreferencesAsync(preference, cancellationToken);
            }
            await _workspace.SaveLayoutAsync(preset.Layout, cancellationToken);
            await SaveWatchlistAsync(preset.Instruments, cancellationToken);
        }

        await RunFuturesRolloverCoreAsync(resubscribeReplacements: false, cancellationToken);
        // Reloaded because the repair and the rollover may both have rewritten the stored
        // watchlist.
        stored = await _workspace.LoadWatchlistAsync(cancellationToken);

        if (startupContractsReady is not null)
        {
            foreach (var definition in stored)
            {
                // Instruments the runtime already tracks are skipped, and the rest are registered
                // unsubscribed before the callback runs.
                if (_runtime.GetState(definition.StableKey) is not null) continue;
                var preferences = await _workspace.LoadPreferencesAsync(definition.StableKey, cancellationToken);
                _runtime.EnsureInstrument(definition, preferences, subscribed: false);
            }
            await startupContractsReady();
        }
        foreach (var definition in stored)
        {
            await SubscribeWithHistoryAsync(
                definition,
                historyAsync: startupContractsReady is null,
                cancellationToken);
        }

        // Read again after subscribing, so benchmark relations and backfill see the latest stored
        // state.
        var watchlist = await _workspace.LoadWatchlistAsync(cancellationToken);
        var layout = await _workspace.LoadLayoutAsync(cancellationToken);
        if (startupContractsReady is null)
        {
            await SubscribeMarketPulseAsync(layout.MarketPulse, cancellationToken);
            await RefreshHeaderSubscriptionsAsync(cancellationToken);
        }
        await ApplyBenchmarkRelationsAsync(layout, watchlist, cancellationToken);
        if (startupContractsReady is null)
        {
            await BackfillIntradayRealtimeBarsAsync(watchlist, cancellationToken);
        }
        StartIntradayBackfillMonitor();
        StartAcquisitionHoursMonitor();
        StartFuturesRolloverMonitor();
    }
}
