/*
 * Turns a stream of replay events into auto-trade decisions. Each OnEvent call feeds the recorded
 * liquidity and relative-strength trends, updates each instrument's intraday high and low of the
 * trend delta, and decides whether this event should trigger a selection. The benchmark map, last
 * contract per key, extremes, last market point and pending minute persist across calls. They are
 * cleared by Reset or a change of trading day, and partly cleared when a contract or benchmark
 * relation changes. Evaluate combines ReadInputs' per-stock rows, source/benchmark futures data
 * and group rankings into the selector's decision.
 */
using DorneRa.Domain;

namespace DorneRa.Application.Services;

public sealed class AutoTradeReplaySignals(BacktestConfiguration config, bool marketScan=false)
{
	/// <summary>
	/// Running high and low of one instrument's trend delta, valid only while the trend's anchor id
	/// stays the same; a different anchor replaces the whole record.
	/// </summary>
	private sealed class Extreme()
	{
		public decimal High, Low;
		public bool HighInitialized,LowInitialized;
		public DateTimeOffset? HighAt, LowAt;
		/// <summary>
		/// Last (timestamp, delta) pair accepted, so re-reading an unchanged trend snapshot does
		/// not update the extremes again.
		/// </summary>
		public (DateTimeOffset, decimal)? LastPoint;
		public string Anchor = "";
	}

	private readonly BacktestConfiguration _config = config;
	private readonly AutoTradeSelection _selection = new(config.AutoTrade, config.TradingTimeZoneId);
	private readonly AutoTradeRecordedLiquidity _liquidity = new(config.TradingTimeZoneId);
	private readonly AutoTradeRecordedTrends _trends = new(config.TradingTimeZoneId,marketScan);
	/// <summary>
	/// Keyed by instrument StableKey; entries are dropped on day change, anchor change, contract
	/// change, benchmark relation change, or a closed session in market-scan mode.
	/// </summary>
	private readonly Dictionary<string, Extreme> _extremes = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Maps a source instrument key to its benchmark key, as last published by an instrument
	/// definition; replaced as a whole, not merged.
	/// </summary>
	private readonly Dictionary<string, string> _benchmarks = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Last contract seen per instrument key, compared field by field to detect that a key now
	/// points at a different contract.
	/// </summary>
	private readonly Dictionary<string, ResolvedInstrument> _contracts = new(StringComparer.OrdinalIgnoreCase);
	private readonly HashSet<string> _enabled = new(config.AutoTrade.EnabledInstrumentKeys, StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// FindSystemTimeZoneById throws when the id is unknown, so a bad TradingTimeZoneId fails at
	/// construction.
	/// </summary>
	private readonly TimeZoneInfo _zone = TimeZoneInfo.FindSystemTimeZoneById(config.TradingTimeZoneId);
	private readonly bool _marketScan = marketScan;
	private DateOnly? _day;
	/// <summary>
	/// Last source trend point that caused an evaluation; an identical point does not evaluate
	/// again.
	/// </summary>
	private (DateTimeOffset Timestamp, decimal Delta, string Anchor)? _lastMarketPoint;
	/// <summary>
	/// Bar is the minute close being waited for; Deadline is the time after which evaluation runs
	/// even if stock bars are still missing.
	/// </summary>
	private (DateTimeOffset Bar, DateTimeOffset Deadline)? _pendingMinute;

	/// <summary>
	/// Clears all replay state; the enabled set and the objects built from configuration are kept.
	/// </summary>
	public void Reset()
	{
		_benchmarks.Clear();
		_contracts.Clear();
		_trends.Reset();
		_liquidity.Reset();
		_extremes.Clear();
		_lastMarketPoint = null;
		_pendingMinute = null;
		_day = null;
	}

	/// <summary>
	/// Returns the last stamped high time when direction is positive, otherwise the low time; null
	/// when the key is unknown or no new extreme was stamped since seeding.
	/// </summary>
	public DateTimeOffset? ExtremeAt(string instrumentKey, int direction)
		=> _extremes.TryGetValue(instrumentKey, out var value) ? direction > 0 ? value.HighAt : value.LowAt : null;

	public AutoTradeDecision? OnEvent(ReplayEvent item, IReadOnlyList<InstrumentRuntimeState> states, AutoTradeGate gate, Func<string, bool> occupied)
	{
		// In market-scan mode a trading-hours change is handled as context and drops extremes for
		// the instrument and for every instrument benchmarked against it.
		if(_marketScan && item.Kind==ReplayEventKind.TradingHours)
		{
			item=item with {IsContext=true};
			_extremes.Remove(item.InstrumentKey);
			foreach(var pair in _benchmarks.Where(pair=>pair.Value.Equals(item.InstrumentKey,StringComparison.OrdinalIgnoreCase))) _extremes.Remove(pair.Key);
			if(item.InstrumentKey.Equals(_config.SourceKey,StringComparison.OrdinalIgnoreCase)||item.InstrumentKey.Equals(_config.BenchmarkKey,StringComparison.OrdinalIgnoreCase)) _lastMarketPoint=null;
		}
		// A configured StrategyEnabled of false turns the gate off; null leaves the caller's value
		// unchanged.
		gate = gate with {StrategyEnabled = gate.StrategyEnabled && _config.AutoTrade.StrategyEnabled != false};
		if (item.Kind == ReplayEventKind.Instrument && item.Definition is {} definition)
		{
			if(definition.Benchmarks is {} relations)
			{
				var current=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
				foreach(var relation in relations) current[relation.SourceInstrumentKey]=relation.BenchmarkInstrumentKey;
				// A key counts as changed when it was added, removed or remapped. For example,
				// A->X becoming A->Y drops A's extremes and, if A is the source, forces the next
				// market point to be treated as new.
				foreach(var key in _benchmarks.Keys.Union(current.Keys,StringComparer.OrdinalIgnoreCase))
					if (!string.Equals(_benchmarks.GetValueOrDefault(key),current.GetValueOrDefault(key),StringComparison.OrdinalIgnoreCase))
					{
						_extremes.Remove(key);
						if (key.Equals(_config.SourceKey,StringComparison.OrdinalIgnoreCase)) _lastMarketPoint=null;
					}
				_benchmarks.Clear();
				foreach(var pair in current) _benchmarks[pair.Key]=pair.Value;
			}
			var instrument=definition.Instrument;
			// An absent instrument, or a key whose ConId, type, currency, symbol or expiry differs
			// from the last recorded contract, resets all state derived from it and from its
			// dependents.
			if(definition.RuntimeStatus is {IsPresent:false}||
				(_contracts.TryGetValue(item.InstrumentKey,out var previous)&&
				(previous.ConId!=instrument.ConId||previous.SecurityType!=instrument.SecurityType||previous.Currency!=instrument.Currency||
				previous.Symbol!=instrument.Symbol||previous.LastTradeDateOrContractMonth!=instrument.LastTradeDateOrContractMonth)))
			{
				foreach(var pair in _benchmarks.Where(pair=>pair.Value.Equals(item.InstrumentKey,StringComparison.OrdinalIgnoreCase))) _extremes.Remove(pair.Key);
				_liquidity.Remove(item.InstrumentKey);
				_trends.Remove(item.InstrumentKey);
				_extremes.Remove(item.InstrumentKey);
				if(item.InstrumentKey.Equals(_config.SourceKey,StringComparison.OrdinalIgnoreCase)||item.InstrumentKey.Equals(_config.BenchmarkKey,StringComparison.OrdinalIgnoreCase)) _lastMarketPoint=null;
			}
			// Recorded even when the instrument is absent, so a later present definition with the
			// same contract does not reset again.
			_contracts[item.InstrumentKey]=instrument;
		}
		// Liquidity and trends are fed before the extremes loop, so the Trend reads below already
		// include this event.
		_liquidity.OnEvent(item);
		_trends.OnEvent(item);
		var local=TimeZoneInfo.ConvertTime(item.AvailableAtUtc,_zone);
		var day=DateOnly.FromDateTime(local.DateTime);
		// The day comes from AvailableAtUtc in the trading zone; the first event after Reset also
		// lands here because _day is null.
		if(_day!=day)
		{
			_extremes.Clear();
			_lastMarketPoint=null;
			_pendingMinute=null;
			_day=day;
		}
		foreach(var state in states)
		{
			// Stocks outside an open session lose their extremes in market-scan mode, so they
			// start fresh at the next open.
			if(_marketScan && state.Instrument.SecurityType=="STK" && MarketSessionEligibility.Resolve(state.Instrument,item.AvailableAtUtc)!=MarketSessionState.Open)
			{
				_extremes.Remove(state.Instrument.StableKey);
				continue;
			}
			var point = Trend(state,item.AvailableAtUtc);
			if(point is null)continue;
			if(!_extremes.TryGetValue(state.Instrument.StableKey,out var extreme)||extreme.Anchor!=point.AnchorId)
				_extremes[state.Instrument.StableKey]=extreme=new(){Anchor=point.AnchorId};
			var accepted=extreme.LastPoint;
			var observed=(point.TimestampUtc,point.Delta);
			// Skips repeated snapshots; without this, an unchanged point could still seed a newly
			// created record.
			if(accepted==observed)continue;
			extreme.LastPoint=(point.TimestampUtc,point.Delta);
			// The first value of an anchor only seeds High and Low without setting HighAt or LowAt, so a fresh
			// anchor never counts as a new high or low. Context events move the level but never stamp a
			// time.
			if(!extreme.HighInitialized||point.Delta>extreme.High){if(extreme.HighInitialized&&!item.IsContext)extreme.HighAt=item.AvailableAtUtc;extreme.High=point.Delta;extreme.HighInitialized=true;}
			if(!extreme.LowInitialized||point.Delta<extreme.Low){if(extreme.LowInitialized&&!item.IsContext)extreme.LowAt=item.AvailableAtUtc;extreme.Low=point.Delta;extreme.LowInitialized=true;}
		}
		// With a bar wait configured, every non-context event goes through Deferred, including
		// non-bar events that may flush an expired pending minute.
		if(_config.StockBarWait is {} wait) return item.IsContext?null:Deferred(item,states,gate,occupied,wait);
		if(item.IsContext||item.Kind!=ReplayEventKind.RealtimeBar) return null;
		var source=states.FirstOrDefault(state=>state.Instrument.StableKey.Equals(_config.SourceKey,StringComparison.OrdinalIgnoreCase));
		var benchmark=states.FirstOrDefault(state=>state.Instrument.StableKey.Equals(_config.BenchmarkKey,StringComparison.OrdinalIgnoreCase));
		var marketPoint=source is null?null:Trend(source,item.AvailableAtUtc);
		if(marketPoint is null)
		{
			// Without a market point, only a source bar stamped at second 55 triggers evaluation.
			if(item.InstrumentKey!=_config.SourceKey||item.Bar is not {} sourceBar||sourceBar.TimestampUtc.Second!=55) return null;
		}
		else
		{
			// The anchor id is part of the key, so the same timestamp and delta under a new anchor
			// still counts as new.
			var nextPoint=(marketPoint.TimestampUtc,marketPoint.Delta,marketPoint.AnchorId);
			if(_lastMarketPoint==nextPoint) return null;
			_lastMarketPoint=nextPoint;
		}
		return Evaluate(item,states,gate,occupied,source,benchmark,marketPoint);
	}

	private AutoTradeDecision? Deferred(ReplayEvent item,IReadOnlyList<InstrumentRuntimeState> states,AutoTradeGate gate,Func<string,bool> occupied,TimeSpan wait)
	{
		var now=item.AvailableAtUtc;
		var source=states.FirstOrDefault(state=>state.Instrument.StableKey.Equals(_config.SourceKey,StringComparison.OrdinalIgnoreCase));
		if(item.Kind==ReplayEventKind.RealtimeBar)
		{
			var point=source is null?null:Trend(source,now);
			if(point is null)
			{
				// A source bar at 10:00:55 arms the minute closing at 10:01:00, due by now plus
				// the wait.
				if(item.InstrumentKey.Equals(_config.SourceKey,StringComparison.OrdinalIgnoreCase)&&item.Bar is {} sourceBar&&sourceBar.TimestampUtc.Second==55)_pendingMinute=(sourceBar.TimestampUtc.AddSeconds(5),now+wait);
			}
			else if(_lastMarketPoint!=(point.TimestampUtc,point.Delta,point.AnchorId))
			{
				_lastMarketPoint=(point.TimestampUtc,point.Delta,point.AnchorId);
				// Each new market point re-arms the pending minute, which moves its deadline
				// later.
				_pendingMinute=(point.TimestampUtc,now+wait);
			}
		}
		// Returns null when nothing is pending, or when the deadline has not passed and the
		// minute's stock bars are incomplete; otherwise the pending minute is consumed.
		if (_pendingMinute is not {} pending || now<pending.Deadline&&!StockMinuteComplete(states,pending.Bar,now)) return null;
		_pendingMinute=null;
		var benchmark=states.FirstOrDefault(state=>state.Instrument.StableKey.Equals(_config.BenchmarkKey,StringComparison.OrdinalIgnoreCase));
		// The market point is read again at flush time rather than taken from the point that armed
		// the minute.
		return Evaluate(item,states,gate,occupied,source,benchmark,source is null?null:Trend(source,now));
	}

	/// <summary>
	/// Only subscribed stocks (open sessions in scan mode) with a broker bar within the minute
	/// before close are waited for. For close 10:01:00, a stock whose last bar is at or after
	/// 10:00:00 must reach 10:00:55. With no such stocks, All is true.
	/// </summary>
	private bool StockMinuteComplete(IReadOnlyList<InstrumentRuntimeState> states,DateTimeOffset close,DateTimeOffset now)
		=> states.Where(state=>state.Instrument.SecurityType=="STK" && state.IsSubscribed &&
				(!_marketScan || MarketSessionEligibility.Resolve(state.Instrument,now)==MarketSessionState.Open) &&
				LastBrokerBar(state) is {} recent && recent>=close.AddMinutes(-1))
			.All(state=>LastBrokerBar(state) is {} time && time>=close.AddSeconds(-5));

	/// <summary>
	/// Takes the first BrokerBars entry in the order of Bars as the latest broker bar.
	/// </summary>
	private static DateTimeOffset? LastBrokerBar(InstrumentRuntimeState state)
		=> state.Bars.FirstOrDefault(item=>item.Source==MarketTradeSource.BrokerBars) is {} bar ? bar.TimestampUtc : null;

	private AutoTradeDecision? Evaluate(ReplayEvent item,IReadOnlyList<InstrumentRuntimeState> states,AutoTradeGate gate,Func<string,bool> occupied,InstrumentRuntimeState? source,InstrumentRuntimeState? benchmark,RelativeStrengthPoint? marketPoint)
	{
		var inputs=ReadInputs(states,item.AvailableAtUtc,occupied);
		// Market delta, last and open reach the selector only for a EUR future source against a
		// USD future benchmark. The source must be mapped to the configured benchmark, and both
		// legs must be fresh and not halted (open, in scan mode). Otherwise all three are null.
		var futureSource=source is not null && benchmark is not null && source.Instrument.SecurityType=="FUT" && source.Instrument.Currency.Equals("EUR",StringComparison.OrdinalIgnoreCase) &&
			benchmark.Instrument.SecurityType=="FUT" && benchmark.Instrument.Currency.Equals("USD",StringComparison.OrdinalIgnoreCase) &&
			string.Equals(_benchmarks.GetValueOrDefault(source.Instrument.StableKey),_config.BenchmarkKey,StringComparison.OrdinalIgnoreCase) &&
			Fresh(source,item.AvailableAtUtc) && Fresh(benchmark,item.AvailableAtUtc) && CanMeasureReference(source) && CanMeasureReference(benchmark) &&
			(!_marketScan || (MarketSessionEligibility.Resolve(source.Instrument,item.AvailableAtUtc)==MarketSessionState.Open && MarketSessionEligibility.Resolve(benchmark.Instrument,item.AvailableAtUtc)==MarketSessionState.Open));
		// The selector's decision is returned with Groups replaced by a ranking built from freshly
		// built scan rows at the same AvailableAtUtc.
		return _selection.Evaluate(item.Sequence,item.AvailableAtUtc,futureSource?marketPoint?.Delta:null, futureSource?source.Quote.Last:null, futureSource?source.Quote.Open:null, inputs, gate) with
			{
				// Rank the exact same current scan rows supplied to the selector; both carry AvailableAtUtc.
				Groups = AutoTradeGroupRanking.Build(new MarketAnalysisService()
					.Build(states,item.AvailableAtUtc,new()
					{
						MaximumQuoteAge=_config.MaxQuoteAge,
						MaximumLastTradeAge=_config.MaxLastTradeAge,
						QuoteFreshness=_config.QuoteFreshness})
					.Rows.Where(row=>!_marketScan || MarketSessionEligibility.Resolve(row.State.Instrument,item.AvailableAtUtc)==MarketSessionState.Open).ToArray())
			};
	}

	/// <summary>
	/// A missing quote gives false; Unknown halt state is accepted only in market-scan mode.
	/// </summary>
	private bool CanMeasureReference(InstrumentRuntimeState state) => state.Quote?.HaltState == TradingHaltState.NotHalted || _marketScan && state.Quote?.HaltState == TradingHaltState.Unknown;

	/// <summary>Expose extreme-aware inputs for the same foundation-backed scan rows.</summary>
	public IReadOnlyList<AutoTradeCandidateInput> ReadInputs(IReadOnlyList<InstrumentRuntimeState> states,DateTimeOffset now,Func<string,bool>? occupied=null)
	{
		var rows=new MarketAnalysisService().Build(states,now,new(){MaximumQuoteAge=_config.MaxQuoteAge,MaximumLastTradeAge=_config.MaxLastTradeAge,QuoteFreshness=_config.QuoteFreshness}).Rows;
		// Group ranking uses every row; the candidates returned are stocks only.
		var groups=AutoTradeGroupRanking.Build(rows.Where(row=>!_marketScan||MarketSessionEligibility.Resolve(row.State.Instrument,now)==MarketSessionState.Open).ToArray());
		return rows.Where(row=>row.State.Instrument.SecurityType=="STK")
			.Select(row=>
			{
				var state=row.State;
				var quote=state.Quote;
				var point=Trend(state,now);
				var other=states.FirstOrDefault(other=>other.Instrument.StableKey.Equals(_benchmarks.GetValueOrDefault(state.Instrument.StableKey),StringComparison.OrdinalIgnoreCase));
				// The trend delta is dropped when the mapped benchmark has no state, or outside
				// scan mode when the benchmark is not fresh.
				if(other is null||!_marketScan&&!Fresh(other,now))point=null;
				_extremes.TryGetValue(state.Instrument.StableKey,out var extreme);
				var instrument=state.Instrument;
				// An extreme counts only when its time is not after now and is younger than
				// ExtremeLifetime.
				bool Recent(DateTimeOffset? time)=>time is {} value&&value<=now&&now-value<_config.AutoTrade.ExtremeLifetime;
				// A missing quote yields zero prices and null shortability. The two group
				// directions match the stock's currency and trimmed industry, first with an empty
				// activity and then with its own activity, falling back to Neutral.
				return new AutoTradeCandidateInput(instrument,_enabled.Contains(state.Instrument.StableKey)&&(!_marketScan||MarketSessionEligibility.Resolve(state.Instrument,now)==MarketSessionState.Open),Fresh(state,now),quote?.HaltState==TradingHaltState.NotHalted,occupied?.Invoke(state.Instrument.StableKey)==true,quote?.Last??decimal.Zero,quote?.Bid??decimal.Zero,quote?.Ask??decimal.Zero,point?.Delta,Recent(extreme?.HighAt),Recent(extreme?.LowAt),quote?.Shortable,quote?.ShortableShares,_liquidity.Snapshot(state.Instrument.StableKey,now,_config.AutoTrade.MaximumTrendAge),
					groups.FirstOrDefault(group=>group.Currency.Equals(state.Instrument.Currency,StringComparison.OrdinalIgnoreCase)&&group.Industry==row.Classification.Industry.Trim()&&group.Activity=="")?.Direction??AutoTradeGroupDirection.Neutral,
					groups.FirstOrDefault(group=>group.Currency.Equals(state.Instrument.Currency,StringComparison.OrdinalIgnoreCase)&&group.Industry==row.Classification.Industry.Trim()&&group.Activity==row.Classification.Activity.Trim())?.Direction??AutoTradeGroupDirection.Neutral);
			})
			.ToArray();
	}

	/// <summary>
	/// Requires subscribed, non-stale, live bars and a positive last price. The quote's own feed
	/// state wins over the quote status. Freshness then uses either the bar heartbeat or the
	/// last-trade and book ages.
	/// </summary>
	private bool Fresh(InstrumentRuntimeState state,DateTimeOffset now)
		=> state.IsSubscribed && !state.IsStale && state.BarsStatus.State == InstrumentFeedStateKind.Live &&
			state.Quote is {Last:>0m} quote && (quote.FeedState ?? state.QuoteStatus.State) == InstrumentFeedStateKind.Live &&
			(_config.QuoteFreshness == QuoteFreshnessRule.FeedHeartbeat
				? quote.TimestampUtc <= now && QuoteFreshness.BarHeartbeat(state.Bars,now)
				: QuoteFreshness.Last(quote,now,_config.LastTradeAge())
					&& QuoteFreshness.Book(quote,now,_config.MaxQuoteAge,false));

	public RelativeStrengthPoint? ReadTrend(InstrumentRuntimeState state,DateTimeOffset now)=>Trend(state,now);
	/// <summary>
	/// Uses the same reference choice as Trend: SourceKey for EUR stocks, BenchmarkKey for
	/// everything else.
	/// </summary>
	public string DescribeAnchor(ResolvedInstrument instrument,DateTimeOffset now)=>_trends.Describe(instrument,instrument.SecurityType=="STK"&&instrument.Currency.Equals("EUR",StringComparison.OrdinalIgnoreCase)?_config.SourceKey:_config.BenchmarkKey,now);
	public string TrendCoverage(ResolvedInstrument instrument)=>_trends.Coverage(instrument,instrument.SecurityType=="STK"&&instrument.Currency.Equals("EUR",StringComparison.OrdinalIgnoreCase)?_config.SourceKey:_config.BenchmarkKey);
	/// <summary>
	/// Returns null unless the instrument's recorded benchmark is exactly the reference for its
	/// type and currency, so unmapped or remapped instruments have no trend.
	/// </summary>
	private RelativeStrengthPoint? Trend(InstrumentRuntimeState state,DateTimeOffset now)
	{
		var source=state.Instrument.SecurityType=="STK"&&state.Instrument.Currency.Equals("EUR",StringComparison.OrdinalIgnoreCase)?_config.SourceKey:_config.BenchmarkKey;
		return !string.Equals(_benchmarks.GetValueOrDefault(state.Instrument.StableKey),source,StringComparison.OrdinalIgnoreCase) ? null : _trends.Snapshot(state.Instrument,source,now,_config.AutoTrade.MaximumTrendAge);
	}
}
