/*
 * Turns a stream of per-instrument quote snapshots into audio cues: short sounds for book,
 * price-extreme and market-trigger changes, and spoken prices either on change or on a timer. Each
 * Observe call compares the new snapshot with the one stored for the same instrument key, adds
 * cues that pass freshness, preference and rate-limit checks, then stores the new snapshot as the
 * baseline for the next call. GetDueTimerCues is polled separately for timer speech and shares the
 * last-speech timestamps with realtime speech, so the two modes pace each other. Trade, bell and
 * test methods build one-off cues straight from the current settings.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// Keeps per-instrument history and rate-limit timestamps behind one lock, so public methods that
/// read or write that state go through _sync.
/// </summary>
public sealed class AudioCueCoordinator
{
    /// <summary>שינויי שוק מעבר לגיל הסף אינם ממצאים נוכחיים וחייבים להשתיק צליל.</summary>
    private static readonly TimeSpan MaximumMarketAge = TimeSpan.FromSeconds(30);
    /// <summary>Event audio generated in the same poll waves must remain individually audible.</summary>
    private static readonly TimeSpan SoundMinimumInterval = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Turns an instrument state into the text to speak; a null constructor argument gets a default
    /// instance.
    /// </summary>
    private readonly PriceSpeechFormatter _formatter;
    private readonly object _sync = new();
    /// <summary>
    /// Last snapshot seen per instrument key; the next Observe call diffs against it. Keys compare
    /// case-insensitively, so "abc" and "ABC" share history.
    /// </summary>
    private readonly Dictionary<string, InstrumentRuntimeState> _previousStates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Market-trigger readings stored alongside _previousStates; both are written together, so a
    /// stored state always has a matching trigger reading.
    /// </summary>
    private readonly Dictionary<string, MarketTriggerActivity> _previousMarketTriggers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Shared by realtime and timer speech: a cue from either mode restarts the interval for both.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastSpeechUtc = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Whole-number part last spoken in RoundedOnly mode, used to skip repeats.
    /// </summary>
    private readonly Dictionary<string, decimal> _lastRoundedSpeech = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last play time per rate-limit key; keys combine instrument and cue kind, with a "global:"
    /// prefix for market-trigger sounds.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastSoundUtc = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Defaults apply until ApplySettings runs.
    /// </summary>
    private WorkspaceAudioSettings _settings = new();

    public AudioCueCoordinator(PriceSpeechFormatter? formatter = null)
    {
        _formatter = formatter ?? new PriceSpeechFormatter();
    }

    public void ApplySettings(WorkspaceAudioSettings settings)
    {
        lock (_sync)
        {
            // Settings are normalized once here, so the cue builders read _settings without
            // further checks.
            _settings = settings.Normalize();
        }
    }

    public IReadOnlyList<AudioCue> Observe(InstrumentRuntimeState state, DateTimeOffset nowUtc)
    {
        lock (_sync)
        {
            return ObserveCore(state, nowUtc);
        }
    }

    private IReadOnlyList<AudioCue> ObserveCore(InstrumentRuntimeState state, DateTimeOffset nowUtc)
    {
        var cues = new List<AudioCue>();
        var key = state.Instrument.StableKey;
        if (!_settings.Enabled)
        {
            // While audio is off the baselines still advance, so re-enabling compares against the
            // latest state and does not replay changes that happened while muted.
            _previousStates[key] = state;
            _previousMarketTriggers[key] = MarketTriggerObservation.Read(state, nowUtc);
            return cues;
        }

        var hasPrevious = _previousStates.TryGetValue(key, out var previous);
        var currentMarketTrigger = MarketTriggerObservation.Read(state, nowUtc);
        var previousMarketTrigger = _previousMarketTriggers.TryGetValue(key, out var observedMarketTrigger)
            ? observedMarketTrigger
            : default;
        // Market-trigger cues need a stored reading; the first observation of an instrument only
        // records a baseline.
        if (hasPrevious) AddMarketEventCues(cues, previousMarketTrigger, currentMarketTrigger, state, nowUtc);
        // Book sounds are not gated by IsFresh, because AddBookSoundCues runs its own,
        // per-component freshness checks.
        AddBookSoundCues(cues, previous, state, nowUtc);
        // Extreme and speech cues need a live, subscribed quote with a positive last price no
        // older than MaximumMarketAge.
        if (IsFresh(state, nowUtc))
        {
            AddExtremeSoundCues(cues, previous, state, nowUtc);
            AddRealtimeSpeechCue(cues, previous, state, nowUtc);
        }

        // Baselines are replaced only after all cues are built, because each Add method compares
        // against the old values.
        _previousStates[key] = state;
        _previousMarketTriggers[key] = currentMarketTrigger;
        return cues;
    }

    public IReadOnlyList<AudioCue> GetDueTimerCues(IEnumerable<InstrumentRuntimeState> states, DateTimeOffset nowUtc)
    {
        lock (_sync)
        {
            return GetDueTimerCuesCore(states, nowUtc);
        }
    }

    private IReadOnlyList<AudioCue> GetDueTimerCuesCore(IEnumerable<InstrumentRuntimeState> states, DateTimeOffset nowUtc)
    {
        if (!_settings.Enabled) return [];
        var cues = new List<AudioCue>();
        foreach (var state in states)
        {
            var voice = state.Preferences.Audio.Voice;
            // Only instruments in Timer mode with a fresh quote are eligible.
            if (voice.Mode != QuoteVoiceMode.Timer || !IsFresh(state, nowUtc)) continue;
            // TimerSeconds is clamped to 1..3600, so 0 becomes a 1-second interval and 5000
            // becomes one hour.
            var interval = TimeSpan.FromSeconds(Math.Clamp(voice.TimerSeconds, 1, 3600));
            // Example: last speech at 10:00:00 with a 5-second timer stays silent at 10:00:03 and
            // speaks at 10:00:05.
            if (_lastSpeechUtc.TryGetValue(state.Instrument.StableKey, out var last) && nowUtc - last < interval) continue;
            AddSpeechCue(cues, state, nowUtc);
        }

        return cues;
    }

    public AudioCue? CreateTestSpeechCue(InstrumentRuntimeState state, DateTimeOffset nowUtc)
    {
        var lastText = _formatter.Format(state);
        // When the formatter returns no text, a fixed sample phrase is used so the selected voice
        // can still be previewed.
        if (string.IsNullOrWhiteSpace(lastText)) lastText = "trois cent soixante-sept virgule neuf cinq un";
        return new AudioCue
        {
            Kind = AudioCueKind.TestSpeech,
            InstrumentKey = state.Instrument.StableKey,
            DisplaySymbol = state.Instrument.DisplaySymbol,
            SpeechText = lastText,
            VoiceId = ResolveVoiceId(state.Preferences.Audio.Voice),
            Volume = _settings.Volume,
            TimestampUtc = nowUtc
        };
    }

    public AudioCue? CreateTestSoundCue(InstrumentRuntimeState state, AudioCueKind kind, DateTimeOffset nowUtc)
    {
        var preferences = state.Preferences.Audio.Sounds;
        // Only the four per-instrument sound kinds map to a path; any other kind yields null.
        var path = kind switch
        {
            AudioCueKind.PriceMove => preferences.PriceMovePath,
            AudioCueKind.QuantityMove => preferences.QuantityMovePath,
            AudioCueKind.NewHigh => preferences.NewHighPath,
            AudioCueKind.NewLow => preferences.NewLowPath,
            _ => null
        };
        if (string.IsNullOrWhiteSpace(path)) return null;
        return new AudioCue
        {
            Kind = AudioCueKind.TestSound,
            InstrumentKey = state.Instrument.StableKey,
            DisplaySymbol = state.Instrument.DisplaySymbol,
            SoundPath = path,
            Volume = _settings.Volume,
            TimestampUtc = nowUtc
        };
    }

    public AudioCue? CreateMarketBellCue(DateTimeOffset nowUtc)
    {
        // The bell plays only when audio and the bell are enabled and a sound path is set.
        if (!_settings.Enabled || !_settings.MarketBellEnabled || string.IsNullOrWhiteSpace(_settings.MarketBellSoundPath))
            return null;
        return new AudioCue
        {
            Kind = AudioCueKind.MarketBell,
            SoundPath = _settings.MarketBellSoundPath,
            Volume = _settings.Volume,
            TimestampUtc = nowUtc
        };
    }

    public AudioCue? CreateTradeEntryCue(ResolvedInstrument instrument, DateTimeOffset nowUtc)
    {
        lock (_sync)
        {
            if (!_settings.Enabled || !_settings.TradeSoundsEnabled || string.IsNullOrWhiteSpace(_settings.TradeEntrySoundPath))
                return null;
            return new AudioCue
            {
                Kind = AudioCueKind.TradeEntry,
                InstrumentKey = instrument.StableKey,
                DisplaySymbol = instrument.DisplaySymbol,
                SoundPath = _settings.TradeEntrySoundPath,
                Volume = _settings.Volume,
                TimestampUtc = nowUtc
            };
        }
    }

    public AudioCue? CreateTradeExitCue(CompletedTradeClosure closure, DateTimeOffset nowUtc)
    {
        lock (_sync)
        {
            // A net profit of exactly zero counts as a win and picks the win sound.
            var profitable = closure.NetProfit >= 0;
            var path = profitable ? _settings.TradeExitWinSoundPath : _settings.TradeExitLossSoundPath;
            // The path is chosen before the enable checks, but any failed check returns null.
            if (!_settings.Enabled || !_settings.TradeSoundsEnabled || string.IsNullOrWhiteSpace(path))
                return null;
            return new AudioCue
            {
                Kind = profitable ? AudioCueKind.TradeExitWin : AudioCueKind.TradeExitLoss,
                InstrumentKey = closure.Instrument.StableKey,
                DisplaySymbol = closure.Instrument.DisplaySymbol,
                SoundPath = path,
                Volume = _settings.Volume,
                TimestampUtc = nowUtc
            };
        }
    }

    /// <summary>Builds a preview without updating previous-state trackers or rate-limit state.</summary>
    public AudioCue? CreateTestWorkspaceSoundCue(AudioCueKind kind, DateTimeOffset nowUtc)
    {
        lock (_sync)
        {
            // Only workspace-level kinds map to a path; per-instrument kinds return null here.
            var path = kind switch
            {
                AudioCueKind.MarketEvent => _settings.MarketEventSoundPath,
                AudioCueKind.MarketAlert => _settings.MarketAlertSoundPath,
                AudioCueKind.MarketBell => _settings.MarketBellSoundPath,
                AudioCueKind.TradeEntry => _settings.TradeEntrySoundPath,
                AudioCueKind.TradeExitWin => _settings.TradeExitWinSoundPath,
                AudioCueKind.TradeExitLoss => _settings.TradeExitLossSoundPath,
                _ => null
            };
            if (string.IsNullOrWhiteSpace(path)) return null;
            return new AudioCue
            {
                Kind = AudioCueKind.TestSound,
                SoundPath = path,
                Volume = _settings.Volume,
                TimestampUtc = nowUtc
            };
        }
    }

    /// <summary>
    /// The quote's own FeedState takes precedence and the instrument's status state is used only
    /// when it is null; either way it must be Live.
    /// </summary>
    private static bool IsFresh(InstrumentRuntimeState state, DateTimeOffset now)
        => state.IsSubscribed && !state.IsStale &&
           state.Quote is { Last: > 0 } quote &&
           QuoteFreshness.Last(quote, now, MaximumMarketAge) &&
           (quote.FeedState ?? state.QuoteStatus.State) == InstrumentFeedStateKind.Live;

    private void AddBookSoundCues(
        List<AudioCue> cues,
        InstrumentRuntimeState? previous,
        InstrumentRuntimeState state,
        DateTimeOffset nowUtc)
    {
        // Both snapshots must be subscribed and Live, the current one not stale and its quote
        // timestamp within MaximumMarketAge, or no book sound is considered.
        if (previous?.Quote is not { } old ||
            state.Quote is not { } current ||
            !previous.IsSubscribed ||
            !state.IsSubscribed ||
            state.IsStale ||
            (old.FeedState ?? previous.QuoteStatus.State) != InstrumentFeedStateKind.Live ||
            (current.FeedState ?? state.QuoteStatus.State) != InstrumentFeedStateKind.Live ||
            !QuoteFreshness.Fresh(current.TimestampUtc, nowUtc, MaximumMarketAge))
            return;

        // Per-component timestamps let a side count as moved only if that side was itself updated
        // recently; without them the whole quote's timestamp is used.
        var timestamps = current.Components;
        var preferences = state.Preferences.Audio.Sounds;
        // A move on either bid or ask is enough, and at most one PriceMove cue is added per call.
        if (preferences.PriceMoveEnabled &&
            (BookComponentMoved(old.Bid, current.Bid, timestamps is null ? current.TimestampUtc : timestamps.Bid, nowUtc) ||
             BookComponentMoved(old.Ask, current.Ask, timestamps is null ? current.TimestampUtc : timestamps.Ask, nowUtc)))
            AddSoundCue(cues, state, AudioCueKind.PriceMove, preferences.PriceMovePath, nowUtc);
        // Sizes are checked the same way, producing at most one QuantityMove cue.
        if (preferences.QuantityMoveEnabled &&
            (BookComponentMoved(old.BidSize, current.BidSize, timestamps is null ? current.TimestampUtc : timestamps.BidSize, nowUtc) ||
             BookComponentMoved(old.AskSize, current.AskSize, timestamps is null ? current.TimestampUtc : timestamps.AskSize, nowUtc)))
            AddSoundCue(cues, state, AudioCueKind.QuantityMove, preferences.QuantityMovePath, nowUtc);
    }

    /// <summary>
    /// A move needs a positive old value, a different positive new value and a fresh timestamp.
    /// Example: bid 100.5 to 100.6 counts; 0 to 100 (first fill) and 100 to 0 (cleared) do not.
    /// </summary>
    private static bool BookComponentMoved(
        decimal previous,
        decimal current,
        DateTimeOffset? observedAt,
        DateTimeOffset nowUtc)
        => previous > 0 && HasChanged(previous, current) && QuoteFreshness.Fresh(observedAt, nowUtc, MaximumMarketAge);

    private void AddExtremeSoundCues(
        List<AudioCue> cues,
        InstrumentRuntimeState? previous,
        InstrumentRuntimeState state,
        DateTimeOffset nowUtc)
    {
        // With no previous quote there is no revision to compare, so the first observation never
        // sounds.
        if (previous?.Quote is null || state.Quote is null) return;
        var preferences = state.Preferences.Audio.Sounds;
        // Revision counters are compared rather than prices, so each new high recorded since the
        // last snapshot sounds once, even if the price is unchanged.
        if (preferences.NewHighEnabled &&
            previous.Indicators.NewHighRevision < state.Indicators.NewHighRevision)
            AddSoundCue(cues, state, AudioCueKind.NewHigh, preferences.NewHighPath, nowUtc);
        if (preferences.NewLowEnabled &&
            previous.Indicators.NewLowRevision < state.Indicators.NewLowRevision)
            AddSoundCue(cues, state, AudioCueKind.NewLow, preferences.NewLowPath, nowUtc);
    }

    private void AddRealtimeSpeechCue(
        List<AudioCue> cues,
        InstrumentRuntimeState? previous,
        InstrumentRuntimeState state,
        DateTimeOffset nowUtc)
    {
        // The previous snapshot must have been a live, subscribed quote with a positive last
        // price; otherwise a first or recovering price would be spoken as a change.
        if (state.Quote is not { } current ||
            previous?.Quote is not { Last: > 0 } old ||
            !previous.IsSubscribed ||
            (old.FeedState ?? previous.QuoteStatus.State) != InstrumentFeedStateKind.Live)
            return;

        var voice = state.Preferences.Audio.Voice;
        // Speech fires only when the last price changed to a positive value; Timer mode is handled
        // by GetDueTimerCues.
        if (voice.Mode is QuoteVoiceMode.None or QuoteVoiceMode.Timer || !HasChanged(old.Last, current.Last))
            return;
        // RoundedOnly mode: announce only when the whole-number part changes.
        if (voice.Mode == QuoteVoiceMode.RoundedOnly)
        {
            // Truncation drops the fraction: 367.95 and 367.40 both give 367 and stay silent,
            // while 368.10 gives 368 and is spoken.
            var rounded = decimal.Truncate(current.Last);
            if (_lastRoundedSpeech.TryGetValue(state.Instrument.StableKey, out var last) && last == rounded)
                return;
            _lastRoundedSpeech[state.Instrument.StableKey] = rounded;
        }

        // MinimumIntervalMs is clamped to 250..60000 milliseconds, so very small settings still
        // space speech at least 250 ms apart.
        var interval = TimeSpan.FromMilliseconds(Math.Clamp(voice.MinimumIntervalMs, 250, 60000));
        if (_lastSpeechUtc.TryGetValue(state.Instrument.StableKey, out var lastSpeech) &&
            nowUtc - lastSpeech < interval)
            return;
        AddSpeechCue(cues, state, nowUtc);
    }

    private void AddMarketEventCues(
        List<AudioCue> cues,
        MarketTriggerActivity previous,
        MarketTriggerActivity current,
        InstrumentRuntimeState state,
        DateTimeOffset nowUtc)
    {
        // A book event fires on its rising edge only when no book alert is active at the same
        // time, so an alert does not also produce the event sound. Tape events fire whenever a
        // fresh reading carries a higher revision.
        if (_settings.MarketEventsEnabled &&
            (BecameActive(previous.BookEvent, current.BookEvent && !current.BookAlert) ||
             (current.TapeEventFresh && current.TapeEventRevision > previous.TapeEventRevision)))
            AddGlobalSoundCue(cues, state, AudioCueKind.MarketEvent, _settings.MarketEventSoundPath, nowUtc);

        // Book and spread alerts fire on their rising edges; a condition that stays active sounds
        // only once until it clears.
        if (_settings.MarketAlertsEnabled &&
            (BecameActive(previous.BookAlert, current.BookAlert) ||
             BecameActive(previous.SpreadAlert, current.SpreadAlert) ||
             (current.TapeAlertFresh && current.TapeAlertRevision > previous.TapeAlertRevision)))
            AddGlobalSoundCue(cues, state, AudioCueKind.MarketAlert, _settings.MarketAlertSoundPath, nowUtc);
    }

    private void AddSpeechCue(List<AudioCue> cues, InstrumentRuntimeState state, DateTimeOffset nowUtc)
    {
        var text = _formatter.Format(state);
        // Empty text adds nothing and leaves the last-speech time unchanged, so the interval is
        // not used up.
        if (string.IsNullOrWhiteSpace(text)) return;
        _lastSpeechUtc[state.Instrument.StableKey] = nowUtc;
        cues.Add(new AudioCue
        {
            Kind = AudioCueKind.Speech,
            InstrumentKey = state.Instrument.StableKey,
            DisplaySymbol = state.Instrument.DisplaySymbol,
            SpeechText = text,
            VoiceId = ResolveVoiceId(state.Preferences.Audio.Voice),
            Volume = _settings.Volume,
            TimestampUtc = nowUtc
        });
    }

    private void AddSoundCue(
        List<AudioCue> cues,
        InstrumentRuntimeState state,
        AudioCueKind kind,
        string path,
        DateTimeOffset nowUtc)
    {
        // A blank path disables the sound without touching the rate-limit state.
        if (string.IsNullOrWhiteSpace(path)) return;
        // Same-kind sounds for different instruments must remain independent, while
        // bursts for one instrument are rate-limited to avoid a deafening loop.
        var rateLimitKey = $"{state.Instrument.StableKey}:{kind}";
        // Example: a PriceMove at t=0 ms blocks another PriceMove for the same instrument at t=100
        // ms but allows one at t=300 ms. A suppressed cue does not update the timestamp, so the
        // window is measured from the last cue actually played.
        if (_lastSoundUtc.TryGetValue(rateLimitKey, out var previous) && nowUtc - previous < SoundMinimumInterval)
            return;
        _lastSoundUtc[rateLimitKey] = nowUtc;
        cues.Add(new AudioCue
        {
            Kind = kind,
            InstrumentKey = state.Instrument.StableKey,
            DisplaySymbol = state.Instrument.DisplaySymbol,
            SoundPath = path,
            Volume = _settings.Volume,
            TimestampUtc = nowUtc
        });
    }

    private void AddGlobalSoundCue(
        List<AudioCue> cues,
        InstrumentRuntimeState state,
        AudioCueKind kind,
        string path,
        DateTimeOffset nowUtc)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // The "global:" prefix keeps market-trigger limits apart from per-instrument sound limits
        // that share the dictionary.
        var rateLimitKey = $"global:{state.Instrument.StableKey}:{kind}";
        if (_lastSoundUtc.TryGetValue(rateLimitKey, out var previous) && nowUtc - previous < SoundMinimumInterval)
            return;
        _lastSoundUtc[rateLimitKey] = nowUtc;
        cues.Add(new AudioCue
        {
            Kind = kind,
            InstrumentKey = state.Instrument.StableKey,
            DisplaySymbol = state.Instrument.DisplaySymbol,
            SoundPath = path,
            Volume = _settings.Volume,
            TimestampUtc = nowUtc
        });
    }

    /// <summary>
    /// A blank per-instrument voice falls back to the workspace default, which may itself be null.
    /// </summary>
    private string? ResolveVoiceId(QuoteVoicePreferences voice)
        => string.IsNullOrWhiteSpace(voice.VoiceId) ? _settings.DefaultVoiceId : voice.VoiceId;

    /// <summary>
    /// A change only counts when the new value is positive, so a drop to zero is treated as missing
    /// data.
    /// </summary>
    private static bool HasChanged(decimal left, decimal right) => left != right && right > 0;

    /// <summary>
    /// True only on a false-to-true edge.
    /// </summary>
    private static bool BecameActive(bool previous, bool current) => !previous && current;
}
