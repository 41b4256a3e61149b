/*
 * Subscribes one instrument to broker market-data feeds. It refreshes contract details, loads
 * preferences, registers the instrument with the runtime and, if asked, warms session bars and
 * trades. Acquisition hours then decide the outcome: with quotes off it unsubscribes and returns a
 * skipped quote result without subscribing. Otherwise it merges the optional feeds disabled by
 * preferences, broker capabilities and hours into a request, subscribes, and keeps the hours plan
 * per key in _acquisitionFeedPlans so a later call can spot a changed plan. On failure the runtime
 * is marked unsubscribed and the original exception is rethrown.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using DorneRa.Application.Abstractions;
using DorneRa.Application.Coordinators;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public sealed partial class QuoteWorkspaceService : IQuoteWorkspaceService, IAsyncDisposable
{
    private async Task<BrokerSubscriptionResult> SubscribeInstrumentLockedAsync(
        ResolvedInstrument instrument,
        CancellationToken cancellationToken,
        bool warmSession)
    {
        var resolved = await RefreshContractDetailsIfNeededAsync(instrument, cancellationToken).ConfigureAwait(false);
        var preferences = await _workspace.LoadPreferencesAsync(instrument.StableKey, cancellationToken).ConfigureAwait(false);
        // The instrument is registered as not subscribed before any broker call, so runtime state
        // exists even if the method returns early or throws.
        _runtime.EnsureInstrument(resolved, preferences, subscribed: false);

        if (warmSession)
        {
            // Bars are loaded only in an active home session, but trades are always ensured, with
            // that flag passed along.
            var homeSessionActive = ShouldWarmSession(resolved);
            if (homeSessionActive)
                await EnsureSessionBarsAsync(resolved, cancellationToken).ConfigureAwait(false);
            await EnsureSessionTradesAsync(resolved, homeSessionActive, cancellationToken).ConfigureAwait(false);
        }

        var acquisitionFeeds = InstrumentAcquisitionHours.ResolveFeeds(
            resolved,
            preferences.Feeds,
            _timeProvider.GetUtcNow());

        if (!acquisitionFeeds.QuotesEnabled)
        {
            await _broker.UnsubscribeAsync(instrument.StableKey, cancellationToken).ConfigureAwait(false);
            _runtime.MarkUnsubscribed(instrument.StableKey, "Outside selected acquisition hours.");
            SessionRecovery?.Schedule(resolved, preferences.Feeds);
            // Dropping the stored plan makes the next successful subscribe treat its plan as new.
            _acquisitionFeedPlans.TryRemove(instrument.StableKey, out _);
            await _broker.RecordRuntimeContextAsync(resolved, false, cancellationToken).ConfigureAwait(false);
            return new BrokerSubscriptionResult
            {
                InstrumentKey = instrument.StableKey,
                Feeds =
                [
                    new BrokerFeedSubscriptionResult
                    {
                        Feed = BrokerFeedKind.Quote,
                        State = BrokerFeedSubscriptionState.Skipped,
                        Message = "Outside selected acquisition hours."
                    }
                ]
            };
        }

        var brokerCapabilities = await _workspace.LoadBrokerCapabilitiesAsync(instrument.StableKey, cancellationToken).ConfigureAwait(false);
        var brokerCapabilityDisabledOptionalFeeds = BuildBrokerCapabilityDisabledOptionalFeeds(brokerCapabilities);
        var disabledOptionalFeeds = BuildDisabledOptionalFeeds(preferences, brokerCapabilityDisabledOptionalFeeds);
        // Read before MarkSubscriptionRequested, so it reflects the state before this call; only
        // then can a changed plan need applying to the live subscription.
        var subscriptionAlreadyActive = _runtime.GetState(instrument.StableKey)?.IsSubscribed == true;
        // Append plus Distinct keeps each feed once, so Bars already disabled by preferences is
        // not listed twice.
        if (!acquisitionFeeds.BarsEnabled)
            disabledOptionalFeeds = disabledOptionalFeeds.Append(BrokerFeedKind.Bars).Distinct().ToArray();
        if (!acquisitionFeeds.PrecisionEnabled)
            disabledOptionalFeeds = disabledOptionalFeeds.Append(BrokerFeedKind.Tape).Distinct().ToArray();

        var request = new BrokerSubscriptionRequest
        {
            DisabledOptionalFeeds = disabledOptionalFeeds,
            BrokerCapabilityDisabledOptionalFeeds = brokerCapabilityDisabledOptionalFeeds,
            ReconstructTransactions = resolved.SecurityType is "STK" or "FUT",
            TemporaryDepthRequested = _visibleTradeDepthKeys.ContainsKey(instrument.StableKey)
        };
        foreach (var capability in brokerCapabilities)
            _runtime.ApplyBrokerCapability(capability);
        // With temporary depth requested and Depth allowed by capabilities, the runtime is not
        // told Depth is disabled, even when the request still lists it; for example, preferences
        // disable Depth and the key is in _visibleTradeDepthKeys, so Depth is dropped from the
        // runtime list.
        var runtimeDisabledFeeds = !request.TemporaryDepthRequested || brokerCapabilityDisabledOptionalFeeds.Contains(BrokerFeedKind.Depth)
            ? disabledOptionalFeeds
            : disabledOptionalFeeds.Where(feed => feed != BrokerFeedKind.Depth).ToArray();
        _runtime.MarkSubscriptionRequested(instrument.StableKey, runtimeDisabledFeeds, brokerCapabilityDisabledOptionalFeeds);
        try
        {
            var result = await _broker.SubscribeAsync(resolved, cancellationToken, request).ConfigureAwait(false);
            await PersistSubscriptionResultAsync(result, cancellationToken).ConfigureAwait(false);
            await RecordSkippedFeedDiagnosticsAsync(result, cancellationToken).ConfigureAwait(false);
            // On a resubscribe, feeds are reapplied when no earlier plan was stored or it differs
            // from the current one.
            if (subscriptionAlreadyActive
                && (!_acquisitionFeedPlans.TryGetValue(instrument.StableKey, out var previousPlan)
                    || previousPlan != acquisitionFeeds))
            {
                await ApplyAcquisitionFeedsAsync(instrument.StableKey, acquisitionFeeds, cancellationToken).ConfigureAwait(false);
            }

            _acquisitionFeedPlans[instrument.StableKey] = acquisitionFeeds;
            SessionRecovery?.Schedule(resolved, preferences.Feeds);
            return result;
        }
        catch (Exception ex)
        {
            _runtime.MarkUnsubscribed(instrument.StableKey, "Subscription failed.");
            // CancellationToken.None lets this record run even when the caller's token caused the
            // failure.
            await _broker.RecordRuntimeContextAsync(instrument, false, CancellationToken.None).ConfigureAwait(false);
            // Rethrows with the original stack trace; the next throw is never reached.
            ExceptionDispatchInfo.Capture(ex).Throw();
            throw;
        }
    }
}
