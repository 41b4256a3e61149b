/*
 * Turns a stream of replay events into a scan of market opportunities for stocks and for a pair of
 * futures contracts, one from the FCE family and one from the YM family. Each event advances a
 * private clock and is applied to an InstrumentRuntimeCoordinator. It is then passed, with a
 * sequence number, to two evaluators: FutureTrendBlockSignals for the resolved pair and
 * AutoTradeReplaySignals for the stock relative-trend rules. Snapshot combines the runtime states,
 * quote freshness, session calendars, halt states and the latest decisions into states, reasons
 * and blockers. Every non-context event calls NotifyReady, which counts each distinct Ready signal
 * only once. A reconnect in SetSession or a new exchange day resets the shared state, and
 * ResolvePair or RebuildAuto recreate the evaluators whenever the pair or instrument set changes.
 */
using System.Security.Cryptography;
using System.Text;
using DorneRa.Application.Coordinators;
using DorneRa.Domain;
namespace DorneRa.Application.Services;
/// <summary>Passive FCE/YM FTF block plus FR/US relative-trend scanner over live, signed replay.</summary>
public sealed class MarketOpportunityEngine
{
    /// <summary>
    /// Not readonly because SetSession replaces the coordinator with a fresh one on every
    /// reconnect.
    /// </summary>
    InstrumentRuntimeCoordinator _runtime;
    /// <summary>
    /// Shared with the coordinator as its TimeProvider. OnEvent only moves it forward, and
    /// FlushDeferredRecomputes rewinds it temporarily.
    /// </summary>
    readonly Clock _clock = new();
    readonly bool _deferHistoricalRecompute;
    /// <summary>
    /// Passed to RecordedMarketProjection.Apply with each event. RuntimeStates hides any instrument
    /// key it contains.
    /// </summary>
    readonly HashSet<string> _removed=new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps an instrument key, or "ftf", to the last signal id counted, so a repeated Ready signal
    /// is not counted twice. It is cleared on a new exchange day and on reconnect.
    /// </summary>
    readonly Dictionary<string,string> _notified=new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last feed state seen on a quote event for each instrument. RuntimeStates uses it to override
    /// the quote's FeedState, and Fresh requires it to be Live, treating a missing entry as
    /// Inactive.
    /// </summary>
    readonly Dictionary<string,InstrumentFeedStateKind> _observedQuoteModes=new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// (instrument, bar time) pairs already seen as non-context historical realtime bars during the
    /// current exchange day.
    /// </summary>
    readonly HashSet<(string Key,DateTimeOffset Time)> _liveBars=[];
    /// <summary>
    /// Source of the first bar seen for a key, kept until a second bar with the same key arrives.
    /// </summary>
    readonly Dictionary<(string Key,DateTimeOffset Time),MarketTradeSource> _pairedLiveBars=new();
    MarketScanSettings _settings;
    FutureTrendBlockSignals? _ftf;
    AutoTradeReplaySignals? _auto;
    AutoTradeDecision? _autoDecision;
    FutureTrendDecision? _ftfDecision;
    string _sourceKey="",_benchmarkKey="";
    BrokerSessionSnapshot _session=new();
    /// <summary>
    /// _sequence numbers the events given to the evaluators, _revision increases on every visible
    /// change, _readyTransitions counts notifications and _day holds the exchange day of the last
    /// event.
    /// </summary>
    long _sequence,_revision,_readyTransitions;DateOnly? _day;string _lastNotification="";
    /// <summary>
    /// Settings are validated before anything is built. The first RebuildAuto runs with empty
    /// source and benchmark keys.
    /// </summary>
    public MarketOpportunityEngine(MarketScanSettings? settings=null,bool deferHistoricalRecompute=false){_settings=Validate(settings??new());_deferHistoricalRecompute=deferHistoricalRecompute;_runtime=NewRuntime();RebuildAuto();}
    /// <summary>
    /// Each incarnation shares the same clock and keeps the deferred-recompute setting.
    /// </summary>
    InstrumentRuntimeCoordinator NewRuntime()=>new(_clock,false,false){DeferHistoricalRecompute=_deferHistoricalRecompute};

    /// <summary>
    /// Runs each queued recompute with the clock set to that recompute's availability time, so it
    /// sees the time it was due rather than the latest event time.
    /// </summary>
    void FlushDeferredRecomputes()
    {
        if(!_runtime.HasDeferredRecomputes)return;
        DateTimeOffset originalNow=_clock.UtcNow;
        try
        {
            foreach((string key,DateTimeOffset availableAt) in _runtime.TakeDeferredRecomputes())
            {
                _clock.UtcNow=availableAt;
                _runtime.RecomputeDeferred(key);
            }
        }
        finally{_clock.UtcNow=originalNow;}
    }
    /// <summary>
    /// Rejects a non-positive notional, a quote age outside 1–3600 s, a last-trade age outside
    /// 1–3600 s and a bar wait outside 1–10 s; a null optional age or wait passes. For example, a
    /// quote age of 0 or a bar wait of 11 throws. An unknown zone id throws from
    /// FindSystemTimeZoneById. The result is a copy with both keys trimmed.
    /// </summary>
    public static MarketScanSettings Validate(MarketScanSettings settings)
    {
        if(settings.LiquidityNotional<=0||settings.MaximumQuoteAgeSeconds is<1 or>3600||settings.MaximumLastTradeAgeSeconds is (<1 or>3600)||settings.StockBarWaitSeconds is (<1 or>10)||string.IsNullOrWhiteSpace(settings.TradingTimeZoneId))throw new ArgumentException("Invalid market scan settings.");TimeZoneInfo.FindSystemTimeZoneById(settings.TradingTimeZoneId);return settings with{SourceKey=settings.SourceKey.Trim(),BenchmarkKey=settings.BenchmarkKey.Trim()};}
    /// <summary>
    /// Forces ResolvePair to rebuild the evaluators even when the pair is unchanged, so the new
    /// settings take effect.
    /// </summary>
    public void Configure(MarketScanSettings settings){_settings=Validate(settings);ResolvePair(true);_revision++;}
    /// <summary>
    /// Treats a session as new only when the state is Connected and the connection time, host, port
    /// or client id differs. A plain disconnect keeps all state.
    /// </summary>
    public void SetSession(BrokerSessionSnapshot session)
    {
        if(session.State==BrokerConnectionState.Connected&&(_session.ConnectedAtUtc!=session.ConnectedAtUtc||_session.Host!=session.Host||_session.Port!=session.Port||_session.ClientId!=session.ClientId))
        {
            // A reconnect opens a new reception incarnation. Former live replies,
            // recovery inactivity, latches and triggers must not leak into or freeze it.
            _runtime=NewRuntime();
            _removed.Clear();
            _liveBars.Clear();
            _pairedLiveBars.Clear();
            _observedQuoteModes.Clear();
            _sourceKey=_benchmarkKey="";
            _ftf=null;_auto=null;_autoDecision = null;_ftfDecision = null;
            _notified.Clear();_day=null;
        }
        // Always stored, so Fresh compares quote stamps against the latest connection time.
        _session=session;_revision++;
    }
    public void OnEvent(ReplayEvent item)
    {
        // Events of any other kind are ignored without touching the clock.
        if(item.Kind is not(ReplayEventKind.Quote or ReplayEventKind.RealtimeBar or ReplayEventKind.Instrument or ReplayEventKind.HistoricalRealtimeBar or ReplayEventKind.TradePrint))return;
        if(item.AvailableAtUtc==default)throw new InvalidDataException("Market observation requires its reception time.");
        // The clock never moves backward; a late event is processed at the current, later time.
        _clock.UtcNow=item.AvailableAtUtc>_clock.UtcNow?item.AvailableAtUtc:_clock.UtcNow;
        // The exchange day comes from the trading time zone. For example, in a zone at UTC+2,
        // 22:30 UTC falls on the next calendar day.
        DateTimeOffset exchange=TimeZoneInfo.ConvertTime(_clock.UtcNow,TimeZoneInfo.FindSystemTimeZoneById(_settings.TradingTimeZoneId));DateOnly exchangeDay=DateOnly.FromDateTime(exchange.DateTime);
        bool newDay=_day!=exchangeDay;
        // Also true for the first event, because _day starts as null. Bar pairing, notification
        // dedup, evaluator progress and both decisions start over for the new day.
        if(newDay){_day=exchangeDay;_liveBars.Clear();_pairedLiveBars.Clear();_notified.Clear();_ftf?.Reset();_auto?.Reset();_ftfDecision=null;_autoDecision=null;}
        // The first non-context sighting of a bar key records its source. On a second sighting,
        // when a bar wait is configured and exactly one of the two sources is Midpoint, the bar
        // becomes a context RealtimeBar. A third sighting finds no pending entry and leaves the
        // event unchanged.
        if(item.Kind==ReplayEventKind.HistoricalRealtimeBar&&!item.IsContext&&item.Bar is{} historicalBar)
        {
            var key=(item.InstrumentKey,historicalBar.TimestampUtc);
            if(_liveBars.Add(key))
                _pairedLiveBars[key]=historicalBar.Source;
            else if(_settings.StockBarWaitSeconds!=null&&_pairedLiveBars.Remove(key,out MarketTradeSource firstSource)&&firstSource!=historicalBar.Source&&(firstSource==MarketTradeSource.Midpoint||historicalBar.Source==MarketTradeSource.Midpoint))
                item=item with{Kind=ReplayEventKind.RealtimeBar,IsContext=true};
        }
        // Realtime bars skip the flush; every other kind flushes queued recomputes before being
        // applied.
        if(item.Kind!=ReplayEventKind.RealtimeBar)FlushDeferredRecomputes();
        // Read before Apply overwrites the state, so a changed instrument definition can be
        // detected below.
        ResolvedInstrument? existingDefinition=item.Kind==ReplayEventKind.Instrument?_runtime.GetState(item.InstrumentKey)?.Instrument:null;
        RecordedMarketProjection.Apply(_runtime,_removed,item);
        // Records the feed state after Apply: the quote's own state, else the runtime's quote
        // status, else Inactive.
        if(item.Quote is{} observedQuote)
            _observedQuoteModes[item.InstrumentKey]=observedQuote.FeedState??_runtime.GetState(item.InstrumentKey)?.QuoteStatus.State??InstrumentFeedStateKind.Inactive;
        // A true result means ResolvePair has already rebuilt both evaluators for this event.
        bool paired=ResolvePair();
        // Covers the period after a reconnect, which sets the evaluator to null.
        if(_auto==null)RebuildAuto();
        // If the pair was not just rebuilt, a new day or a changed or no-longer-present instrument
        // definition still forces a rebuild so the evaluator's instrument list stays current.
        if(newDay && !paired && _auto!=null)RebuildAuto();
        else if(item.Kind==ReplayEventKind.Instrument&&!paired&&_auto!=null&&(existingDefinition!=item.Definition?.Instrument||item.Definition?.RuntimeStatus is{IsPresent:false}))RebuildAuto();
        // The sequence number is assigned after any rebuild, and context events consume numbers
        // too.
        var states=RuntimeStates();var due=item with{Sequence=++_sequence};
        // The futures entry gate only checks the connection state; a capture pause does not block
        // it here. A non-null result replaces the stored decision.
        var ftfShadow=_ftf?.OnEvent(due,new FutureTrendEntryGate{FeedAlive=_session.State==BrokerConnectionState.Connected});if(ftfShadow!=null){_ftfDecision=ftfShadow;_revision++;}
        // No futures decision is shown while the block still waits for its benchmark endpoints.
        if(_ftf?.AwaitingBenchmark==true)_ftfDecision=null;
        var decision=_auto?.OnEvent(due,states,new AutoTradeGate(),_=>false);if(decision!=null){_autoDecision=decision;_revision++;}
        // A realtime bar that yields no decision clears the previous one, so a decision from an
        // earlier bar does not persist.
        if(item.Kind==ReplayEventKind.RealtimeBar&&decision==null)_autoDecision=null;
        // Context events never notify. The snapshot uses the event's own reception time, which can
        // be earlier than the clock.
        if(!item.IsContext)NotifyReady(Snapshot(item.AvailableAtUtc));
    }
    /// <summary>
    /// Returns true only when the chosen pair changed or force is set, after rebuilding both
    /// evaluators.
    /// </summary>
    bool ResolvePair(bool force=false)
    {
        var instruments=RuntimeStates().Select(s=>s.Instrument).ToArray();
        string Choose(string selected,Func<ResolvedInstrument,bool> family){
            ResolvedInstrument[] all=instruments.Where(family).ToArray();
            // A configured key counts only if exactly one instrument of the family matches it,
            // ignoring case. With no key configured, the family must contain exactly one
            // instrument; two FCE contracts therefore give an empty source.
            if(selected.Length>0)return all.Count(i=>i.StableKey.Equals(selected,StringComparison.OrdinalIgnoreCase))==1?selected:"";
            return all.Length==1?all[0].StableKey:"";
        }
        string source=Choose(_settings.SourceKey,FutureTrendContractPairResolver.IsFceFamily);string benchmark=Choose(_settings.BenchmarkKey,FutureTrendContractPairResolver.IsYmFamily);
        if(!force&&source==_sourceKey&&benchmark==_benchmarkKey)return false;
        _sourceKey=source;_benchmarkKey=benchmark;_ftfDecision=null;
        // The futures evaluator exists only when both legs resolve. Its five-second span matches
        // the 5 s benchmark reception window quoted in Snapshot's messages.
        _ftf=source.Length>0&&benchmark.Length>0?new FutureTrendBlockSignals(source,benchmark,_settings.TradingTimeZoneId,new TimeOnly(8,0),new TimeOnly(21,50),null,TimeSpan.FromSeconds(5)):null;
        RebuildAuto();return true;
    }
    /// <summary>
    /// Flushes first, so the rebuilt evaluator sees current runtime states.
    /// </summary>
    void RebuildAuto()
    {
        FlushDeferredRecomputes();
        _autoDecision=null;
        _auto=null;
        // Only stock instruments present at this moment are enabled; a stock that appears later is
        // enabled at the next rebuild.
        var cfg=new BacktestConfiguration{SourceKey=_sourceKey,BenchmarkKey=_benchmarkKey,TradingTimeZoneId=_settings.TradingTimeZoneId,MaxQuoteAge=TimeSpan.FromSeconds(_settings.MaximumQuoteAgeSeconds),MaxLastTradeAge=_settings.MaximumLastTradeAgeSeconds is{} tradeAge?TimeSpan.FromSeconds(tradeAge):null,QuoteFreshness=_settings.QuoteFreshness,StockBarWait=_settings.StockBarWaitSeconds is{} barWait?TimeSpan.FromSeconds(barWait):null,AutoTrade=new(){NativePositionNotional=_settings.LiquidityNotional,EnabledInstrumentKeys=RuntimeStates().Where(s=>s.Instrument.SecurityType=="STK").Select(s=>s.Instrument.StableKey).ToArray()}};
        _auto=new(cfg,marketScan:true);var now=_clock.UtcNow;var currentStates=RuntimeStates();
        // Replays every current definition, then every stored bar ordered by time and then by
        // instrument key, all as context events stamped at the current clock time. The evaluator
        // warms up on existing history, and the decisions it returns are discarded.
        foreach(var st in currentStates)_auto.OnEvent(new(){Kind=ReplayEventKind.Instrument,AvailableAtUtc=now,IsContext=true,InstrumentKey=st.Instrument.StableKey,Definition=new(st.Instrument,st.Preferences,_runtime.GetBenchmarks(),false,null)},currentStates,new AutoTradeGate(),_=>false);
        foreach(var b in currentStates.SelectMany(s=>s.Bars).OrderBy(b=>b.TimestampUtc).ThenBy(b=>b.InstrumentKey,StringComparer.Ordinal))_auto.OnEvent(new(){Kind=ReplayEventKind.RealtimeBar,AvailableAtUtc=now,IsContext=true,InstrumentKey=b.InstrumentKey,Bar=b},currentStates,new AutoTradeGate(),_=>false);
    }
    /// <summary>
    /// Only changes state by flushing deferred recomputes; it can be called for any time, not only
    /// the clock's.
    /// </summary>
    public MarketOpportunitySnapshot Snapshot(DateTimeOffset now)
    {
        FlushDeferredRecomputes();
        // True once the benchmark wait has a deadline at or before the requested time.
        bool deadline=_ftf?.AwaitingBenchmark==true&&_ftf.BenchmarkDeadlineUtc!=null&&_ftf.BenchmarkDeadlineUtc<=now;
        var states=RuntimeStates();
        // A capture pause counts as disconnected for the scan.
        bool connected=_session.State==BrokerConnectionState.Connected&&_session.CapturePause==null;
        var fce=states.FirstOrDefault(s=>s.Instrument.StableKey==_sourceKey);
        var ym=states.FirstOrDefault(s=>s.Instrument.StableKey==_benchmarkKey);
        // The pair is usable only when both legs are fresh and open and neither reports a general
        // or unknown halt.
        bool marketFresh=connected&&Fresh(fce,now)&&Fresh(ym,now)&&fce!=null&&ym!=null&&
            MarketSessionEligibility.Resolve(fce.Instrument,now)==MarketSessionState.Open&&
            MarketSessionEligibility.Resolve(ym.Instrument,now)==MarketSessionState.Open&&
            fce.Quote?.HaltState is not TradingHaltState.GeneralHalt and not TradingHaltState.Unknown&&
            ym.Quote?.HaltState is not TradingHaltState.GeneralHalt and not TradingHaltState.Unknown;
        // Empty when no evaluator exists.
        var inputs=_auto?.ReadInputs(states,now)??[];
        var blockers=new List<MarketScanBlocker>();
        if(!connected)blockers.Add(new("session-unavailable","","Market session disconnected or paused"));
        if(fce==null||ym==null)blockers.Add(new("pair-missing","","Select an unambiguous FCE / YM pair"));
        foreach(var row in new[]{fce,ym}.OfType<InstrumentRuntimeState>()){
            var session=MarketSessionEligibility.Resolve(row.Instrument,now);
            if(session!=MarketSessionState.Open)blockers.Add(new("reference-session-unavailable",row.Instrument.StableKey,$"{row.Instrument.DisplaySymbol}: reference session {session}; no market signal"));
            if(!Fresh(row,now))blockers.Add(new("reference-stale",row.Instrument.StableKey,$"{row.Instrument.DisplaySymbol}: current live reference quote required"));
            // A missing trend anchor blocks only for the FCE leg.
            if(_auto?.ReadTrend(row,now)==null&&row==fce)blockers.Add(new("reference-anchor-missing",row.Instrument.StableKey,_auto?.DescribeAnchor(row.Instrument,now)??"Reference anchor unavailable"));
            if(row.Quote?.HaltState==TradingHaltState.GeneralHalt)blockers.Add(new("reference-halted",row.Instrument.StableKey,$"{row.Instrument.DisplaySymbol}: trading suspended"));
        }
        var auto=_autoDecision;
        // Added only when nothing else blocks, to explain a missing signal despite usable prices.
        if(auto?.Reason==AutoTradeDecisionReason.MissingMarketSignal&&blockers.Count==0)blockers.Add(new("regime-undetermined",_sourceKey,"Reference prices available; FR/US strategy regime not determined from the current market inputs"));
        var legacy=AutoTradeLegacySignalProjection.Project(auto==null?null:new(null,auto,null,null,StrategyObservationDisposition.NoSignal,[]));
        // Market and trend labels show "—" unless the pair is fresh.
        string market=marketFresh?legacy?.Market??"—":"—";
        string trend=marketFresh?legacy?.Trend??"—":"—";
        // Only stock instruments produce opportunity rows.
        var opportunities=states.Where(s=>s.Instrument.SecurityType=="STK").Select(state=>{
            var session=MarketSessionEligibility.Resolve(state.Instrument,now);
            var input=inputs.FirstOrDefault(i=>i.Instrument.StableKey==state.Instrument.StableKey);
            var selected=auto?.Candidates.FirstOrDefault(row=>row.Input.Instrument.StableKey==state.Instrument.StableKey);
            // A stock that is not a candidate shows Waiting when its session is open, otherwise
            // Excluded. Its reasons come first from the session, then from the blockers, then a
            // generic waiting text.
            if(selected==null)
            {
                return new MarketOpportunity(state.Instrument.StableKey,state.Instrument.DisplaySymbol,state.Instrument.Currency,
                    auto?.Direction??0,session==MarketSessionState.Open?MarketOpportunityState.Waiting:MarketOpportunityState.Excluded,false,null,null,null,
                    input?.RelativeStrength,null,session!=MarketSessionState.Open?
                        [session==MarketSessionState.Closed?"Market closed":"Regular-session calendar unavailable"]:blockers.Count>0?
                        blockers.Select(b=>b.Message).ToArray():["Waiting for the next live market evaluation"])
                {SessionState=session,CurrentInput=input,TrendEvidence=_auto?.TrendCoverage(state.Instrument)};
            }
            // Having no recent extreme or the wrong relative direction does not exclude a row;
            // such a row stays Waiting.
            var reasons=selected.Exclusions.Where(reason=>reason!=AutoTradeExclusion.NoRecentExtreme&&reason!=AutoTradeExclusion.WrongRelativeDirection)
                .Select(Words).ToList();
            bool ready=reasons.Count==0;
            // The trigger is the stock's latest extreme in the decision's direction. For example,
            // a trigger at 14:03:10 is Ready until 14:05:10 and Expired from then on.
            var trigger=_auto?.ExtremeAt(state.Instrument.StableKey,auto!.Direction);
            var validUntil=trigger?.AddMinutes(2);
            var currentState=reasons.Count>0?MarketOpportunityState.Excluded:MarketOpportunityState.Waiting;
            string? strategySignalId=null;
            if(ready&&!selected.Exclusions.Contains(AutoTradeExclusion.NoRecentExtreme)&&trigger!=null)
            {
                currentState=now<validUntil?MarketOpportunityState.Ready:MarketOpportunityState.Expired;
                // The id is derived from the trigger, so repeated snapshots of the same trigger
                // yield the same id for NotifyReady.
                strategySignalId=SignalId("autotrade-selection-v1",state.Instrument,auto.Direction,trigger.Value);
            }
            // A disconnected session, a stale pair, a stale or missing stock quote, or a general
            // halt overrides the state to Excluded.
            if(!connected||!marketFresh||!Fresh(state,now)||state.Quote is null||state.Quote.HaltState==TradingHaltState.GeneralHalt)
            {
                currentState=MarketOpportunityState.Excluded;
                reasons.Add(!connected?"Market session disconnected or paused":"Quote, market reference or halt state is unavailable / stale");
            }
            // Here auto is non-null because a candidate was found. Any market-gate result other
            // than Candidate or NoCandidate excludes the row.
            if(auto.Reason is not(AutoTradeDecisionReason.Candidate or AutoTradeDecisionReason.NoCandidate))
                {currentState=MarketOpportunityState.Excluded;reasons.Add("Market gate: "+auto.Reason);}
            if(currentState==MarketOpportunityState.Waiting)reasons.Add("Waiting for a new relative-trend extreme");
            if(input?.RelativeStrength==null)reasons.Add(_auto?.DescribeAnchor(state.Instrument,now)??"Stock anchor unavailable");
            if(state.Quote?.HaltState==TradingHaltState.Unknown)reasons.Add("Suspension status unavailable; signal blocked");
            if(!marketFresh)reasons.AddRange(blockers.Select(b=>b.Message));
            // A closed or unknown session overrides everything: the row is not ready, has no
            // signal id and lists the session reason first.
            if(session!=MarketSessionState.Open)
            {
                currentState=MarketOpportunityState.Excluded;ready=false;strategySignalId=null;
                reasons.Insert(0,session==MarketSessionState.Closed?"Market closed":"Regular-session calendar unavailable");
            }
            // Distinct drops duplicate reasons such as repeated blocker messages.
            return new MarketOpportunity(state.Instrument.StableKey,state.Instrument.DisplaySymbol,state.Instrument.Currency,auto!.Direction,
                currentState,ready,strategySignalId,trigger,validUntil,input?.RelativeStrength,selected.Input,reasons.Distinct().ToArray())
            {SessionState=session,CurrentInput=input,
            TrendEvidence=_auto?.TrendCoverage(state.Instrument),
            NewHighUntilUtc=session!=MarketSessionState.Open?null:_auto?.ExtremeAt(state.Instrument.StableKey,1)?.AddMinutes(2),
            NewLowUntilUtc=session!=MarketSessionState.Open?null:_auto?.ExtremeAt(state.Instrument.StableKey,-1)?.AddMinutes(2)};
        }).ToArray();
        // The FTF block is Ready for two minutes after its decision became available, only when
        // both legs are fresh and explicitly NotHalted; any other halt state blocks.
        MarketOpportunityState blockState=_ftfDecision!=null
            ?marketFresh&&fce?.Quote?.HaltState==TradingHaltState.NotHalted&&ym?.Quote?.HaltState==TradingHaltState.NotHalted
                ?_ftfDecision.Reason==FutureTrendDecisionReason.Signal?(now>=_ftfDecision.AvailableAtUtc.AddMinutes(2)?MarketOpportunityState.Expired:MarketOpportunityState.Ready):MarketOpportunityState.Excluded
                :MarketOpportunityState.Excluded
            :MarketOpportunityState.Waiting;
        // Before the deadline the blocker reports the waiting time; after it, alignment is
        // reported missing.
        if(_ftf?.AwaitingBenchmark==true)blockers.Add(new(deadline?"benchmark-alignment-missing":"benchmark-aligning",_benchmarkKey,deadline?"Exact YM endpoint unavailable after the 5 s reception window; no signal":$"Waiting for exact YM endpoints until {_ftf.BenchmarkDeadlineUtc:HH:mm:ss} UTC"));
        else if(_ftfDecision?.Reason==FutureTrendDecisionReason.MissingBenchmark)blockers.Add(new("benchmark-alignment-missing",_benchmarkKey,"FTF block not aligned: exact YM endpoint missing; no signal emitted"));
        var futureReasons=new List<string>();
        foreach(var futureState in new[]{fce,ym}.OfType<InstrumentRuntimeState>())
        {
            // NotHalted, GeneralHalt and VolatilityHalt are treated as an observed suspension status;
            // anything else, including no quote, adds a blocker.
            if(futureState.Quote?.HaltState is not (TradingHaltState.NotHalted or TradingHaltState.GeneralHalt or TradingHaltState.VolatilityHalt))
            {
                // "unobserved" is used when the leg has no quote.
                string reason=$"FTF {futureState.Instrument.DisplaySymbol}: suspension {futureState.Quote?.HaltState.ToString() ?? "unobserved"}; signal blocked";
                futureReasons.Add(reason);
                blockers.Add(new("futures-suspension-unavailable",futureState.Instrument.StableKey,reason));
            }
            if(MarketSessionEligibility.Resolve(futureState.Instrument,now)!=MarketSessionState.Open)
                futureReasons.Add($"{futureState.Instrument.DisplaySymbol}: reference trading session closed or calendar unavailable");
            if(!Fresh(futureState,now))
                futureReasons.Add($"{futureState.Instrument.DisplaySymbol}: live reference quote required");
        }
        // The futures description is chosen in order: an unresolved pair, a passed deadline, an
        // active wait, then the default description.
        return new MarketOpportunitySnapshot(_revision,now,connected,"Market scan only · account admission and execution are not assessed",_settings,market,trend,opportunities,
            new(fce?.Instrument,ym?.Instrument,_ftf?.PendingBars??0,_ftfDecision,blockState,(fce==null||ym==null)?"Choose the exact FCE / YM expiries":
            deadline?"Exact YM endpoint unavailable after the 5 s reception window; no signal":
            _ftf?.AwaitingBenchmark==true?$"Waiting for exact YM endpoints until {_ftf.BenchmarkDeadlineUtc:HH:mm:ss} UTC (maximum 5 s)":"13 positive-volume live FCE bars · exact YM endpoints")
            {Reasons=futureReasons},states,_readyTransitions,_lastNotification)
        {Blockers=blockers};
    }
    /// <summary>
    /// Hides removed instruments and replaces each quote's FeedState with the observed mode. An
    /// observed Live never exceeds the runtime's own quote status; it is lowered to that status. A
    /// copy is made only when the mode differs.
    /// </summary>
    InstrumentRuntimeState[] RuntimeStates()=>_runtime.Snapshot().Where(s=>!_removed.Contains(s.Instrument.StableKey)).Select(state=>{
        if(state.Quote is not {} q)return state;
        var mode=_observedQuoteModes.GetValueOrDefault(state.Instrument.StableKey,q.FeedState??state.QuoteStatus.State);
        if(mode==InstrumentFeedStateKind.Live&&state.QuoteStatus.State!=InstrumentFeedStateKind.Live)mode=state.QuoteStatus.State;
        return q.FeedState==mode?state:state with{Quote=q with{FeedState=mode}};
    }).ToArray();
    /// <summary>
    /// Fresh needs a live subscribed quote and bar feed, positive last and bid with ask at or above
    /// bid, and every quote component stamped at or after the current connection start, so values
    /// from an earlier session never count. FeedHeartbeat freshness uses the bar heartbeat; otherwise
    /// last-trade and book ages are checked separately.
    /// </summary>
    bool Fresh(InstrumentRuntimeState? state,DateTimeOffset now)=>state is{IsSubscribed:true,IsStale:false,Quote:{} q}&&state.QuoteStatus.State==InstrumentFeedStateKind.Live&&state.BarsStatus.State==InstrumentFeedStateKind.Live&&(q.FeedState??state.QuoteStatus.State)==InstrumentFeedStateKind.Live&&_observedQuoteModes.GetValueOrDefault(state.Instrument.StableKey,InstrumentFeedStateKind.Inactive)==InstrumentFeedStateKind.Live&&q.Last>0&&q.Bid>0&&q.Ask>=q.Bid&&(q.Components is not{} components||components.Last is{} last&&_session.ConnectedAtUtc is{} connectedAt&&last>=connectedAt&&components.Bid is{} bid&&bid>=connectedAt&&components.Ask is{} ask&&ask>=connectedAt&&(components.HaltState??q.TimestampUtc)>=connectedAt)&&q.TimestampUtc>=_session.ConnectedAtUtc
        &&(_settings.QuoteFreshness==QuoteFreshnessRule.FeedHeartbeat?q.TimestampUtc<=now&&QuoteFreshness.BarHeartbeat(state.Bars,now):QuoteFreshness.Last(q,now,_settings.LastTradeAge())&&QuoteFreshness.Book(q,now,TimeSpan.FromSeconds(_settings.MaximumQuoteAgeSeconds),requireSizes:false));
    /// <summary>
    /// Each call increments the count and stores the message only when a key's signal id changes.
    /// After a daily reset, the same id counts again.
    /// </summary>
    void NotifyReady(MarketOpportunitySnapshot snapshot)
    {
        void Notify(string key,string id,string text){if(_notified.GetValueOrDefault(key)==id)return;_notified[key]=id;_readyTransitions++;_lastNotification=text;}
        foreach(var row in snapshot.Opportunities.Where(row=>row.State==MarketOpportunityState.Ready&&row.SignalId!=null))
            Notify(row.InstrumentKey,row.SignalId!,row.Symbol+" · "+(row.Direction>0?"BUY":"SELL")+" opportunity");
        // The futures id combines the pair key, the block end in round-trip format and the
        // direction.
        if(snapshot.Futures is{State:MarketOpportunityState.Ready} ftfScan&&ftfScan.LastDecision is {CandidateKey:{} pairKey} ftf)
            Notify("ftf",$"{pairKey}/{ftf.BlockEndUtc:O}/{ftf.Direction}",$"FTF · {pairKey} · {(ftf.Direction>0?"BUY":"SELL")} opportunity");
    }
    /// <summary>
    /// Hashes strategy, key, contract id, direction and the round-trip trigger time with SHA-256
    /// and returns 64 uppercase hex characters, so equal inputs always give the same id.
    /// </summary>
    static string SignalId(string strategy,ResolvedInstrument instrument,int direction,DateTimeOffset trigger)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{strategy}|{instrument.StableKey}|{instrument.ConId}|{direction}|{trigger:O}")));
    /// <summary>
    /// Exclusions without a phrase fall back to the enum name.
    /// </summary>
    static string Words(AutoTradeExclusion reason)=>reason switch{AutoTradeExclusion.InfrequentBars=>"Positive bars too infrequent",AutoTradeExclusion.InsufficientMinuteVolume=>"Insufficient completed-minute volume",AutoTradeExclusion.InsufficientBarVolume=>"Insufficient mean positive-bar volume",AutoTradeExclusion.MissingLiquidity=>"Liquidity unavailable",AutoTradeExclusion.NoRecentExtreme=>"No recent extreme",_=>reason.ToString()};
    /// <summary>
    /// A TimeProvider whose time is set directly by the engine rather than read from the system.
    /// </summary>
    sealed class Clock:TimeProvider{public DateTimeOffset UtcNow;public override DateTimeOffset GetUtcNow()=>UtcNow;}
}
