/*
 * Keeps one live state record per instrument and republishes it whenever broker, replay or history
 * events change it. Every public entry point takes _stateGate, looks up the instrument's
 * RuntimeSlot, builds a new InstrumentRuntimeState with a `with` copy, and usually passes it
 * through Recompute before Publish writes it to an unbounded channel that ReadUpdatesAsync
 * exposes. Recompute rebuilds the indicators, and its RuntimeRecomputeKind flags limit which parts
 * are rebuilt and which are reused from the previous indicators. Benchmark relations link a source
 * instrument to a benchmark instrument, so an update to the benchmark also recomputes every source
 * that depends on it. Historical realtime bars can be held back through DeferHistoricalRecompute
 * and recomputed later through TakeDeferredRecomputes and RecomputeDeferred.
 */
namespace DorneRa.Application.Coordinators;

using DorneRa.Application.Services;
using DorneRa.Domain;
using System.Threading.Channels;

/// <summary>
/// Mutable data that must persist between events is held on RuntimeSlot rather than on the
/// immutable state record: pinned closes, extreme tracking, revision counters, trade statistics and
/// the volume memo. The record itself is replaced on every change, so a published state is never
/// modified afterwards by this class.
/// </summary>
public sealed class InstrumentRuntimeCoordinator
{
    /// <summary>
    /// Limit shared by MergeBar, MergeBars and MergeHistoricalBars. Once it is reached, the oldest
    /// bars are dropped and the newest 20,000 are kept.
    /// </summary>
    private const int MaxRuntimeBarsPerInstrument = 20_000;
    /// <summary>
    /// Limit for the tape, for each eligibility group of other operations, and for
    /// RecentTradeBatch. Once it is reached, the oldest prints are dropped.
    /// </summary>
    private const int MaxRuntimeTapePrintsPerInstrument = 1_000;
    /// <summary>
    /// A single monitor guards _slots, _benchmarks, the deferral fields and every slot's mutable
    /// members. Methods call each other while already holding it, for example MarkAllUnsubscribed,
    /// SetBenchmarks and RouteOtherOperation. This works because C# lock is re-entrant on the same
    /// thread.
    /// </summary>
    private readonly object _stateGate = new();
    /// <summary>
    /// Keyed by ResolvedInstrument.StableKey and compared without regard to case, so lookups by
    /// event keys in a different case still find the slot.
    /// </summary>
    private readonly Dictionary<string, RuntimeSlot> _slots = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys are source instrument keys, trimmed and upper-cased by SetBenchmarks. Each value names
    /// the benchmark the source is measured against. GetBenchmarkDependentKeys searches this map in
    /// reverse.
    /// </summary>
    private readonly Dictionary<string, BenchmarkRelation> _benchmarks = new(StringComparer.OrdinalIgnoreCase);
    private readonly RelativeStrengthCoordinator _relativeStrength;
    private readonly DailyBarBackfillQueue _dailyBarBackfillQueue = new();
    private readonly System.TimeProvider _clock;
    /// <summary>
    /// The channel is unbounded, so TryWrite in Publish does not drop items for lack of capacity.
    /// Readers see every intermediate state, which can mean many states per instrument for a burst
    /// of events.
    /// </summary>
    private readonly Channel<InstrumentRuntimeState> _updates = Channel.CreateUnbounded<InstrumentRuntimeState>();
    /// <summary>
    /// When false, Publish writes nothing, but the state is still updated and readable through
    /// Snapshot and GetState.
    /// </summary>
    private readonly bool _publishUpdates;
    private readonly bool _requirePreviousSessionRange;
    private readonly bool _marketDataEnabled;
    /// <summary>
    /// While true, ApplyHistoricalRealtimeBar stores bars but does not recompute or publish.
    /// Instead it records the instrument in _deferredRecomputes.
    /// </summary>
    private bool _deferHistoricalRecompute;
    /// <summary>
    /// Increases by one on every deferral. TakeDeferredRecomputes uses it to return keys in the
    /// order they were last deferred.
    /// </summary>
    private long _deferredSequence;
    /// <summary>
    /// One entry per instrument key. A second deferral for the same key overwrites the first, so
    /// the key moves to the back of the order and its ReceivedAt time is refreshed.
    /// </summary>
    private readonly Dictionary<string, (long Sequence, DateTimeOffset ReceivedAt)> _deferredRecomputes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A runtime fed only by recorded events passes accountSnapshotsEnabled and marketDataEnabled
    /// false: no state snapshot is published (nothing reads them) and no daily-bar backfill is
    /// queued for a broker.
    /// </summary>
    public InstrumentRuntimeCoordinator(System.TimeProvider? timeProvider = null, bool publishUpdates = true,
        bool requirePreviousSessionRange = false, bool accountSnapshotsEnabled = true, bool marketDataEnabled = true)
    {
        // The same clock drives staleness, pinning, the future-timestamp rejection and the
        // relative strength coordinator, so a test clock controls all of them together.
        var clock = timeProvider ?? System.TimeProvider.System;
        _clock = clock;
        // Publishing needs both flags. Passing either publishUpdates or accountSnapshotsEnabled as
        // false turns it off.
        _publishUpdates = publishUpdates && accountSnapshotsEnabled;
        _requirePreviousSessionRange = requirePreviousSessionRange;
        _marketDataEnabled = marketDataEnabled;
        // The relative strength coordinator reads time from the same clock through a delegate, so
        // its CurrentMarketDate advances in step with this class.
        _relativeStrength = new RelativeStrengthCoordinator(utcNow: clock.GetUtcNow);
    }

    /// <summary>
    /// Unknown instrument keys are ignored. The intervals are copied into a new collection before
    /// being stored. A full recompute follows because the volume evaluation in Recompute reads
    /// VerifiedEmptyIntervals.
    /// </summary>
    public void SetVerifiedEmptyIntervals(string instrumentKey, IReadOnlyList<VerifiedEmptyMarketInterval> intervals)
    {
        lock (_stateGate)
        {
            if (!_slots.TryGetValue(instrumentKey, out var slot)) return;
            slot.State = slot.State with { VerifiedEmptyIntervals = [.. intervals] };
            Publish(Recompute(instrumentKey));
        }
    }

    /// <summary>
    /// Tracks at most one activity per operation name, compared ordinally. Passing a null activity
    /// removes that operation.
    /// </summary>
    public void SetHistoryRetrieval(string instrumentKey, string operation, HistoryRetrievalActivity? activity)
    {
        lock (_stateGate)
        {
            if (!_slots.TryGetValue(instrumentKey, out var slot)) return;
            // The dictionary is copied, so the previous state record, which may already have been
            // published, keeps its own unchanged map.
            var activities = new Dictionary<string, HistoryRetrievalActivity>(
                slot.State.HistoryRetrieval, StringComparer.Ordinal);
            if (activity is null) activities.Remove(operation);
            else activities[operation] = activity;
            slot.State = slot.State with { HistoryRetrieval = activities };
            // Published without Recompute because no indicator reads HistoryRetrieval.
            Publish(slot.State);
        }
    }

    /// <summary>
    /// Returns an array copy taken under the lock, sorted by display symbol. Callers can enumerate
    /// it freely while updates continue.
    /// </summary>
    public IReadOnlyList<InstrumentRuntimeState> Snapshot()
    {
        lock (_stateGate)
        {
            return _slots.Values.Select(slot => slot.State).OrderBy(state => state.Instrument.DisplaySymbol)
                .ToArray();
        }
    }

    /// <summary>
    /// Exposes the anchor backfill queue owned by the relative strength coordinator, so one outside
    /// worker can drain both queues.
    /// </summary>
    public Base100AnchorBackfillQueue Base100AnchorBackfillQueue => _relativeStrength.AnchorBackfillQueue;
    public DailyBarBackfillQueue DailyBarBackfillQueue => _dailyBarBackfillQueue;

    /// <summary>
    /// Every enumeration reads from the one shared channel reader. If several consumers enumerate
    /// at once, each state goes to only one of them.
    /// </summary>
    public IAsyncEnumerable<InstrumentRuntimeState> ReadUpdatesAsync(CancellationToken cancellationToken = default) =>
        _updates.Reader.ReadAllAsync(cancellationToken);

    public InstrumentRuntimeState? GetState(string instrumentKey)
    {
        lock (_stateGate)
        {
            return _slots.TryGetValue(instrumentKey, out var slot) ? slot.State : null;
        }
    }

    public IReadOnlyList<BenchmarkRelation> GetBenchmarks()
    {
        lock (_stateGate) return _benchmarks.Values.ToArray();
    }

    /// <summary>
    /// Replaces every relation at once. Relations with a blank source key are skipped. When two
    /// sources normalize to the same key, the later one wins. All instruments are then fully
    /// recomputed because any of them may have gained or lost a benchmark.
    /// </summary>
    public void SetBenchmarks(IEnumerable<BenchmarkRelation> relations)
    {
        lock (_stateGate)
        {
            _benchmarks.Clear();
            foreach (var relation in relations.Where(relation => !string.IsNullOrWhiteSpace(relation.SourceInstrumentKey)))
                _benchmarks[relation.SourceInstrumentKey.Trim().ToUpperInvariant()] = relation;
            _relativeStrength.SetBenchmarks(_benchmarks.Values);
            // Snapshot takes the same lock again, which is allowed here because the lock is
            // re-entrant. Iterating its array copy avoids changing _slots while enumerating it.
            foreach (var state in Snapshot())
                Publish(Recompute(state.Instrument.StableKey));
        }
    }

    /// <summary>
    /// enforcePrestreamLimit is false where the call is no new subscription (a refreshed contract
    /// keeps its flag); this runtime sets no limit on instruments before their stream, so the flag
    /// changes nothing here.
    /// </summary>
    public void EnsureInstrument(ResolvedInstrument instrument, QuotePreferences preferences, bool subscribed,
        bool isSystemInstrument = false, bool enforcePrestreamLimit = true)
    {
        // The instrument is registered with the relative strength coordinator on every call,
        // before the slot is created or refreshed.
        lock (_stateGate)
        {
            var key = instrument.StableKey;
            _relativeStrength.EnsureInstrument(instrument);
            // A new slot is created when none exists or when ConId, currency, security type or
            // expiry changed. Replacing the slot discards the old bars, tape, daily bars, pinned
            // close, extremes, revisions and trade statistics.
            if (!_slots.TryGetValue(key, out var slot) || ContractChanged(slot.State.Instrument, instrument))
            {
                // Quote is the only feed marked as required. Bars, tape and depth start as
                // optional. When not subscribed, every feed starts Inactive; otherwise every feed
                // starts Pending with an "Awaiting ... data." message.
                slot = new RuntimeSlot
                {
                    State = new InstrumentRuntimeState
                    {
                        Instrument = instrument,
                        Preferences = preferences with { InstrumentKey = key },
                        IsSubscribed = subscribed,
                        LastUpdatedUtc = _clock.GetUtcNow(),
                        ObservedDailyDates = new HashSet<DateOnly>(),
                        IsSystemInstrument = isSystemInstrument,
                        QuoteStatus = CreateInitialFeedStatus(isOptional: false, subscribed, "Quote"),
                        BarsStatus = CreateInitialFeedStatus(isOptional: true, subscribed, "Bars"),
                        TapeStatus = CreateInitialFeedStatus(isOptional: true, subscribed, "Tape"),
                        DepthStatus = CreateInitialFeedStatus(isOptional: true, subscribed, "Depth")
                    }
                };
                _slots[key] = slot;
            }
            else
            {
                // A refresh of the same contract keeps the accumulated data. IsSubscribed and
                // IsSystemInstrument are combined with OR, so a refresh can set them but never
                // clear them. Clearing is done by MarkUnsubscribed and SetInstrumentRole.
                slot.State = slot.State with
                {
                    Instrument = instrument,
                    Preferences = preferences with { InstrumentKey = key },
                    IsSubscribed = subscribed || slot.State.IsSubscribed,
                    IsSystemInstrument = isSystemInstrument || slot.State.IsSystemInstrument
                };
            }

            // After the instrument's own recompute, its dependents are recomputed in case this
            // instrument is someone's benchmark.
            Publish(Recompute(key));
            PublishBenchmarkDependents(key);
        }
    }

    /// <summary>
    /// These four fields form the contract identity used to decide whether a slot must be rebuilt.
    /// Other fields, such as the display symbol, can change without losing state.
    /// </summary>
    private static bool ContractChanged(ResolvedInstrument previous, ResolvedInstrument current) =>
        previous.ConId != current.ConId ||
        previous.Currency != current.Currency ||
        previous.SecurityType != current.SecurityType ||
        previous.LastTradeDateOrContractMonth != current.LastTradeDateOrContractMonth;

    /// <summary>
    /// Quote always returns to Pending. Each optional feed is set to Unsupported, Inactive or
    /// Pending by ResolveRequestedOptionalFeedStatus. The last broker message and error code are
    /// cleared so earlier errors do not remain on a fresh request.
    /// </summary>
    public void MarkSubscriptionRequested(string instrumentKey,
        IReadOnlyCollection<BrokerFeedKind>? disabledOptionalFeeds = null,
        IReadOnlyCollection<BrokerFeedKind>? brokerCapabilityDisabledOptionalFeeds = null)
    {
        lock (_stateGate)
        {
            if (!_slots.TryGetValue(instrumentKey, out var slot)) return;
            // A null list is treated as empty, so every optional feed not named in the other list
            // becomes Pending.
            disabledOptionalFeeds ??= [];
            brokerCapabilityDisabledOptionalFeeds ??= [];
            slot.State = slot.State with
            {
                IsSubscribed = true,
                IsStale = false,
                QuoteStatus = CreatePendingFeedStatus(slot.State.QuoteStatus, "Quote"),
                BarsStatus = ResolveRequestedOptionalFeedStatus(
                    slot.State.BarsStatus,
                    "Bars",
                    BrokerFeedKind.Bars,
                    disabledOptionalFeeds,
                    brokerCapabilityDisabledOptionalFeeds),
                TapeStatus = ResolveRequestedOptionalFeedStatus(
                    slot.State.TapeStatus,
                    "Tape",
                    BrokerFeedKind.Tape,
                    disabledOptionalFeeds,
                    brokerCapabilityDisabledOptionalFeeds),
                DepthStatus = ResolveRequestedOptionalFeedStatus(
                    slot.State.DepthStatus,
                    "Depth",
                    BrokerFeedKind.Depth,
                    disabledOptionalFeeds,
                    brokerCapabilityDisabledOptionalFeeds),
                LastBrokerMessage = string.Empty,
                LastBrokerErrorCode = null,
                LastUpdatedUtc = _clock.GetUtcNow()
            };
            Publish(Recompute(instrumentKey));
        }
    }

    /// <summary>
    /// Turns only the bars feed on or off, for example while a session warm-up is still pending.
    /// The other feeds are left untouched.
    /// </summary>
    public void SetAcquisitionBarFeedsRequested(string key, bool enabled)
    {
        lock (_stateGate)
        {
            if (!_slots.TryGetValue(key, out var slot)) return;
            slot.State = slot.State with
            {
                BarsStatus = enabled
                    ? CreatePendingFeedStatus(slot.State.BarsStatus, "Bars")
                    : CreateInactiveFeedStatus(
                        slot.State.BarsStatus, "Bars", "waiting for selected session warm-up")
            };
            Publish(Recompute(key));
        }
    }

    /// <summary>
    /// A broker capability block takes precedence over a preference. For example, if Depth appears
    /// in both lists, the result is Unsupported with the "skipped" message, not Inactive.
    /// </summary>
    private InstrumentFeedStatus ResolveRequestedOptionalFeedStatus(
        InstrumentFeedStatus current,
        string label,
        BrokerFeedKind feed,
        IReadOnlyCollection<BrokerFeedKind> disabledOptionalFeeds,
        IReadOnlyCollection<BrokerFeedKind> brokerCapabilityDisabledOptionalFeeds)
    {
        if (brokerCapabilityDisabledOptionalFeeds.Contains(feed))
            return CreateSkippedFeedStatus(current, label);

        return disabledOptionalFeeds.Contains(feed)
            ? CreateInactiveFeedStatus(current, label, "disabled by preference")
            : CreatePendingFeedStatus(current, label);
    }

    /// <summary>
    /// Events with a blank key or an unknown instrument are ignored.
    /// </summary>
    public void ApplyBrokerCapability(BrokerFeedCapability capability)
    {
        lock (_stateGate)
        {
            if (string.IsNullOrWhiteSpace(capability.InstrumentKey) ||
                !_slots.TryGetValue(capability.InstrumentKey, out var slot))
                return;
            // Capabilities carrying error code 2152 are ignored and leave every feed status as it
            // was.
            if (capability.ErrorCode == 2152) return;
            // The feed status is rebuilt entirely from the capability, not merged with the
            // previous one. Only the Quote feed is marked non-optional. A blank message falls back
            // to text naming the feed and its state.
            var status = new InstrumentFeedStatus
            {
                IsOptional = capability.Feed != BrokerFeedKind.Quote,
                State = capability.State,
                Message = string.IsNullOrWhiteSpace(capability.Message)
                    ? $"{capability.Feed} capability: {capability.State}."
                    : capability.Message,
                ErrorCode = capability.ErrorCode,
                LastChangedUtc = capability.LastObservedUtc,
                LastDataUtc = capability.LastDataUtc
            };
            // Feed kinds outside the four listed leave the state unchanged, but the method still
            // recomputes and publishes.
            slot.State = capability.Feed switch
            {
                BrokerFeedKind.Quote => slot.State with { QuoteStatus = status },
                BrokerFeedKind.Bars => slot.State with { BarsStatus = status },
                BrokerFeedKind.Tape => slot.State with { TapeStatus = status },
                BrokerFeedKind.Depth => slot.State with { DepthStatus = status },
                _ => slot.State
            };
            Publish(Recompute(capability.InstrumentKey));
        }
    }

    /// <summary>
    /// Clears the held depth book and its LastDataUtc, so the depth feed waits for fresh levels.
    /// </summary>
    public void ResetDepthForRetry(string key)
    {
        lock (_stateGate)
        {
            if (!_slots.TryGetValue(key, out var slot)) return;
            // The instrument-wide broker error is cleared only when it has the same code as the
            // depth feed's own error. An error recorded by another feed stays visible.
            var clearDepthError = slot.State.DepthStatus.ErrorCode is { } depthErrorCode &&
                                  slot.State.LastBrokerErrorCode == depthErrorCode;
            slot.State = slot.State with
            {
                MarketDepth = null,
                DepthStatus = CreatePendingFeedStatus(slot.State.DepthStatus, "Depth") with { LastDataUtc = null },
                LastBrokerErrorCode = clearDepthError ? null : slot.State.LastBrokerErrorCode,
                LastBrokerMessage = clearDepthError ? "Depth retry requested." : slot.State.LastBrokerMessage
            };
            Publish(Recompute(key));
        }
    }

    /// <summary>
    /// Depth is requested temporarily, for example while a trade window is shown. When the request
    /// ends, the book is discarded. Only a Quote recompute runs, because depth affects no bar,
    /// trend or volume indicator.
    /// </summary>
    public void SetTemporaryDepthRequested(string instrumentKey, bool requested)
    {
        lock (_stateGate)
        {
            if (!_slots.TryGetValue(instrumentKey, out var slot)) return;
            slot.State = slot.State with
            {
                DepthStatus = requested
                    ? CreatePendingFeedStatus(slot.State.DepthStatus, "Depth")
                    : CreateInactiveFeedStatus(slot.State.DepthStatus, "Depth", "Trade window hidden"),
                MarketDepth = requested ? slot.State.MarketDepth : null
            };
            Publish(Recompute(instrumentKey, RuntimeRecomputeKind.Quote));
        }
    }

    /// <summary>
    /// Every feed becomes Inactive with the given reason, but bars, tape and quotes are kept.
    /// IsStale is cleared, and MarkStale and MarkSubscribedStale skip unsubscribed instruments, so
    /// the instrument stays non-stale until it is subscribed again.
    /// </summary>
    public void MarkUnsubscribed(string instrumentKey, string reason)
    {
        lock (_stateGate)
        {
            if (!_slots.TryGetValue(instrumentKey, out var slot)) return;
            slot.State = slot.State with
            {
                IsSubscribed = false,
                IsStale = false,
                QuoteStatus = CreateInactiveFeedStatus(slot.State.QuoteStatus, "Quote", reason),
                BarsStatus = CreateInactiveFeedStatus(slot.State.BarsStatus, "Bars", reason),
                TapeStatus = CreateInactiveFeedStatus(slot.State.TapeStatus, "Tape", reason),
                DepthStatus = CreateInactiveFeedStatus(slot.State.DepthStatus, "Depth", reason)
            };
            Publish(Recompute(instrumentKey));
        }
    }

    /// <summary>
    /// Iterates over a copy of the keys and calls MarkUnsubscribed, which takes the same lock
    /// again. Each instrument is recomputed and published separately.
    /// </summary>
    public void MarkAllUnsubscribed(string reason)
    {
        lock (_stateGate)
        {
            foreach (var key in _slots.Keys.ToArray())
                MarkUnsubscribed(key, reason);
        }
    }

    /// <summary>
    /// Unlike EnsureInstrument, this can clear the system flag. It publishes without recompute
    /// because no indicator reads the role.
    /// </summary>
    public void SetInstrumentRole(string instrumentKey, bool isSystemInstrument)
    {
        lock (_stateGate)
        {
            if (!_slots.TryGetValue(instrumentKey, out var slot)) return;
            slot.State = slot.State with { IsSystemInstrument = isSystemInstrument };
            Publish(slot.State);
        }
    }

    /// <summary>
    /// Copies a replayed feed status into the slot. The quote's FeedState is updated to match the
    /// replayed quote status, so the two agree.
    /// </summary>
    public void ApplyReplayStatus(string instrumentKey, ReplayRuntimeStatus status)
    {
        lock (_stateGate)
        {
            // When the status says the instrument is absent, the desired set passed to
            // RemoveMissing is every current key except this one. Only this instrument's slot is
            // removed, and it is also removed from relative strength tracking. No update is
            // published for the removal.
            if (!status.IsPresent)
            {
                RemoveMissing(_slots.Keys.Where(key => !key.Equals(instrumentKey, StringComparison.OrdinalIgnoreCase)).ToArray());
                return;
            }

            if (!_slots.TryGetValue(instrumentKey, out var slot)) return;
            slot.State = slot.State with
            {
                IsSubscribed = status.IsSubscribed,
                IsStale = status.IsStale,
                QuoteStatus = status.QuoteStatus,
                BarsStatus = status.BarsStatus,
                TapeStatus = status.TapeStatus,
                DepthStatus = status.DepthStatus,
                LastBrokerMessage = status.LastBrokerMessage,
                LastBrokerErrorCode = status.LastBrokerErrorCode,
                LastUpdatedUtc = status.LastUpdatedUtc,
                Quote = slot.State.Quote is null
                    ? null
                    : slot.State.Quote with { FeedState = status.QuoteStatus.State }
            };
            Publish(Recompute(instrumentKey));
        }
    }

    /// <summary>
    /// Removes every slot whose key is not in the given set. Keys are trimmed and upper-cased, and
    /// matching ignores case. Deferred entries for removed keys may remain, but RecomputeDeferred
    /// skips keys with no slot.
    /// </summary>
    public void RemoveMissing(IEnumerable<string> keys)
    {
        lock (_stateGate)
        {
            HashSet<string> desired = new(keys.Select(key => key.Trim().ToUpperInvariant()), StringComparer.OrdinalIgnoreCase);
            foreach (var key in _slots.Keys.Where(key => !desired.Contains(key)).ToArray())
                _slots.Remove(key);
            _relativeStrength.RemoveMissing(desired);
        }
    }

    /// <summary>
    /// The slot is found by preferences.InstrumentKey, and the preferences are stored as given. A
    /// full recompute follows because triggers and feed settings feed many indicators.
    /// </summary>
    public void ApplyPreferences(QuotePreferences preferences)
    {
        lock (_stateGate)
        {
            if (!_slots.TryGetValue(preferences.InstrumentKey, out var slot)) return;
            slot.State = slot.State with { Preferences = preferences };
            Publish(Recompute(preferences.InstrumentKey));
        }
    }

    /// <summary>
    /// Quotes time-stamped later than the clock, or for unknown instruments, are dropped. The
    /// method then chooses which previous close to attach to the stored quote, tracks session
    /// extremes, marks the quote feed live and may queue a daily-bar backfill.
    /// </summary>
    public void ApplyQuote(QuoteTick quote)
    {
        lock (_stateGate)
        {
            if (quote.TimestampUtc > _clock.GetUtcNow() ||
                !_slots.TryGetValue(quote.InstrumentKey, out var slot)) return;
            // Market date is the instrument's trading date for the given time. sameQuoteMarket is
            // true when the last held quote falls on the same trading date as this one.
            var quoteDate = MarketAnalysisService.MarketDate(slot.State.Instrument, quote.TimestampUtc);
            var sameQuoteMarket = slot.State.Quote is { } previousQuote
                && MarketAnalysisService.MarketDate(slot.State.Instrument, previousQuote.TimestampUtc) ==
                    quoteDate;
            // A close is pinned at most once per market date. The latest daily bar that is
            // verified and is the previous session for quoteDate is pinned. If none is found, the
            // search is repeated on later quotes for the same date.
            if (slot.PinnedCloseMarketDate != quoteDate)
            {
                var pinned = slot.State.DailyBars.LastOrDefault(bar =>
                    PrimarySessionCloseResolver.IsVerified(
                        bar, slot.State.Instrument, _clock.GetUtcNow()) &&
                    PreviousSessionCloseResolver.IsPreviousSession(
                        slot.State.Instrument, bar.Date, quoteDate));
                if (pinned != null)
                {
                    slot.PinnedCloseMarketDate = quoteDate;
                    slot.PinnedClose = pinned.Close;
                }
            }
            // A pin made for another market date is not used. For example, a close pinned for
            // Monday does not apply to a Tuesday quote.
            var pinnedClose = slot.PinnedCloseMarketDate == quoteDate
                ? slot.PinnedClose
                : null;
            // The observed daily-bar fallback is only searched when the quote has no positive
            // PreviousClose, nothing is pinned, and the held quote is from another market date. It
            // only considers dates in ObservedDailyDates, meaning bars seen live or verified.
            var observedClose = quote.PreviousClose > 0 || pinnedClose.HasValue
                    || sameQuoteMarket
                ? null
                : slot.State.DailyBars.LastOrDefault(bar =>
                    bar.Date < quoteDate && slot.ObservedDailyDates.Contains(bar.Date));
            var observedPreviousClose = observedClose is { Close: > 0 } &&
                PreviousSessionCloseResolver.IsPreviousSession(
                    slot.State.Instrument, observedClose.Date, quoteDate)
                    ? (decimal?)observedClose.Close
                    : null;
            // Priority order: pinned close, then the quote's own positive PreviousClose, then the
            // held quote's PreviousClose when on the same market date, then the observed
            // previous-session bar. For example, with a pinned 101.50 and an incoming
            // PreviousClose of 100, the stored quote carries 101.50.
            var authoritativePreviousClose = pinnedClose
                ?? (quote.PreviousClose is > 0
                    ? quote.PreviousClose
                    : sameQuoteMarket && slot.State.Quote?.PreviousClose is > 0
                        ? slot.State.Quote.PreviousClose
                        : observedPreviousClose);
            // The quote is copied only when the chosen close differs. When nothing is found, the
            // incoming PreviousClose, possibly 0, is kept.
            var observedQuote = authoritativePreviousClose is { } anchoredPrevious &&
                quote.PreviousClose != anchoredPrevious
                ? quote with { PreviousClose = anchoredPrevious }
                : quote;
            // AdvanceExtremeMarketDate returns false for a quote from an earlier market date than
            // the tracked one, and such quotes do not count toward session extremes. The adjusted
            // quote is used, but extremes depend only on its session high and low.
            if (AdvanceExtremeMarketDate(slot, quote.TimestampUtc)) ObserveQuoteExtremes(slot, observedQuote);
            // LastUpdatedUtc takes the quote timestamp directly rather than the maximum of old and
            // new, which the bar methods use.
            slot.State = slot.State with
            {
                Quote = observedQuote,
                IsStale = false,
                IsSubscribed = true,
                QuoteStatus = MarkFeedActive(slot.State.QuoteStatus, "Quote live.", "Quote delayed.", quote.TimestampUtc),
                LastUpdatedUtc = quote.TimestampUtc
            };
            // The backfill check must see the quote just stored, because it reads PreviousClose
            // and Last from the state.
            QueueDailyBarBackfillIfNeeded(slot.State);
            // A Quote recompute reuses volume and bar-based flags and recomputes trend. Dependents
            // are recomputed with the same kind, since a benchmark's quote moves their relative
            // strength.
            Publish(Recompute(quote.InstrumentKey, RuntimeRecomputeKind.Quote));
            PublishBenchmarkDependents(quote.InstrumentKey, RuntimeRecomputeKind.Quote);
        }
    }

    /// <summary>
    /// Bars with a non-positive close, or for unknown instruments, are ignored. fromCache marks
    /// bars loaded from storage. preserveObservedPreviousClose stops an unverified bar from pinning
    /// the previous close.
    /// </summary>
    public void ApplyDailyBar(DailyBarSnapshot bar, bool fromCache = false,
        bool preserveObservedPreviousClose = false)
    {
        lock (_stateGate)
        {
            if (!_slots.TryGetValue(bar.InstrumentKey, out var slot) || bar.Close <= 0) return;
            // A cached bar does not overwrite a date already observed unless the cached bar itself
            // is verified.
            if (fromCache && slot.ObservedDailyDates.Contains(bar.Date) &&
                !PrimarySessionCloseResolver.IsVerified(
                    bar, slot.State.Instrument, _clock.GetUtcNow())) return;
            var existing = slot.State.DailyBars.FirstOrDefault(item => item.Date == bar.Date);
            // A verified close already held is kept when the incoming bar for the same date is
            // unverified. The other fields of the incoming bar, such as high and low, are still
            // taken.
            if (PrimarySessionCloseResolver.IsVerified(
                    existing, slot.State.Instrument, _clock.GetUtcNow()) &&
                !PrimarySessionCloseResolver.IsVerified(
                    bar, slot.State.Instrument, _clock.GetUtcNow()))
                bar = bar with { Close = existing!.Close, CloseEvidence = existing.CloseEvidence };
            // One bar per date, sorted oldest first, limited to the newest 260 dates.
            DailyBarSnapshot[] bars = [.. slot.State.DailyBars.Where(item => item.Date != bar.Date).Append(bar).OrderBy(item => item.Date).TakeLast(260)];
            var quote = slot.State.Quote;
            // asOf is today's market date, so previous is the latest retained bar dated before
            // today.
            var asOf = MarketAnalysisService.MarketDate(slot.State.Instrument, _clock.GetUtcNow());
            var previous = bars.LastOrDefault(item => item.Date < asOf);
            var verifiedObservation = PrimarySessionCloseResolver.IsVerified(
                bar, slot.State.Instrument, _clock.GetUtcNow());
            // The close is pinned only when the bar just applied is that previous bar and is the
            // previous session for today. A cached or preserve-flagged bar must also be verified.
            var observedPrevious = (verifiedObservation || (!fromCache && !preserveObservedPreviousClose)) && previous is { Close: > 0 } &&
                previous.Date == bar.Date &&
                PreviousSessionCloseResolver.IsPreviousSession(
                    slot.State.Instrument, previous.Date, asOf);
            // Dates count as observed when the bar arrived live, or when it came from cache and is
            // verified.
            if (!fromCache || verifiedObservation) slot.ObservedDailyDates.Add(bar.Date);
            // Observed dates are limited to the 260 retained dates, so the set cannot grow beyond
            // the bar list.
            slot.ObservedDailyDates.IntersectWith(bars.Select(item => item.Date));
            if (observedPrevious)
            {
                // The pin is keyed to today's market date. ApplyQuote then uses it for every quote
                // on that date, ahead of the quote's own PreviousClose.
                slot.PinnedCloseMarketDate = asOf;
                slot.PinnedClose = previous!.Close;
            }
            // With no quote held yet, a quote is created that carries only the key, the current
            // time and the pinned close. Otherwise only PreviousClose is replaced on the held
            // quote.
            var observedQuote = observedPrevious
                ? quote is null
                    ? new QuoteTick
                    {
                        InstrumentKey = bar.InstrumentKey,
                        TimestampUtc = _clock.GetUtcNow(),
                        PreviousClose = previous!.Close
                    }
                    : quote with { PreviousClose = previous!.Close }
                : quote;
            slot.State = slot.State with
            {
                Quote = observedQuote,
                DailyBars = bars,
                ObservedDailyDates = slot.ObservedDailyDates.ToHashSet()
            };
            Publish(Recompute(bar.InstrumentKey));
            PublishBenchmarkDependents(bar.InstrumentKey);
        }
    }

    /// <summary>
    /// Stores a backfilled realtime bar without marking the bars feed live and without raising
    /// new-high or tape revisions.
    /// </summary>
    public void ApplyHistoricalRealtimeBar(RealtimeBarSnapshot bar)
    {
        if (!TradePricePolicy.IsEligible(bar)) return;

        lock (_stateGate)
        {
            if (bar.TimestampUtc > _clock.GetUtcNow() ||
                !_slots.TryGetValue(bar.InstrumentKey, out var slot)) return;

            // The bar is ignored when a bar with the same timestamp is held and
            // MarketBarQuality.ShouldReplace rejects the new one, so relative strength and
            // extremes do not see it either.
            if (slot.State.Bars.Any(b => b.TimestampUtc == bar.TimestampUtc &&
                                         !MarketBarQuality.ShouldReplace(b, bar))) return;
            _relativeStrength.ApplyRealtimeBar(bar);
            // Seeds the day's bar high and low from history without raising revisions, so later
            // live bars only count as new extremes when they exceed it.
            BaselineBarExtremes(slot, [bar]);
            slot.State = slot.State with
            {
                Bars = MergeBar(slot.State.Bars, bar),
                LastUpdatedUtc = slot.State.LastUpdatedUtc > bar.TimestampUtc
                    ? slot.State.LastUpdatedUtc
                    : bar.TimestampUtc
            };
            var recomputeKind = RuntimeRecomputeKind.Bars | RuntimeRecomputeKind.Trend;
            // While deferral is on, the bar is stored but nothing is recomputed or published. The
            // instrument and each existing dependent are recorded, and they are later recomputed
            // with Bars and Trend by RecomputeDeferred.
            if (_deferHistoricalRecompute)
            {
                DeferRecompute(bar.InstrumentKey);
                foreach (var key in GetBenchmarkDependentKeys(bar.InstrumentKey))
                    if (_slots.ContainsKey(key)) DeferRecompute(key);
                return;
            }
            Publish(Recompute(bar.InstrumentKey, recomputeKind));
            PublishBenchmarkDependents(bar.InstrumentKey, recomputeKind);
        }
    }

    /// <summary>
    /// Live form of ApplyHistoricalRealtimeBar: the bar also marks the bars feed active and may
    /// count a new session high or low. A bar from an older market date than the tracked one is
    /// merged without counting extremes.
    /// </summary>
    public void ApplyRealtimeBar(RealtimeBarSnapshot bar)
    {
        // Ineligible bars are dropped before the lock is taken.
        if (!TradePricePolicy.IsEligible(bar)) return;

        lock (_stateGate)
        {
            if (bar.TimestampUtc > _clock.GetUtcNow() ||
                !_slots.TryGetValue(bar.InstrumentKey, out var slot)) return;
            // No same-timestamp check is made here. MergeBar alone decides whether an existing bar
            // at that time is replaced.
            _relativeStrength.ApplyRealtimeBar(bar);
            // Extremes must advance the market date first. ObserveLiveBarExtremes reads
            // ExtremeMarketDate, which AdvanceExtremeMarketDate guarantees is set whenever it
            // returns true.
            if (AdvanceExtremeMarketDate(slot, bar.TimestampUtc)) ObserveLiveBarExtremes(slot, bar);
            // Must run before the bar is merged, because it compares the incoming volume with the
            // volume already stored for the same timestamp.
            ObserveTapeTransaction(slot, bar);
            slot.State = slot.State with
            {
                Bars = MergeBar(slot.State.Bars, bar),
                IsStale = false,
                BarsStatus = MarkFeedActive(slot.State.BarsStatus, "Bars live.", "Bars delayed.", bar.TimestampUtc),
                LastUpdatedUtc = slot.State.LastUpdatedUtc > bar.TimestampUtc
                    ? slot.State.LastUpdatedUtc
                    : bar.TimestampUtc
            };
            var recomputeKind = RuntimeRecomputeKind.Bars | RuntimeRecomputeKind.Trend;
            Publish(Recompute(bar.InstrumentKey, recomputeKind));
            PublishBenchmarkDependents(bar.InstrumentKey, recomputeKind);
        }
    }

    /// <summary>
    /// Retained history of one instrument; every bar is filed under that instrument's key.
    /// </summary>
    public void AppendHistoricalBars(string instrumentKey, IReadOnlyList<HistoricalBarSnapshot> bars) =>
        ApplyHistoricalBars([.. bars.Select(bar => bar.InstrumentKey == instrumentKey ? bar : bar with { InstrumentKey = instrumentKey })]);

    /// <summary>
    /// A status passed with the flag is stored with it, so a finished load is never shown without
    /// its outcome.
    /// </summary>
    public void SetHistoricalBarLoadInProgress(string instrumentKey, bool inProgress,
        HistoricalDataRequestStatus? status = null)
    {
        // A null status keeps the previous load state, so toggling the flag alone never erases the
        // outcome of an earlier load.
        lock (_stateGate)
        {
            if (!_slots.TryGetValue(instrumentKey, out var slot)) return;
            slot.State = slot.State with
            {
                HistoricalBarLoadInProgress = inProgress,
                HistoricalBarLoadState = status ?? slot.State.HistoricalBarLoadState
            };
            Publish(slot.State);
        }
    }

    /// <summary>
    /// Published without Recompute, since load state does not affect any indicator.
    /// </summary>
    public void SetHistoricalBarLoadState(string instrumentKey, HistoricalDataRequestStatus status)
    {
        lock (_stateGate)
        {
            if (!_slots.TryGetValue(instrumentKey, out var slot)) return;
            slot.State = slot.State with { HistoricalBarLoadState = status };
            Publish(slot.State);
        }
    }

    /// <summary>
    /// The getter reads the field without the lock, while the setter writes it under the lock.
    /// </summary>
    internal bool DeferHistoricalRecompute
    {
        get { return _deferHistoricalRecompute; }
        set { lock (_stateGate) _deferHistoricalRecompute = value; }
    }

    /// <summary>
    /// True while deferred keys wait to be taken.
    /// </summary>
    internal bool HasDeferredRecomputes
    {
        get { lock (_stateGate) return _deferredRecomputes.Count > 0; }
    }

    /// <summary>
    /// Callers already hold _stateGate. The sequence is increased before being stored, so the first
    /// deferral gets 1.
    /// </summary>
    private void DeferRecompute(string instrumentKey) =>
        _deferredRecomputes[instrumentKey] = (++_deferredSequence, _clock.GetUtcNow());

    /// <summary>
    /// Drains the deferred map, ordered by last deferral, and clears it in the same locked step, so
    /// a key deferred afterwards appears in the next call.
    /// </summary>
    internal IReadOnlyList<(string Key, DateTimeOffset ReceivedAt)> TakeDeferredRecomputes()
    {
        lock (_stateGate)
        {
            var deferred = _deferredRecomputes.OrderBy(entry => entry.Value.Sequence)
                .Select(entry => (entry.Key, entry.Value.ReceivedAt)).ToArray();
            _deferredRecomputes.Clear();
            return deferred;
        }
    }

    /// <summary>
    /// Keys removed since they were deferred are skipped.
    /// </summary>
    internal void RecomputeDeferred(string instrumentKey)
    {
        lock (_stateGate)
        {
            if (!_slots.ContainsKey(instrumentKey)) return;
            Publish(Recompute(instrumentKey, RuntimeRecomputeKind.Bars | RuntimeRecomputeKind.Trend));
        }
    }

    /// <summary>
    /// Batch form of ApplyHistoricalRealtimeBar. It recomputes and publishes whatever the deferral
    /// flag is. The arrival time taken once here is the cutoff for future-dated bars.
    /// </summary>
    public void ApplyHistoricalRealtimeBars(IReadOnlyList<RealtimeBarSnapshot> bars)
    {
        lock (_stateGate)
        {
            if (bars.Count == 0) return;
            var receivedAt = _clock.GetUtcNow();

            // Bars are kept only when eligible, keyed to a known instrument and not later than the
            // arrival time. For each instrument, a bar is kept when its timestamp is new, or when
            // it differs from the held bar and ShouldReplace accepts it. Bars are sorted oldest
            // first.
            var groups = bars.Where(TradePricePolicy.IsEligible)
                .Where(bar => !string.IsNullOrWhiteSpace(bar.InstrumentKey) &&
                    bar.TimestampUtc <= receivedAt)
                .GroupBy(bar => bar.InstrumentKey, StringComparer.OrdinalIgnoreCase)
                .Where(group => _slots.ContainsKey(group.Key))
                .Select(group =>
                {
                    // Held bars are indexed by timestamp for the comparison. Grouping and key
                    // matching ignore case, so this relies on _slots lookups ignoring case too.
                    var existing = _slots[group.Key].State.Bars
                        .ToDictionary(bar => bar.TimestampUtc);
                    return new
                    {
                        group.Key,
                        Bars = group.Where(bar =>
                                !existing.TryGetValue(bar.TimestampUtc, out var current) ||
                                current != bar && MarketBarQuality.ShouldReplace(current, bar))
                            .OrderBy(bar => bar.TimestampUtc).ToArray()
                    };
                })
                .Where(group => group.Bars.Length > 0)
                .ToArray();
            if (groups.Length == 0) return;

            // Relative strength receives all surviving bars across instruments in one call.
            _relativeStrength.ApplyRealtimeBars(groups.SelectMany(group => group.Bars));
            var changedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var group in groups)
            {
                var slot = _slots[group.Key];
                BaselineBarExtremes(slot, group.Bars);
                // Bars are sorted oldest first, so the last one carries the latest timestamp.
                var latest = group.Bars[^1].TimestampUtc;
                slot.State = slot.State with
                {
                    Bars = MergeBars(slot.State.Bars, group.Bars),
                    LastUpdatedUtc = slot.State.LastUpdatedUtc > latest
                        ? slot.State.LastUpdatedUtc
                        : latest
                };
                changedKeys.Add(group.Key);
            }
            if (changedKeys.Count == 0) return;

            // Each changed instrument and each instrument benchmarked against it is recomputed
            // exactly once, even when it appears in both sets.
            foreach (var key in changedKeys.Concat(changedKeys
                         .SelectMany(GetBenchmarkDependentKeys))
                         .Distinct(StringComparer.OrdinalIgnoreCase).ToArray())
            {
                if (_slots.ContainsKey(key))
                    Publish(Recompute(key, RuntimeRecomputeKind.Bars | RuntimeRecomputeKind.Trend));
            }
        }
    }

    /// <summary>
    /// Groups the bars by instrument and merges them into HistoricalBars. Bars for unknown
    /// instruments are skipped. Each instrument gets a HistoricalBars recompute, which rebuilds
    /// extremes, volume rate and the volume evaluation. Benchmark dependents are not recomputed.
    /// </summary>
    public void ApplyHistoricalBars(IReadOnlyList<HistoricalBarSnapshot> bars)
    {
        lock (_stateGate)
        {
            if (bars.Count == 0) return;
            var groups = bars.Where(bar => !string.IsNullOrWhiteSpace(bar.InstrumentKey))
                .GroupBy(bar => bar.InstrumentKey, StringComparer.OrdinalIgnoreCase)
                .Select(group => new
                {
                    group.Key,
                    Bars = group.OrderBy(bar => bar.TimestampUtc).ToArray()
                })
                .Where(group => _slots.ContainsKey(group.Key))
                .ToArray();
            if (groups.Length == 0) return;

            foreach (var group in groups)
            {
                var slot = _slots[group.Key];
                slot.State = slot.State with
                {
                    HistoricalBars = MergeHistoricalBars(slot.State.HistoricalBars, group.Bars)
                };
                Publish(Recompute(group.Key, RuntimeRecomputeKind.HistoricalBars));
            }
        }
    }

    /// <summary>
    /// Session statistics count every print, including supplemental and ineligible ones, before
    /// routing. RouteOtherOperation returns true for prints that must not enter the tape.
    /// Ineligible prints are published there as other operations, and supplemental prints are
    /// dropped.
    /// </summary>
    public void ApplyTradePrint(TradePrint trade)
    {
        lock (_stateGate)
        {
            if (!_slots.TryGetValue(trade.InstrumentKey, out var slot)) return;
            // ObserveSessionTrade runs before routing so that the statistics include prints the
            // tape never shows.
            ObserveSessionTrade(slot, trade);
            if (RouteOtherOperation(trade)) return;
            slot.State = slot.State with
            {
                Tape = MergeTape(slot.State.Tape, trade),
                IsStale = false,
                TapeStatus = MarkFeedActive(slot.State.TapeStatus, "Tape live.", "Tape live.", trade.TimestampUtc),
                LastUpdatedUtc = trade.TimestampUtc
            };
            Publish(Recompute(trade.InstrumentKey, RuntimeRecomputeKind.Tape));
        }
    }

    /// <summary>
    /// Backfilled form of ApplyTradePrint. It leaves the tape feed status and IsStale alone, and
    /// LastUpdatedUtc only moves forward.
    /// </summary>
    public void ApplyHistoricalTradePrint(TradePrint trade)
    {
        lock (_stateGate)
        {
            if (!_slots.TryGetValue(trade.InstrumentKey, out var slot)) return;
            ObserveSessionTrade(slot, trade);
            if (RouteOtherOperation(trade)) return;
            slot.State = slot.State with
            {
                Tape = MergeTape(slot.State.Tape, trade),
                LastUpdatedUtc = slot.State.LastUpdatedUtc > trade.TimestampUtc
                    ? slot.State.LastUpdatedUtc
                    : trade.TimestampUtc
            };
            Publish(Recompute(trade.InstrumentKey, RuntimeRecomputeKind.Tape));
        }
    }

    /// <summary>
    /// Each instrument group gets one publish instead of one per print. Ineligible prints are
    /// routed with publishing off, and eligible prints are merged into the tape one by one.
    /// </summary>
    public void ApplyHistoricalTradePrints(IReadOnlyList<TradePrint> trades)
    {
        lock (_stateGate)
        {
            foreach (var group in trades
                         .Where(trade => !string.IsNullOrWhiteSpace(trade.InstrumentKey))
                         .GroupBy(t => t.InstrumentKey, StringComparer.OrdinalIgnoreCase))
            {
                if (!_slots.TryGetValue(group.Key, out var slot)) continue;
                // Cached session-wide ticks belong to the whole market data session even when
                // the current filter would retain only part of that session for display.
                // Statistics may therefore count a large historical backfill without copying it into view state.
                var now = _clock.GetUtcNow();
                // The statistics session is set once with a single current time for the whole
                // group, and every print is applied with that same time.
                slot.TradeStatistics.SetSession(slot.State.Instrument,
                    slot.State.Preferences.Feeds, now);
                foreach (var trade in group) slot.TradeStatistics.Apply(trade, now);
                foreach (var trade in group.Where(t => !TradePricePolicy.IsEligible(t)))
                    RouteOtherOperation(trade, false);
                var tape = slot.State.Tape;
                var latest = slot.State.LastUpdatedUtc;
                foreach (var trade in group.Where(TradePricePolicy.IsEligible))
                {
                    tape = MergeTape(tape, trade);
                    if (trade.TimestampUtc > latest) latest = trade.TimestampUtc;
                }

                slot.State = slot.State with { Tape = tape, LastUpdatedUtc = latest };
                Publish(Recompute(group.Key, RuntimeRecomputeKind.Tape));
            }
        }
    }

    /// <summary>
    /// Loads a stored session's trades, which must all belong to the instrument of the first trade.
    /// Statistics always take every trade. warmTape also rebuilds Tape and OtherOperations. Nothing
    /// is published here; PublishArchivedSessionTrades does that.
    /// </summary>
    internal void ApplyArchivedSessionTrades(IReadOnlyList<TradePrint> trades, bool warmTape)
    {
        lock (_stateGate)
        {
            if (trades.Count == 0 || !_slots.TryGetValue(
                    trades[0].InstrumentKey, out var slot)) return;
            var now = _clock.GetUtcNow();
            slot.TradeStatistics.SetSession(slot.State.Instrument,
                slot.State.Preferences.Feeds, now);
            foreach (var trade in trades) slot.TradeStatistics.Apply(trade, now);
            if (!warmTape) return;
            var ineligible = trades
                .Where(trade => !trade.IsSupplementalObservation &&
                    !TradePricePolicy.IsEligible(trade));
            // Ineligible prints that carry qualification evidence are routed first, so their
            // identities are present in OtherOperations before the excluded set is built.
            foreach (var trade in ineligible.Where(trade => trade.QualificationEvidence is not null))
                RouteOtherOperation(trade, false);

            // The excluded set holds the original identities of every qualified other operation.
            // Prints with those identities are removed from both the tape and the unqualified
            // other operations built below.
            var excluded = slot.State.OtherOperations
                .Where(trade => trade.QualificationEvidence is not null)
                .Select(TradePricePolicy.OriginalIdentity)
                .Where(id => id.Length > 0).ToHashSet(StringComparer.Ordinal);
            // Unqualified ineligible prints, plus the held other operations, are grouped by
            // eligibility class. Each class is trimmed by RecentTradeBatch, with its own limit,
            // and the result is merged newest first.
            var other = ineligible.Where(trade =>
                    trade.QualificationEvidence is null &&
                    !excluded.Contains(TradePricePolicy.OriginalIdentity(trade)))
                .Concat(slot.State.OtherOperations)
                .GroupBy(TradePricePolicy.Eligibility)
                .SelectMany(RecentTradeBatch)
                .OrderByDescending(t => t.TimestampUtc).ToArray();

            // The tape is rebuilt from eligible archived prints plus the held tape.
            // RecentTradeBatch then sorts it newest first, removes duplicates and applies the
            // limit.
            var tape = trades.Where(TradePricePolicy.IsEligible)
                .Concat(slot.State.Tape)
                .Where(trade => !excluded.Contains(TradePricePolicy.OriginalIdentity(trade)))
                .ToArray();
            var tapeView = RecentTradeBatch(tape).ToArray();
            // tapeView is newest first, so its first print is the latest. An empty tape keeps the
            // previous time, and LastUpdatedUtc only moves forward.
            var latest = tapeView.FirstOrDefault()?.TimestampUtc ?? slot.State.LastUpdatedUtc;
            slot.State = slot.State with
            {
                Tape = tapeView,
                OtherOperations = other,
                LastUpdatedUtc = latest > slot.State.LastUpdatedUtc ? latest : slot.State.LastUpdatedUtc
            };
        }
    }

    /// <summary>
    /// Companion to ApplyArchivedSessionTrades. It publishes a Tape recompute for an instrument
    /// that is still present.
    /// </summary>
    internal void PublishArchivedSessionTrades(string key)
    {
        lock (_stateGate) if (_slots.ContainsKey(key)) Publish(Recompute(key, RuntimeRecomputeKind.Tape));
    }

    /// <summary>
    /// Builds a tape view newest first from an unordered mix of prints. Within each whole second,
    /// only RtTradeVolume prints are kept if there are any. Duplicates are then removed by
    /// ObservationId, or by timestamp, price, size and upper-cased exchange when no id is present.
    /// The result is capped at MaxRuntimeTapePrintsPerInstrument.
    /// </summary>
    private static IEnumerable<TradePrint> RecentTradeBatch(
        IEnumerable<TradePrint> trades) =>
        trades.GroupBy(t => t.TimestampUtc.ToUnixTimeSeconds()).OrderByDescending(group => group.Key)
            // Prefer IBKR's corroborated day-scoped ID over any same-timestamp exchange guess.
            .SelectMany(group => (group.Any(t => t.Source == MarketTradeSource.RtTradeVolume)
                    ? group.Where(t => t.Source == MarketTradeSource.RtTradeVolume)
                    : group).OrderByDescending(t => t.TimestampUtc))
            .DistinctBy(t => t.ObservationId is { } id ? (id, 0L, 0m, 0m, string.Empty)
                : (string.Empty, t.TimestampUtc.UtcTicks, t.Price, t.Size, t.Exchange.ToUpperInvariant()))
            .Take(MaxRuntimeTapePrintsPerInstrument);

    /// <summary>
    /// The session is set before each print, so the statistics move to a new market session before
    /// counting a print that falls in it.
    /// </summary>
    private void ObserveSessionTrade(RuntimeSlot slot, TradePrint trade)
    {
        var now = _clock.GetUtcNow();
        slot.TradeStatistics.SetSession(slot.State.Instrument,
            slot.State.Preferences.Feeds, now);
        slot.TradeStatistics.Apply(trade, now);
    }

    /// <summary>
    /// Depth updates for unknown instruments are ignored. Only a Quote recompute runs, because
    /// depth changes no bar, trend or volume indicator.
    /// </summary>
    public void ApplyMarketDepth(MarketDepthSnapshot depth)
    {
        lock (_stateGate)
        {
            if (!_slots.TryGetValue(depth.InstrumentKey, out var slot)) return;
            if (depth.IsReset)
            {
                // A reset must carry no levels. Otherwise the method throws before changing any
                // state.
                if (depth.Levels.Count != 0)
                {
                    throw new InvalidDataException(
                        "A market depth reset cannot contain book levels.");
                }

                slot.State = slot.State with
                {
                    // Retain the reset so the trade book can show why it has no valid book.
                    MarketDepth = depth,
                    DepthStatus = slot.State.DepthStatus with
                    {
                        State = InstrumentFeedStateKind.Pending,
                        Message = (depth.ResetReason ?? "Depth book reset.") +
                            " Waiting for fresh levels.",
                        ErrorCode = null,
                        LastDataUtc = null,
                        LastChangedUtc = depth.TimestampUtc
                    }
                };
                Publish(Recompute(depth.InstrumentKey, RuntimeRecomputeKind.Quote));
                return;
            }
            // A normal snapshot replaces the whole held book and marks depth active, keeping a
            // frozen or delayed state if one was set.
            slot.State = slot.State with
            {
                MarketDepth = depth,
                IsStale = false,
                DepthStatus = MarkFeedActive(slot.State.DepthStatus, "Depth live.", "Depth live.", depth.TimestampUtc),
                LastUpdatedUtc = depth.TimestampUtc
            };
            Publish(Recompute(depth.InstrumentKey, RuntimeRecomputeKind.Quote));
        }
    }

    /// <summary>
    /// Diagnostics without a key, for an unknown instrument, or from a source TryMapFeed does not
    /// recognize are ignored.
    /// </summary>
    public void ApplyDiagnostic(IBrokerDiagnosticsEvent entry)
    {
        lock (_stateGate)
        {
            if (string.IsNullOrWhiteSpace(entry.InstrumentKey) ||
                !_slots.TryGetValue(entry.InstrumentKey, out var slot) ||
                !TryMapFeed(entry.Source, out var feed))
            {
                return;
            }

            // Error code 2152 only records its message and clears the stored error code. No feed
            // status changes.
            if (entry.ErrorCode == 2152)
            {
                slot.State = slot.State with { LastBrokerMessage = entry.Message, LastBrokerErrorCode = null };
                Publish(Recompute(entry.InstrumentKey, RuntimeRecomputeKind.Quote));
                return;
            }

            // The matched feed's status is updated by ApplyFeedDiagnostic. The instrument-wide
            // message and code are recorded for every severity, including Info diagnostics that
            // leave the feed status unchanged.
            slot.State = feed switch
            {
                RuntimeFeed.Quote => slot.State with { QuoteStatus = ApplyFeedDiagnostic(slot.State.QuoteStatus, "Quote", entry), LastBrokerMessage = entry.Message, LastBrokerErrorCode = entry.ErrorCode },
                RuntimeFeed.Bars => slot.State with { BarsStatus = ApplyFeedDiagnostic(slot.State.BarsStatus, "Bars", entry), LastBrokerMessage = entry.Message, LastBrokerErrorCode = entry.ErrorCode },
                RuntimeFeed.Tape => slot.State with { TapeStatus = ApplyFeedDiagnostic(slot.State.TapeStatus, "Tape", entry), LastBrokerMessage = entry.Message, LastBrokerErrorCode = entry.ErrorCode },
                RuntimeFeed.Depth => slot.State with { DepthStatus = ApplyFeedDiagnostic(slot.State.DepthStatus, "Depth", entry), LastBrokerMessage = entry.Message, LastBrokerErrorCode = entry.ErrorCode },
                _ => slot.State
            };
            Publish(Recompute(entry.InstrumentKey, RuntimeRecomputeKind.Quote));
        }
    }

    /// <summary>
    /// Applies only to subscribed instruments. Their data is kept but marked stale, and feeds wait
    /// for the new connection. A null reason keeps the previous broker message and uses a default
    /// feed message.
    /// </summary>
    public void InvalidateSubscribedMarketFeeds(string? reason = null)
    {
        lock (_stateGate)
        {
            var now = _clock.GetUtcNow();
            // Inactive, Unsupported and Error statuses are returned as they are. Frozen, Delayed
            // and DelayedFrozen keep their kind. Every other kind becomes Pending. The statuses
            // that change lose LastDataUtc.
            InstrumentFeedStatus AwaitNewConnection(InstrumentFeedStatus status) =>
                status.State is InstrumentFeedStateKind.Inactive or
                    InstrumentFeedStateKind.Unsupported or
                    InstrumentFeedStateKind.Error ? status :
                status with
                {
                    State = status.State is InstrumentFeedStateKind.Frozen
                        or InstrumentFeedStateKind.Delayed
                        or InstrumentFeedStateKind.DelayedFrozen
                        ? status.State : InstrumentFeedStateKind.Pending,
                    LastDataUtc = null,
                    LastChangedUtc = now,
                    Message = reason ?? "Waiting for data from the new connection."
                };
            foreach (var key in _slots.Keys.ToArray())
            {
                var state = _slots[key].State;
                if (!state.IsSubscribed) continue;
                var quote = AwaitNewConnection(state.QuoteStatus);
                _slots[key].State = state with
                {
                    IsStale = true,
                    LastBrokerMessage = reason ?? state.LastBrokerMessage,
                    QuoteStatus = quote,
                    Quote = state.Quote is null
                        ? null : state.Quote with { FeedState = quote.State },
                    BarsStatus = AwaitNewConnection(state.BarsStatus),
                    TapeStatus = AwaitNewConnection(state.TapeStatus),
                    DepthStatus = AwaitNewConnection(state.DepthStatus)
                };
                Publish(Recompute(key));
            }
        }
    }

    /// <summary>
    /// Marks only subscribed instruments that are not already stale, so unchanged instruments cause
    /// no publish.
    /// </summary>
    public void MarkSubscribedStale()
    {
        lock (_stateGate)
        {
            foreach (var key in _slots.Keys.ToArray())
            {
                var state = _slots[key].State;
                if (!state.IsSubscribed || state.IsStale) continue;
                _slots[key].State = state with { IsStale = true };
                Publish(Recompute(key));
            }
        }
    }

    /// <summary>
    /// An instrument becomes stale when it is subscribed and its last update is older than
    /// staleAfter. For example, with 30 seconds and a last update 45 seconds ago it is stale. With
    /// preserveExisting, a subscribed instrument already marked stale stays stale.
    /// </summary>
    public void MarkStale(TimeSpan staleAfter, bool preserveExisting = false)
    {
        lock (_stateGate)
        {
            var now = _clock.GetUtcNow();
            foreach (var key in _slots.Keys.ToArray())
            {
                var state = _slots[key].State;
                var stale = state.IsSubscribed && ((preserveExisting && state.IsStale) ||
                    now - state.LastUpdatedUtc > staleAfter);
                // An instrument is skipped only when its staleness is unchanged, its trend was
                // computed for the current market date, and its trend expiry, if any, has not
                // passed. For example, with an expiry of 10:00:05 and a clock at 10:00:06, it is
                // still recomputed.
                if (state.IsStale == stale &&
                    _slots[key].TrendMarketDate == _relativeStrength.CurrentMarketDate &&
                    (_slots[key].TrendExpiresAfterUtc is not { } trendExpiry || now <= trendExpiry)) continue;
                _slots[key].State = state with { IsStale = stale };
                Publish(Recompute(key));
            }
        }
    }

    /// <summary>
    /// Feeds that diagnostic sources can name. TryMapFeed maps source text to these values.
    /// </summary>
    private enum RuntimeFeed { Quote, Bars, Tape, Depth }

    /// <summary>
    /// Selects which parts Recompute rebuilds. HasFlag(All) is only true when every bit is set, as
    /// with the default All, so combinations such as Bars plus Trend do not count as All.
    /// </summary>
    [Flags]
    private enum RuntimeRecomputeKind
    {
        Quote = 1,
        Bars = 2,
        Tape = 4,
        HistoricalBars = 8,
        Trend = 16,
        All = Quote | Bars | Tape | HistoricalBars | Trend
    }

    /// <summary>
    /// Holds the per-instrument data that is not part of the published record and lives as long as
    /// the slot. EnsureInstrument discards all of it when the contract changes.
    /// </summary>
    private sealed class RuntimeSlot
    {
        /// <summary>
        /// The market date the pinned close applies to. ApplyQuote uses PinnedClose only for quotes
        /// on this date.
        /// </summary>
        public DateOnly? PinnedCloseMarketDate { get; set; }
        public decimal? PinnedClose { get; set; }
        /// <summary>
        /// Quote-reported session high and low for ExtremeMarketDate. AdvanceExtremeMarketDate
        /// clears both when the market date moves forward.
        /// </summary>
        public decimal? QuoteSessionHigh { get; set; }
        public decimal? QuoteSessionLow { get; set; }
        /// <summary>
        /// Highest bar high and lowest bar low seen for ExtremeMarketDate, from live bars and from
        /// baselined history.
        /// </summary>
        public decimal? LiveBarHigh { get; set; }
        public decimal? LiveBarLow { get; set; }
        /// <summary>
        /// The trading date that every extreme field refers to. Events from earlier dates are not
        /// counted.
        /// </summary>
        public DateOnly? ExtremeMarketDate { get; set; }
        /// <summary>
        /// Market date of the last trend computation. Recompute recomputes the trend whenever this
        /// differs from the coordinator's current date.
        /// </summary>
        public DateOnly? TrendMarketDate { get; set; }
        /// <summary>
        /// Expiry returned by the fallback trend calculator. MarkStale recomputes once this time
        /// has passed.
        /// </summary>
        public DateTimeOffset? TrendExpiresAfterUtc { get; set; }
        /// <summary>
        /// Counters that only increase. They are copied into the indicators, so consumers can tell
        /// a new high or a new tape event apart from a flag that simply stayed true.
        /// </summary>
        public long NewHighRevision { get; set; }
        public long NewLowRevision { get; set; }
        public long TapeEventRevision { get; set; }
        public long TapeAlertRevision { get; set; }
        /// <summary>
        /// Session statistics are mutable and updated in place. Recompute reads them through
        /// Snapshot.
        /// </summary>
        public SessionTradeStatistics TradeStatistics { get; } = new();
        public VolumeEvaluationMemo VolumeMemo { get; } = new();
        public InstrumentRuntimeState State { get; set; } = new();
        /// <summary>
        /// Mutable working set of observed daily dates. The state record only ever receives copies.
        /// </summary>
        public HashSet<DateOnly> ObservedDailyDates { get; } = new();
    }

    /// <summary>
    /// Rebuilds the indicators from the current state and stores them on the slot. Callers hold the
    /// lock and pass the returned state to Publish. A Quote kind recomputes trend and spread but
    /// reuses volume, volume rate and the bar-based tape flags, while HistoricalBars rebuilds
    /// extremes and volume but leaves the trend as it was unless the market date changed.
    /// </summary>
    private InstrumentRuntimeState Recompute(string instrumentKey,
        RuntimeRecomputeKind recomputeKind = RuntimeRecomputeKind.All)
    {
        var slot = _slots[instrumentKey];
        var state = slot.State;
        var indicators = state.Indicators;
        var quote = state.Quote;
        // A crossed quote gives a spread of 0 rather than a negative spread. With no quote, both
        // spread values are 0.
        decimal spreadPoints = quote is null ? 0 : Math.Max(0, quote.Ask - quote.Bid);
        // Percent of last price, rounded to 4 places. For example, bid 99.98, ask 100.02 and last
        // 100 give 0.04 points and 0.04 percent. A non-positive last gives 0.
        decimal spreadPercent = quote is null || quote.Last <= 0 ? 0 : Math.Round(spreadPoints / quote.Last * 100m, 4);
        var sessionState = MarketSessionResolver.Resolve(state.Instrument, _clock.GetUtcNow());
        // Bar-based tape flags are rebuilt only for Bars or the full All. Other kinds carry the
        // previous flags forward.
        var rebuildBars = recomputeKind.HasFlag(RuntimeRecomputeKind.Bars) ||
                          recomputeKind.HasFlag(RuntimeRecomputeKind.All);
        // Extremes and volume rate are rebuilt for Bars, HistoricalBars or All. Otherwise extremes
        // come from the quote's session fields and the previous rate is reused.
        var rebuildHistorical = recomputeKind.HasFlag(RuntimeRecomputeKind.Bars) ||
                               recomputeKind.HasFlag(RuntimeRecomputeKind.HistoricalBars) ||
                               recomputeKind.HasFlag(RuntimeRecomputeKind.All);
        var marketDate = _relativeStrength.CurrentMarketDate;
        // Trend is recomputed for Quote, Trend or All, or on any kind once the relative strength
        // market date rolls over. Only Bars, Tape or HistoricalBars on the same date reuse it.
        var recomputeTrend = slot.TrendMarketDate != marketDate ||
            recomputeKind.HasFlag(RuntimeRecomputeKind.Quote) ||
            recomputeKind.HasFlag(RuntimeRecomputeKind.Trend) ||
            recomputeKind.HasFlag(RuntimeRecomputeKind.All);
        // The date is recorded only when the trend is actually recomputed, which MarkStale relies
        // on to detect a stale trend.
        if (recomputeTrend) slot.TrendMarketDate = marketDate;
        // The session is set before the snapshot, so trade counts reset at a session boundary even
        // when no print has arrived.
        slot.TradeStatistics.SetSession(state.Instrument, state.Preferences.Feeds,
            _clock.GetUtcNow());
        (long SessionTradeCount, decimal AverageTradeSize, TimeSpan? AverageTimeBetweenTrades, decimal? SessionTradesPerMinute) trades =
            slot.TradeStatistics.Snapshot();
        // A full volume evaluation runs for HistoricalBars, Trend or All. Bars alone re-sums the
        // previous window through UpdateObservedVolumeSnapshot. Quote and Tape keep the previous
        // volume.
        var reconstructedVolume = recomputeKind.HasFlag(RuntimeRecomputeKind.HistoricalBars) ||
            recomputeKind.HasFlag(RuntimeRecomputeKind.Trend) ||
            recomputeKind.HasFlag(RuntimeRecomputeKind.All)
            ? IntradayRealtimeBarBackfillPlanner.EvaluateVolume(state.Instrument,
                _clock.GetUtcNow(), state.Bars, state.HistoricalBars,
                state.VerifiedEmptyIntervals, slot.VolumeMemo)
            : recomputeKind.HasFlag(RuntimeRecomputeKind.Bars)
                ? UpdateObservedVolumeSnapshot(slot, state, indicators.DayVolume)
                : indicators.DayVolume;
        var volumeRate = rebuildHistorical ? ComputeVolumeRate(state.Bars) : indicators.VolumeRate;
        var (instantTrend, trend, benchmarkKey, benchmarkSymbol, relativeStrength) = recomputeTrend
            ? ComputeRelativeTrend(state)
            : ReuseRelativeTrend(state, indicators);
        var (newHigh, newLow) = rebuildHistorical
            ? ComputeExtremes(state.Instrument, slot.ExtremeMarketDate, state.Bars, quote)
            : ComputeQuoteExtremes(state.Instrument, slot.ExtremeMarketDate, quote, indicators);
        // Bars are held newest first, so index 0 is the current bar. The tape flags compare its
        // volume with the trigger values.
        var currentBarVolume = state.Bars.Count == 0 ? 0 : state.Bars[0].Volume;
        // The tape event flag needs the current bar's volume at or above the event value and below
        // the alert value. The alert flag needs it at or above the alert value. For example, with
        // event 500 and alert 2,000, a volume of 800 sets only the event flag. Book-block flags
        // compare bid or ask size with their values.
        var indicatorsState = new InstrumentRuntimeIndicators
        {
            InstrumentKey = instrumentKey,
            SpreadPoints = spreadPoints,
            SpreadPercent = spreadPercent,
            DayVolume = reconstructedVolume,
            SessionTradeCount = trades.SessionTradeCount,
            SessionTradesPerMinute = trades.SessionTradesPerMinute,
            AverageTradeSize = trades.AverageTradeSize,
            AverageTimeBetweenTrades = trades.AverageTimeBetweenTrades,
            VolumeRate = volumeRate,
            InstantTrend = instantTrend,
            MainTrend = trend,
            MainTrendUsesBase100 = relativeStrength.IsAvailable,
            RelativeStrengthAnchorId = relativeStrength.IsAvailable
                ? relativeStrength.Anchor.Id : string.Empty,
            SourceBase100 = relativeStrength.IsAvailable ? relativeStrength.SourceBase100 : null,
            BenchmarkBase100 = relativeStrength.IsAvailable ? relativeStrength.BenchmarkBase100 : null,
            RelativeStrengthNewHigh = relativeStrength.IsDeltaHigh,
            RelativeStrengthNewLow = relativeStrength.IsDeltaLow,
            RelativeStrengthStatus = relativeStrength.Status,
            RelativeStrengthPoints = relativeStrength.Points,
            NewHigh = newHigh,
            NewLow = newLow,
            NewHighRevision = slot.NewHighRevision,
            NewLowRevision = slot.NewLowRevision,
            BookBlockEventActive = state.Preferences.Triggers.BookBlockEventEnabled && quote is not null && (quote.BidSize >= state.Preferences.Triggers.BookBlockEventValue || quote.AskSize >= state.Preferences.Triggers.BookBlockEventValue),
            BookBlockAlertActive = state.Preferences.Triggers.BookBlockEventEnabled && state.Preferences.Triggers.BookBlockAlertEnabled && quote is not null && (quote.BidSize >= state.Preferences.Triggers.BookBlockAlertValue || quote.AskSize >= state.Preferences.Triggers.BookBlockAlertValue),
            SpreadLiquidityActive = state.Preferences.Triggers.BookSpreadLiquidityEnabled && spreadPoints > 0 && spreadPoints <= state.Preferences.Triggers.BookSpreadLiquidityValue,
            SpreadAlertActive = state.Preferences.Triggers.BookSpreadAlertEnabled && spreadPoints >= state.Preferences.Triggers.BookSpreadAlertValue,
            TapeEventActive = state.Preferences.Triggers.TapeTransactionEventEnabled && state.Bars.Count > 0 &&
                              (rebuildBars ? currentBarVolume >= state.Preferences.Triggers.TapeTransactionEventValue &&
                                   currentBarVolume < state.Preferences.Triggers.TapeTransactionAlertValue
                                   : indicators.TapeEventActive),
            TapeAlertActive = state.Preferences.Triggers.TapeTransactionAlertEnabled && state.Bars.Count > 0 &&
                              (rebuildBars ? currentBarVolume >= state.Preferences.Triggers.TapeTransactionAlertValue
                                   : indicators.TapeAlertActive),
            TapeEventRevision = slot.TapeEventRevision,
            TapeAlertRevision = slot.TapeAlertRevision,
            BenchmarkInstrumentKey = benchmarkKey,
            BenchmarkDisplaySymbol = benchmarkSymbol
        };
        // The result is written back to the slot before returning, so a later Recompute with a
        // partial kind reuses these indicators.
        state = state with { Indicators = indicatorsState, SessionState = sessionState };
        slot.State = state;
        return state;
    }

    /// <summary>
    /// Returns instant trend, main trend, benchmark key and symbol, and the relative strength
    /// snapshot. The slot's trend expiry is also set as a side effect.
    /// </summary>
    private (decimal? Instant, decimal? Main, string BenchmarkKey, string BenchmarkSymbol,
        RuntimeRelativeStrengthSnapshot RelativeStrength) ComputeRelativeTrend(InstrumentRuntimeState state)
    {
        // The benchmark slot is looked up only when a relation is configured. It stays null when
        // the benchmark instrument has no slot.
        bool benchmarkConfigured = _benchmarks.TryGetValue(state.Instrument.StableKey, out var benchmark);
        RuntimeSlot? benchmarkSlot = null;
        if (benchmarkConfigured) _slots.TryGetValue(benchmark!.BenchmarkInstrumentKey, out benchmarkSlot);
        var relativeStrength = _relativeStrength.Compute(state);
        // When base-100 relative strength is available and the benchmark is loaded, the main trend
        // is the relative strength delta, and only the instant trend comes from the fallback
        // calculator.
        if (relativeStrength.IsAvailable && benchmarkSlot is not null)
        {
            var (instant, expiry) =
                FallbackTrendCalculator.ComputeInstantFromOrderedBars(
                    state, benchmarkSlot.State, _clock.GetUtcNow());
            _slots[state.Instrument.StableKey].TrendExpiresAfterUtc = expiry;
            return (instant, relativeStrength.Delta, benchmark!.BenchmarkInstrumentKey,
                relativeStrength.BenchmarkDisplaySymbol, relativeStrength);
        }
        // Otherwise the fallback calculator supplies both trends. If relative strength is
        // unavailable, its points replace the snapshot's and the two status texts are joined with
        // a space.
        var calculation = FallbackTrendCalculator.Compute(state, benchmarkSlot?.State,
            _clock.GetUtcNow(), benchmarkConfigured, barsLoaded: true);
        _slots[state.Instrument.StableKey].TrendExpiresAfterUtc = calculation.ExpiresAfterUtc;
        if (!relativeStrength.IsAvailable)
            relativeStrength = relativeStrength with
            {
                Points = calculation.Points,
                Status = (relativeStrength.Status + " " + calculation.Status).Trim()
            };
        // The main trend still prefers the relative strength delta when available. The benchmark
        // symbol from relative strength wins over the configured one when it is non-blank.
        return (calculation.Instant,
            relativeStrength.IsAvailable ? relativeStrength.Delta : calculation.Main,
            benchmark?.BenchmarkInstrumentKey ?? string.Empty,
            !string.IsNullOrWhiteSpace(relativeStrength.BenchmarkDisplaySymbol)
                ? relativeStrength.BenchmarkDisplaySymbol
                : benchmark?.BenchmarkDisplaySymbol ?? string.Empty,
            relativeStrength);
    }

    /// <summary>
    /// Rebuilds a relative strength snapshot from the previous indicators so Recompute can copy the
    /// same values back. The anchor carries only its id, and missing base-100 values become 0.
    /// </summary>
    private (decimal? Instant, decimal? Main, string BenchmarkKey, string BenchmarkSymbol,
        RuntimeRelativeStrengthSnapshot RelativeStrength) ReuseRelativeTrend(
            InstrumentRuntimeState state, InstrumentRuntimeIndicators previous)
    {
        var relativeStrength = new RuntimeRelativeStrengthSnapshot
        {
            IsAvailable = previous.MainTrendUsesBase100,
            Anchor = string.IsNullOrWhiteSpace(previous.RelativeStrengthAnchorId)
                ? new Base100Anchor()
                : new Base100Anchor { Id = previous.RelativeStrengthAnchorId },
            SourceBase100 = previous.SourceBase100 ?? 0m,
            BenchmarkBase100 = previous.BenchmarkBase100 ?? 0m,
            Delta = previous.MainTrend ?? 0m,
            IsDeltaHigh = previous.RelativeStrengthNewHigh,
            IsDeltaLow = previous.RelativeStrengthNewLow,
            Points = previous.RelativeStrengthPoints,
            Status = previous.RelativeStrengthStatus,
            BenchmarkInstrumentKey = previous.BenchmarkInstrumentKey,
            BenchmarkDisplaySymbol = previous.BenchmarkDisplaySymbol
        };
        var benchmarkKey = previous.BenchmarkInstrumentKey;
        var benchmarkSymbol = previous.BenchmarkDisplaySymbol;
        // If the previous indicators had no benchmark key, the configured relation fills key and
        // symbol, so a benchmark added since the last full recompute still appears.
        if (string.IsNullOrWhiteSpace(benchmarkKey) &&
            _benchmarks.TryGetValue(state.Instrument.StableKey, out var benchmark))
        {
            benchmarkKey = benchmark.BenchmarkInstrumentKey;
            benchmarkSymbol = benchmark.BenchmarkDisplaySymbol;
        }
        return (previous.InstantTrend, previous.MainTrend,
            benchmarkKey, benchmarkSymbol, relativeStrength);
    }

    /// <summary>
    /// Compares the current bar's volume with the average of up to 11 bars before it, with bars
    /// held newest first. For example, a current bar of 300 against 11 bars totalling 1,100 gives
    /// an average of 100 and a rate of 3.00.
    /// </summary>
    private static decimal ComputeVolumeRate(IReadOnlyList<RealtimeBarSnapshot> bars)
    {
        if (bars.Count == 0) return 0;
        var currentVolume = bars[0].Volume;
        decimal sum = 0;
        int count = 0;
        for (int index = 1; index < bars.Count && index <= 11; index++) { sum += bars[index].Volume; count++; }
        // With a single bar, the average is the bar itself, so the rate is 1. A zero average gives
        // a rate of 0 instead of dividing by zero.
        var average = count == 0 ? currentVolume : sum / count;
        return average > 0 ? Math.Round(currentVolume / average, 2) : 0;
    }

    /// <summary>
    /// For a Bars-only recompute, the held bars inside the previous evaluation window, both ends
    /// included, are summed again. The window and other fields are kept. Without a window, it falls
    /// back to a full evaluation.
    /// </summary>
    private ReconstructedVolumeSnapshot UpdateObservedVolumeSnapshot(RuntimeSlot slot,
        InstrumentRuntimeState state, ReconstructedVolumeSnapshot previous)
    {
        if (previous.WindowStartUtc is null || previous.WindowEndUtc is null)
        {
            return IntradayRealtimeBarBackfillPlanner.EvaluateVolume(
                state.Instrument, _clock.GetUtcNow(), state.Bars, state.HistoricalBars,
                state.VerifiedEmptyIntervals, slot.VolumeMemo);
        }
        long total = 0;
        int observed = 0;
        foreach (var bar in state.Bars)
        {
            var bucket = bar.TimestampUtc.ToUniversalTime();
            if (bucket < previous.WindowStartUtc || bucket > previous.WindowEndUtc) continue;
            total += bar.Volume;
            observed++;
        }
        // For example, bars of 100, 200 and 50 inside the window give a total of 350 and an
        // observed count of 3. A bar outside the window is left out.
        return previous with { TotalVolume = total, ObservedBars = observed };
    }

    /// <summary>
    /// Flags new extremes from bars of the tracked market date. The quote's last price must also
    /// fall on that date, or both flags are false. Equal counts as new, so a last of 102 against a
    /// highest bar high of 102 sets NewHigh.
    /// </summary>
    private static (bool NewHigh, bool NewLow) ComputeExtremes(ResolvedInstrument instrument, DateOnly? date, IReadOnlyList<RealtimeBarSnapshot> bars, QuoteTick? quote)
    {
        if (quote is null || date is null || !QuoteLastOnDate(instrument, quote, date.Value)) return (false, false);
        decimal? high = null;
        decimal? low = null;
        var (start, end) = MarketSessionResolver.GetLocalDateUtcWindow(instrument.TimeZoneId, date.Value);
        foreach (var bar in bars)
        {
            // Bars are newest first, so the first bar before the day's window ends the scan. Bars
            // after the window are skipped.
            if (bar.TimestampUtc < start) break;
            if (bar.TimestampUtc >= end) continue;
            if (bar.High > 0 && (high is null || bar.High > high.Value)) high = bar.High;
            if (bar.Low > 0 && (low is null || bar.Low < low.Value)) low = bar.Low;
        }
        return (high is not null && quote.Last >= high.Value, low is not null && quote.Last <= low.Value);
    }

    /// <summary>
    /// Uses the quote's own session high and low when they are stamped on the tracked date.
    /// Otherwise the previous flag for that side is kept.
    /// </summary>
    private static (bool NewHigh, bool NewLow) ComputeQuoteExtremes(ResolvedInstrument instrument, DateOnly? date,
        QuoteTick? quote, InstrumentRuntimeIndicators previous)
    {
        if (quote is null || date is null || !QuoteLastOnDate(instrument, quote, date.Value)) return (false, false);
        var newHigh = quote.SessionHigh is { } sessionHigh && QuoteHighOnDate(instrument, quote, date.Value)
            ? quote.Last >= sessionHigh
            : previous.NewHigh;
        var newLow = quote.SessionLow is { } sessionLow && QuoteLowOnDate(instrument, quote, date.Value)
            ? quote.Last <= sessionLow
            : previous.NewLow;
        return (newHigh, newLow);
    }

    /// <summary>
    /// The time of the last price must not be after the quote's timestamp and must fall on the
    /// given market date. The high and low checks below apply the same rule to their own times.
    /// </summary>
    private static bool QuoteLastOnDate(ResolvedInstrument instrument, QuoteTick quote, DateOnly date) =>
        quote.Last > 0 &&
        QuoteFreshness.LastAt(quote) is { } lastAt && lastAt <= quote.TimestampUtc &&
        MarketAnalysisService.MarketDate(instrument, lastAt) == date;

    private static bool QuoteHighOnDate(ResolvedInstrument instrument, QuoteTick quote, DateOnly date) =>
        quote.SessionHigh is > 0 &&
        QuoteFreshness.SessionHighAt(quote) is { } highAt && highAt <= quote.TimestampUtc &&
        MarketAnalysisService.MarketDate(instrument, highAt) == date;

    private static bool QuoteLowOnDate(ResolvedInstrument instrument, QuoteTick quote, DateOnly date) =>
        quote.SessionLow is > 0 &&
        QuoteFreshness.SessionLowAt(quote) is { } lowAt && lowAt <= quote.TimestampUtc &&
        MarketAnalysisService.MarketDate(instrument, lowAt) == date;

    /// <summary>
    /// Returns false for an event from an earlier market date, so callers do not count it. A later
    /// date resets every tracked extreme and clears both flags. The same date changes nothing.
    /// </summary>
    private static bool AdvanceExtremeMarketDate(RuntimeSlot slot, DateTimeOffset at)
    {
        var date = MarketAnalysisService.MarketDate(slot.State.Instrument, at);
        // For example, with tracked date D, an event on D minus 1 returns false, while an event on
        // D plus 1 resets the fields and returns true.
        if (slot.ExtremeMarketDate is { } current && date < current) return false;
        if (slot.ExtremeMarketDate != date)
        {
            slot.ExtremeMarketDate = date;
            slot.QuoteSessionHigh = slot.QuoteSessionLow = slot.LiveBarHigh = slot.LiveBarLow = null;
            slot.State = slot.State with
            {
                Indicators = slot.State.Indicators with { NewHigh = false, NewLow = false }
            };
        }
        return true;
    }

    /// <summary>
    /// Callers must have just received true from AdvanceExtremeMarketDate, which guarantees
    /// ExtremeMarketDate is set. A revision rises only when a high already seen is exceeded. For
    /// example, a first high of 100 only seeds the value, 100.5 then raises the revision by one,
    /// and a repeat of 100.5 does not.
    /// </summary>
    private static void ObserveQuoteExtremes(RuntimeSlot slot, QuoteTick quote)
    {
        var date = slot.ExtremeMarketDate!.Value;
        if (quote.SessionHigh is { } high && QuoteHighOnDate(slot.State.Instrument, quote, date))
        {
            if (slot.QuoteSessionHigh is { } previous && high > previous) slot.NewHighRevision++;
            slot.QuoteSessionHigh = high;
        }
        if (quote.SessionLow is { } low && QuoteLowOnDate(slot.State.Instrument, quote, date))
        {
            if (slot.QuoteSessionLow is { } previous && low < previous) slot.NewLowRevision++;
            slot.QuoteSessionLow = low;
        }
    }

    /// <summary>
    /// Bars raise the revision only for a side the quote does not report for the tracked date, so
    /// quote and bar highs are not counted twice. The bar extremes are tracked either way.
    /// </summary>
    private static void ObserveLiveBarExtremes(RuntimeSlot slot, RealtimeBarSnapshot bar)
    {
        var date = slot.ExtremeMarketDate!.Value;
        var quote = slot.State.Quote;
        var quoteLacksHigh = quote is null || !QuoteHighOnDate(slot.State.Instrument, quote, date);
        var quoteLacksLow = quote is null || !QuoteLowOnDate(slot.State.Instrument, quote, date);
        if (bar.High > 0)
        {
            if (quoteLacksHigh && slot.LiveBarHigh is { } previous && bar.High > previous)
                slot.NewHighRevision++;
            slot.LiveBarHigh = Math.Max(slot.LiveBarHigh ?? bar.High, bar.High);
        }
        if (bar.Low > 0)
        {
            if (quoteLacksLow && slot.LiveBarLow is { } previous && bar.Low < previous)
                slot.NewLowRevision++;
            slot.LiveBarLow = Math.Min(slot.LiveBarLow ?? bar.Low, bar.Low);
        }
    }

    /// <summary>
    /// A live bar whose volume crosses a tape threshold is a new tape transaction: its revision
    /// rises once, with the same bounds as the tape flags (an event below the alert value).
    /// </summary>
    private static void ObserveTapeTransaction(RuntimeSlot slot, RealtimeBarSnapshot bar)
    {
        var triggers = slot.State.Preferences.Triggers;
        // held is the volume already stored for this bar's timestamp, or 0. For example, with
        // event value 50 and alert value 100, an update from 40 to 60 raises the event revision
        // once, and a later update to 70 does not, because 60 is already at 50 or more.
        var held = slot.State.Bars.FirstOrDefault(item => item.TimestampUtc == bar.TimestampUtc)?.Volume ?? 0;
        if (triggers.TapeTransactionEventEnabled && held < triggers.TapeTransactionEventValue &&
            bar.Volume >= triggers.TapeTransactionEventValue && bar.Volume < triggers.TapeTransactionAlertValue)
            slot.TapeEventRevision++;
        if (triggers.TapeTransactionAlertEnabled && held < triggers.TapeTransactionAlertValue &&
            bar.Volume >= triggers.TapeTransactionAlertValue)
            slot.TapeAlertRevision++;
    }

    /// <summary>
    /// Sets the day's bar high and low from backfilled bars without raising revisions. Bars from
    /// dates earlier than the tracked one are skipped, and a bar from a later date first resets the
    /// tracked extremes.
    /// </summary>
    private static void BaselineBarExtremes(RuntimeSlot slot,
        IReadOnlyList<RealtimeBarSnapshot> bars)
    {
        foreach (var bar in bars)
        {
            if (!AdvanceExtremeMarketDate(slot, bar.TimestampUtc)) continue;
            if (bar.High > 0) slot.LiveBarHigh = Math.Max(slot.LiveBarHigh ?? bar.High, bar.High);
            if (bar.Low > 0) slot.LiveBarLow = Math.Min(slot.LiveBarLow ?? bar.Low, bar.Low);
        }
    }

    /// <summary>
    /// Skipped when publishing is disabled.
    /// </summary>
    private void Publish(InstrumentRuntimeState state)
    {
        if (_publishUpdates) _updates.Writer.TryWrite(state);
    }

    /// <summary>
    /// Recomputes each instrument that uses the given key as its benchmark and still has a slot,
    /// with the caller's recompute kind.
    /// </summary>
    private void PublishBenchmarkDependents(string benchmarkInstrumentKey,
        RuntimeRecomputeKind recomputeKind = RuntimeRecomputeKind.All)
    {
        foreach (var key in GetBenchmarkDependentKeys(benchmarkInstrumentKey))
            if (_slots.ContainsKey(key)) Publish(Recompute(key, recomputeKind));
    }

    /// <summary>
    /// Returns the source keys whose configured benchmark matches the given key, ignoring case. The
    /// key is also trimmed and upper-cased first.
    /// </summary>
    private string[] GetBenchmarkDependentKeys(string benchmarkInstrumentKey)
    {
        var normalizedBenchmarkKey = benchmarkInstrumentKey.Trim().ToUpperInvariant();
        return _benchmarks.Where(entry => entry.Value.BenchmarkInstrumentKey.Equals(
                normalizedBenchmarkKey, StringComparison.OrdinalIgnoreCase))
            .Select(entry => entry.Key).ToArray();
    }

    /// <summary>
    /// Queues a daily-bar request only when market data is enabled and the quote has a positive
    /// last price.
    /// </summary>
    private void QueueDailyBarBackfillIfNeeded(InstrumentRuntimeState state)
    {
        var quote = state.Quote;
        if (!_marketDataEnabled || quote is null || quote.Last <= 0) return;
        // A quote with a positive previous close needs no backfill, unless the previous-session
        // range is required and the instrument is an STK priced in EUR or USD.
        if (quote.PreviousClose is > 0 &&
            (!_requirePreviousSessionRange || state.Instrument.SecurityType != "STK" ||
             (state.Instrument.Currency is not ("EUR" or "USD")))) return;

        // Without a resolvable time zone, no request is built.
        var instrumentTimeZone = MarketSessionResolver.ResolveTimeZone(state.Instrument.TimeZoneId);
        if (instrumentTimeZone is null) return;

        var request = DailyBarBackfillRequest.Create(
            state.Instrument.StableKey, quote.TimestampUtc,
            instrumentTimeZone.Id, _relativeStrength.AnchorBackfillQueue.Options);
        // When a previous close is already known, the request is skipped if a valid reference
        // daily bar exists for the gap's reference date, or for the request date, that is not
        // dated after the quote. Otherwise the request is flagged PreserveObservedPreviousClose.
        if (quote.PreviousClose is > 0)
        {
            var gap = MarketAnalysisService.ReadLegacyGap(state, quote.TimestampUtc);
            if (LegacyRangeGapReadout.HasValidReference(state.DailyBars.LastOrDefault(day =>
                    day.Date == (gap.ReferenceDate ?? request.Date) && day.TimestampUtc <= quote.TimestampUtc)))
                return;

            request = request with { PreserveObservedPreviousClose = true };
        }

        _dailyBarBackfillQueue.TryEnqueue(request);
    }

    /// <summary>
    /// Not subscribed gives Inactive without a change time. Subscribed gives Pending, stamped with
    /// the current time.
    /// </summary>
    private InstrumentFeedStatus CreateInitialFeedStatus(bool isOptional, bool subscribed, string label)
    {
        if (!subscribed)
            return new InstrumentFeedStatus
            {
                IsOptional = isOptional,
                State = InstrumentFeedStateKind.Inactive,
                Message = label + " inactive."
            };

        return new InstrumentFeedStatus
        {
            IsOptional = isOptional,
            State = InstrumentFeedStateKind.Pending,
            Message = "Awaiting " + label.ToLowerInvariant() + " data.",
            LastChangedUtc = _clock.GetUtcNow()
        };
    }

    /// <summary>
    /// Clears the error code but keeps LastDataUtc, so the time of the last data stays visible
    /// while waiting.
    /// </summary>
    private InstrumentFeedStatus CreatePendingFeedStatus(InstrumentFeedStatus current, string label) =>
        current with
        {
            State = InstrumentFeedStateKind.Pending,
            Message = "Awaiting " + label.ToLowerInvariant() + " data.",
            ErrorCode = null,
            LastChangedUtc = _clock.GetUtcNow()
        };

    /// <summary>
    /// Marks the feed Unsupported but keeps any existing error code.
    /// </summary>
    private InstrumentFeedStatus CreateSkippedFeedStatus(InstrumentFeedStatus current, string label) =>
        current with
        {
            State = InstrumentFeedStateKind.Unsupported,
            Message = label + " skipped: disabled by preference or broker capability.",
            LastChangedUtc = _clock.GetUtcNow()
        };

    /// <summary>
    /// A blank reason gives just "&lt;label&gt; inactive."; otherwise the reason follows a colon.
    /// </summary>
    private InstrumentFeedStatus CreateInactiveFeedStatus(InstrumentFeedStatus current, string label, string reason) =>
        current with
        {
            State = InstrumentFeedStateKind.Inactive,
            Message = string.IsNullOrWhiteSpace(reason) ? label + " inactive." : label + " inactive: " + reason,
            ErrorCode = null,
            LastChangedUtc = _clock.GetUtcNow()
        };

    /// <summary>
    /// Keeps Frozen, Delayed and DelayedFrozen when data arrives; every other state becomes Live.
    /// Both the change and data times take the event's timestamp.
    /// </summary>
    private static InstrumentFeedStatus MarkFeedActive(InstrumentFeedStatus current, string liveMessage, string delayedMessage, DateTimeOffset timestampUtc) =>
        current with
        {
            State = current.State == InstrumentFeedStateKind.Frozen
                ? InstrumentFeedStateKind.Frozen
                : current.State == InstrumentFeedStateKind.Delayed
                    ? InstrumentFeedStateKind.Delayed
                    : current.State == InstrumentFeedStateKind.DelayedFrozen
                        ? InstrumentFeedStateKind.DelayedFrozen
                        : InstrumentFeedStateKind.Live,
            Message = current.State == InstrumentFeedStateKind.Frozen
                ? "Quote frozen."
                : current.State == InstrumentFeedStateKind.DelayedFrozen
                    ? "Quote delayed frozen."
                : (current.State == InstrumentFeedStateKind.Delayed ? delayedMessage : liveMessage),
            ErrorCode = null,
            LastChangedUtc = timestampUtc,
            LastDataUtc = timestampUtc
        };

    /// <summary>
    /// Info diagnostics leave the feed as it was. Otherwise the state comes from a market data type
    /// payload if present, then unsupported wording, then a delayed code or wording, and Error for
    /// anything else.
    /// </summary>
    private static InstrumentFeedStatus ApplyFeedDiagnostic(InstrumentFeedStatus current, string label, IBrokerDiagnosticsEvent entry)
    {
        if (entry.Severity == BrokerDiagnosticSeverity.Info)
        {
            return current;
        }

        var state = TryResolveMarketDataTypeState(entry, out var marketDataTypeState)
            ? marketDataTypeState
            : IsUnsupportedDiagnostic(entry)
                ? InstrumentFeedStateKind.Unsupported
                : IsDelayedDiagnostic(entry)
                    ? InstrumentFeedStateKind.Delayed
                    : InstrumentFeedStateKind.Error;

        return current with
        {
            State = state,
            Message = label + ": " + entry.Message,
            ErrorCode = entry.ErrorCode,
            LastChangedUtc = entry.TimestampUtc
        };
    }

    private static bool IsUnsupportedDiagnostic(IBrokerDiagnosticsEvent entry) =>
        entry.Message.Contains("not supported", StringComparison.OrdinalIgnoreCase) ||
        entry.Message.Contains("doesn't support", StringComparison.OrdinalIgnoreCase);

    private static bool IsDelayedDiagnostic(IBrokerDiagnosticsEvent entry) =>
        entry.ErrorCode == 10167 ||
        entry.Message.Contains("displaying delayed market data", StringComparison.OrdinalIgnoreCase) ||
        entry.Message.Contains("delayed market data is available", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Payload values 1 to 4 map to Live, Frozen, Delayed and DelayedFrozen. Any other or missing
    /// payload returns false, and the Inactive it assigns is not used.
    /// </summary>
    private static bool TryResolveMarketDataTypeState(IBrokerDiagnosticsEvent entry, out InstrumentFeedStateKind state)
    {
        state = entry.Payload?.Trim() switch
        {
            "1" => InstrumentFeedStateKind.Live,
            "2" => InstrumentFeedStateKind.Frozen,
            "3" => InstrumentFeedStateKind.Delayed,
            "4" => InstrumentFeedStateKind.DelayedFrozen,
            _ => InstrumentFeedStateKind.Inactive
        };

        return state is InstrumentFeedStateKind.Live or
            InstrumentFeedStateKind.Frozen or
            InstrumentFeedStateKind.Delayed or
            InstrumentFeedStateKind.DelayedFrozen;
    }

    /// <summary>
    /// Source names are trimmed and compared in lowercase. Both "quote" and "mktdata" map to the
    /// quote feed. Unknown sources return false, and the caller ignores the diagnostic.
    /// </summary>
    private static bool TryMapFeed(string source, out RuntimeFeed feed)
    {
        switch (source.Trim().ToLowerInvariant())
        {
            case "quote":
            case "mktdata":
                feed = RuntimeFeed.Quote;
                return true;
            case "bars":
                feed = RuntimeFeed.Bars;
                return true;
            case "tape":
                feed = RuntimeFeed.Tape;
                return true;
            case "depth":
                feed = RuntimeFeed.Depth;
                return true;
            default:
                feed = RuntimeFeed.Quote;
                return false;
        }
    }

    /// <summary>
    /// Inserts one bar into a list held newest first. A same-timestamp bar is replaced only when
    /// ShouldReplace accepts the new one. For example, held bars at 10:03 and 10:01 plus a bar at
    /// 10:02 give 10:03, 10:02, 10:01.
    /// </summary>
    private static IReadOnlyList<RealtimeBarSnapshot> MergeBar(IReadOnlyList<RealtimeBarSnapshot> current, RealtimeBarSnapshot bar)
    {
        var merged = new List<RealtimeBarSnapshot>(Math.Min(current.Count + 1, MaxRuntimeBarsPerInstrument));
        var inserted = false;
        foreach (var existing in current)
        {
            if (existing.TimestampUtc == bar.TimestampUtc)
            {
                if (!inserted && merged.Count < MaxRuntimeBarsPerInstrument)
                {
                    merged.Add(MarketBarQuality.ShouldReplace(existing, bar) ? bar : existing);
                    inserted = true;
                }
                continue;
            }

            if (!inserted && bar.TimestampUtc > existing.TimestampUtc)
            {
                merged.Add(bar);
                inserted = true;
            }
            // Once the limit is reached, further existing bars are dropped, so the oldest bars
            // fall off the end.
            if (merged.Count < MaxRuntimeBarsPerInstrument) merged.Add(existing);
        }
        // A bar older than every held bar, or a bar for an empty list, is appended at the end.
        if (!inserted && merged.Count < MaxRuntimeBarsPerInstrument) merged.Add(bar);
        return merged.ToArray();
    }

    /// <summary>
    /// Batch merge keyed by timestamp, using the same replacement rule as MergeBar. The result is
    /// sorted newest first and capped.
    /// </summary>
    private static IReadOnlyList<RealtimeBarSnapshot> MergeBars(IReadOnlyList<RealtimeBarSnapshot> current, IReadOnlyList<RealtimeBarSnapshot> bars)
    {
        if (bars.Count == 0) return current;

        var merged = new Dictionary<DateTimeOffset, RealtimeBarSnapshot>();
        foreach (var bar in current) merged[bar.TimestampUtc] = bar;

        foreach (var bar in bars)
            if (!merged.TryGetValue(bar.TimestampUtc, out var existing) ||
                MarketBarQuality.ShouldReplace(existing, bar))
                merged[bar.TimestampUtc] = bar;

        return merged.Values
            .OrderByDescending(item => item.TimestampUtc)
            .Take(MaxRuntimeBarsPerInstrument)
            .ToArray();
    }

    /// <summary>
    /// Keyed by timestamp, bar size, data type and regular-hours flag, so different bar series for
    /// the same time coexist. An incoming bar always replaces a held bar with the same key.
    /// </summary>
    private static IReadOnlyList<HistoricalBarSnapshot> MergeHistoricalBars(
        IReadOnlyList<HistoricalBarSnapshot> current,
        IReadOnlyList<HistoricalBarSnapshot> bars)
    {
        if (bars.Count == 0) return current;
        var merged = new Dictionary<(DateTimeOffset Timestamp, string BarSize,
            string WhatToShow, bool UseRth), HistoricalBarSnapshot>();
        foreach (var bar in current)
            merged[(bar.TimestampUtc, bar.BarSize, bar.WhatToShow,
                bar.UseRegularTradingHours)] = bar;
        foreach (var bar in bars)
            merged[(bar.TimestampUtc, bar.BarSize, bar.WhatToShow,
                bar.UseRegularTradingHours)] = bar;
        return merged.Values.OrderByDescending(item => item.TimestampUtc)
            .Take(MaxRuntimeBarsPerInstrument).ToArray();
    }

    /// <summary>
    /// Returns true when the caller must not add the print to the tape. Supplemental prints return
    /// true without any change, and eligible prints return false.
    /// </summary>
    private bool RouteOtherOperation(TradePrint trade, bool publish = true)
    {
        if (trade.IsSupplementalObservation) return true;
        if (TradePricePolicy.IsEligible(trade)) return false;
        lock (_stateGate)
        {
            if (!_slots.TryGetValue(trade.InstrumentKey, out var slot)) return true;
            var identity = TradePricePolicy.OriginalIdentity(trade);
            // An unqualified print is dropped when a qualified print with the same original
            // identity is already held, so qualified data is kept.
            if (identity.Length > 0 && trade.QualificationEvidence is null &&
                slot.State.OtherOperations.Any(existing =>
                    TradePricePolicy.OriginalIdentity(existing) == identity &&
                    existing.QualificationEvidence is not null))
                return true;
            // Prints with the same identity are removed from both the other operations and the
            // tape, so a reclassified print moves between the two lists. An empty identity removes
            // nothing.
            var other = slot.State.OtherOperations
                .Where(existing => identity.Length == 0 ||
                    TradePricePolicy.OriginalIdentity(existing) != identity).ToArray();
            var tape = slot.State.Tape
                .Where(existing => identity.Length == 0 ||
                    TradePricePolicy.OriginalIdentity(existing) != identity).ToArray();
            var eligibility = TradePricePolicy.Eligibility(trade);
            // The print is merged only among held prints of its own eligibility class, so
            // MergeTape's limit applies per class. The other classes are added back, and the
            // combined list is sorted newest first.
            var merged = MergeTape(other.Where(existing =>
                        TradePricePolicy.Eligibility(existing) == eligibility).ToArray(), trade)
                .Concat(other.Where(existing =>
                    TradePricePolicy.Eligibility(existing) != eligibility))
                .OrderByDescending(t => t.TimestampUtc).ToArray();
            slot.State = slot.State with { OtherOperations = merged, Tape = tape };
            if (publish) Publish(Recompute(trade.InstrumentKey, RuntimeRecomputeKind.Tape));
        }
        return true;
    }

    /// <summary>
    /// Merges one print into a tape held newest first, capped at MaxRuntimeTapePrintsPerInstrument.
    /// Prints are grouped by whole Unix second. An RtTradeVolume print in a second wins over
    /// every other source in that second. An incoming non-RtTradeVolume print for a second
    /// already held by one is dropped, and the current list comes back unchanged.
    /// </summary>
    private static IReadOnlyList<TradePrint> MergeTape(IReadOnlyList<TradePrint> current, TradePrint trade)
    {
        var second = trade.TimestampUtc.ToUnixTimeSeconds();
        var incomingIsExchangeConfirmed = trade.Source == MarketTradeSource.RtTradeVolume;
        // Once IBKR has corroborated a second, any unqualified or local-only print for that
        // same second is an approximate duplicate. Discard it on arrival; do not keep a
        // transient row that can visibly disappear when a later retained tick arrives.
        if (!incomingIsExchangeConfirmed && current.Any(t =>
                t.Source == MarketTradeSource.RtTradeVolume &&
                t.TimestampUtc.ToUnixTimeSeconds() == second))
            return current;

        // Walks the newest-first list, dropping any copy of the incoming print, and inserts it
        // before the first print that is not newer.
        var merged = new List<TradePrint>(Math.Min(current.Count + 1, MaxRuntimeTapePrintsPerInstrument));
        var inserted = false;
        foreach (var existing in current)
        {
            if (IsSameTrade(existing, trade)) continue;
            // An RtTradeVolume print evicts the other-source prints of its own second. This is
            // the reverse of the early return above.
            if (incomingIsExchangeConfirmed &&
                existing.Source != MarketTradeSource.RtTradeVolume &&
                existing.TimestampUtc.ToUnixTimeSeconds() == second) continue;

            // Ties go in front. For example, a print at 10:00:03 entering a tape of 10:00:05 and
            // 10:00:02 goes between them.
            if (!inserted && trade.TimestampUtc >= existing.TimestampUtc)
            {
                merged.Add(trade);
                inserted = true;
            }
            if (merged.Count < MaxRuntimeTapePrintsPerInstrument) merged.Add(existing);
        }
        // A print older than every held print, or a print for an empty tape, is appended at the
        // end if the limit allows.
        if (!inserted && merged.Count < MaxRuntimeTapePrintsPerInstrument) merged.Add(trade);
        return merged.ToArray();
    }

    /// <summary>
    /// When both prints have an ObservationId, only the ids are compared. Otherwise timestamp,
    /// price, size and exchange must all match, with the exchange compared without regard to case.
    /// </summary>
    private static bool IsSameTrade(TradePrint existing, TradePrint trade) =>
        existing.ObservationId is not null && trade.ObservationId is not null
            ? existing.ObservationId == trade.ObservationId
            : existing.TimestampUtc == trade.TimestampUtc && existing.Price == trade.Price &&
              existing.Size == trade.Size && existing.Exchange.Equals(trade.Exchange, StringComparison.OrdinalIgnoreCase);
}
