/*
 * Registers the market readout commands on the shell as part of Workstation. It also keeps the
 * helpers they share: StateOf and RequireState resolve an argument to a subscribed instrument's
 * runtime state, first by stable key and then by display symbol. Option reads name=value
 * arguments, and F and Pct format nullable decimals, printing "—" for a missing value. Most
 * commands take the runtime snapshot and the clock once, pass them to an analysis or readout
 * builder, and print its rows. The markers and base100 commands read the archive instead, and
 * opportunities drains the scanner before reading its snapshot. Audio changes are saved to the
 * layout or to per-instrument preferences before they are applied or printed.
 */
using System.Globalization;
using DorneRa.Application.Services;
using DorneRa.Domain;

namespace DorneRa.Host;

/// <summary>
/// The market readouts over the subscribed instruments (scan, daily, week, gap, liquidity), the
/// market events and index markers, the opportunity scanner, base-100 from the archive and the
/// audio settings.
/// </summary>
public sealed partial class Workstation
{
    /// <summary>
    /// Each handler returns a Task; synchronous ones end with Task.CompletedTask.
    /// </summary>
    private void RegisterMarketCommands(CommandShell shell)
    {
        shell.Add("scan", "scan [short] [market=NAME] [search=TEXT] [sort=Change|Symbol|Spread|Volume/min] [desc]: market scan of the subscribed instruments", args =>
        {
            // A market name may hold spaces (market=USD stocks): it runs to the next option.
            bool Flag(string arg) => arg.Contains('=') || arg.Equals("short", StringComparison.OrdinalIgnoreCase) || arg.Equals("desc", StringComparison.OrdinalIgnoreCase);
            // Holds every argument from the first market= onward. With "market=USD", "stocks",
            // "sort=Volume/min", the name becomes "USD stocks", because [7..] drops the "market="
            // prefix and joining stops at the first flag; without market= the scan covers "All".
            var market = args.SkipWhile(arg => !arg.StartsWith("market=", StringComparison.OrdinalIgnoreCase)).ToArray();
            // One runtime snapshot and one clock reading feed the whole scan; sort defaults to
            // Change, ascending unless desc is given.
            var snapshot = Analysis.Build(Runtime.Snapshot(), Time.GetUtcNow(), new MarketScanOptions
            {
                ShortCandidates = args.Contains("short", StringComparer.OrdinalIgnoreCase),
                Market = market.Length > 0 ? string.Join(' ', [market[0][7..], .. market.Skip(1).TakeWhile(arg => !Flag(arg))]) : "All",
                Search = Option(args, "search") ?? "",
                SortBy = Option(args, "sort") ?? "Change",
                Descending = args.Contains("desc", StringComparer.OrdinalIgnoreCase)
            });
            // Breadth and sectors are still printed after this message, with their own counts.
            if (snapshot.Rows.Count == 0) Output.WriteLine("No instrument to scan: subscribe instruments first.");
            foreach (var row in snapshot.Rows)
                Output.WriteLine($"{row.Symbol,-10} {row.Market,-11} change {Pct(row.ChangePercent)} from open {Pct(row.ChangeFromOpenPercent)} " +
                    $"strength {F(row.RelativeStrength)} spread {Pct(row.SpreadPercent)} volume/min {F(row.VolumePerMinute)} " +
                    (row.IsEligible ? "eligible" : "not eligible: " + string.Join("; ", row.Reasons)));
            var breadth = snapshot.Breadth;
            Output.WriteLine($"Breadth: {breadth.Total} rows, {breadth.Advancing} up, {breadth.Declining} down, {breadth.Unchanged} unchanged, {breadth.Unmeasured} unmeasured.");
            foreach (var sector in snapshot.Sectors)
                Output.WriteLine($"Sector {sector.Industry}: {Pct(sector.ChangePercent)} over {sector.Breadth.Measured} measured of {sector.Breadth.Total}.");
            return Task.CompletedTask;
        });
        shell.Add("daily", "daily KEY [sessions]: daily analysis of one instrument (previous close, gaps, sessions against its benchmark)", args =>
        {
            // KEY may be a stable key or a display symbol; an unsubscribed instrument throws
            // before any analysis.
            var state = RequireState(args);
            var now = Time.GetUtcNow();
            // StateOf gives null for a blank preference key or an unsubscribed benchmark, and that
            // null is passed on to the analysis.
            var benchmark = StateOf(state.Preferences.DailyBenchmarkInstrumentKey);
            // The session count defaults to 5. The base-100 readout uses the indicators' benchmark
            // key, which is a separate setting from the daily benchmark above.
            var daily = MarketAnalysisService.AnalyzeDaily(state, now, benchmark, args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 5,
                base100: MarketBase100Readout.Build(state, StateOf(state.Indicators.BenchmarkInstrumentKey), now));
            // Without a previous session date, the previous close is labelled as taken from the
            // quote.
            Output.WriteLine($"{state.Instrument.DisplaySymbol} {daily.MarketDate:yyyy-MM-dd}: previous close {F(daily.PreviousClose)} ({daily.PreviousSessionDate?.ToString("yyyy-MM-dd") ?? "from the quote"}), " +
                $"opening gap {F(daily.OpeningGapPoints)} points ({Pct(daily.OpeningGapPercent)}), range gap {daily.RangeGap} {F(daily.RangeGapRemainingPoints)}, opening gap state {daily.OpeningGap.State}.");
            // A trailing "*" marks the current session.
            foreach (var row in daily.Sessions)
                Output.WriteLine($"  {row.Date:yyyy-MM-dd}{(row.IsCurrentSession ? "*" : " ")} open {F(row.Open)} high {F(row.High)} low {F(row.Low)} close {F(row.Close)} volume {row.Volume?.ToString(CultureInfo.InvariantCulture) ?? "—"} " +
                    $"change {Pct(row.ChangePercent)} relative {Pct(row.RelativeChangePercent)} ({row.Comparison.Status}) trend {F(row.Trend.Value)} ({row.Trend.Status})");
            return Task.CompletedTask;
        });
        shell.Add("week", "week KEY: the five-session week view and its five-day performance", args =>
        {
            // The week view is built from the instrument's state at the current clock time.
            var week = LegacyWeekViewProjection.Build(RequireState(args), Time.GetUtcNow());
            Output.WriteLine($"{week.DisplaySymbol}: five-day performance {Pct(week.FiveDayPerformancePercent)}.");
            if (week.Days.Count == 0) Output.WriteLine("  No completed session recorded yet.");
            foreach (var day in week.Days)
                Output.WriteLine($"  {day.Date:yyyy-MM-dd}{(day.Today ? "*" : " ")} last {F(day.Last)} variation {Pct(day.VariationPercent)} volume {day.Volume?.ToString(CultureInfo.InvariantCulture) ?? "—"} " +
                    $"open {F(day.Open)} high {F(day.High)} low {F(day.Low)} trend {Pct(day.TrendPercent)}");
            return Task.CompletedTask;
        });
        shell.Add("gap", "gap KEY: range gap of today's session against the previous completed session", args =>
        {
            var state = RequireState(args);
            // Compares today's session range with the previous completed session; null figures
            // print as "—".
            var gap = MarketAnalysisService.ReadLegacyGap(state, Time.GetUtcNow());
            Output.WriteLine($"{state.Instrument.DisplaySymbol}: gap {gap.State}, remaining {F(gap.RemainingPoints)} points; previous session {gap.ReferenceDate?.ToString("yyyy-MM-dd") ?? "—"} " +
                $"high {F(gap.PreviousHigh)} low {F(gap.PreviousLow)}; today high {F(gap.SessionHigh)} low {F(gap.SessionLow)}.");
            return Task.CompletedTask;
        });
        shell.Add("liquidity", "liquidity KEY [budget]: liquidity gauge of one instrument from the opportunity scanner's observations", args =>
        {
            var state = RequireState(args);
            // Liquidity comes from the opportunity scanner's snapshot, not from the runtime state;
            // the row is matched on stable key, ignoring case.
            var snapshot = Workspace.Opportunities.Snapshot;
            var row = snapshot.Opportunities.FirstOrDefault(item => item.InstrumentKey.Equals(state.Instrument.StableKey, StringComparison.OrdinalIgnoreCase));
            // The budget defaults to the scanner's LiquidityNotional setting.
            var budget = args.Length > 1 ? decimal.Parse(args[1], CultureInfo.InvariantCulture) : snapshot.Settings.LiquidityNotional;
            // The row's current input is preferred over its captured input.
            var readout = MarketLiquidityReadout.Read((row?.CurrentInput ?? row?.CapturedInput)!, budget);
            // A known multiple prints like "2.5×"; otherwise "unavailable", followed by the
            // readout's evidence text.
            Output.WriteLine($"{state.Instrument.DisplaySymbol}: liquidity {(readout.MinimumMultiple is { } multiple ? F(multiple) + "×" : "unavailable")}. {readout.Evidence}");
            return Task.CompletedTask;
        });
        shell.Add("events", "events [N]: the last market events and index open/close markers seen", args =>
        {
            var events = MarketEvents;
            if (events.Count == 0) Output.WriteLine("No market event yet.");
            // Shows the last N events, 20 by default; a non-numeric N makes int.Parse throw.
            foreach (var item in events.TakeLast(args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 20)) PrintEvent(item);
            return Task.CompletedTask;
        });
        shell.Add("markers", "markers [UTC-TIME]: the CAC 40 and Dow Jones open/close markers read from the archive as of now or the given time", async args =>
        {
            // A time without an offset is taken as UTC.
            var now = args.Length > 0 ? DateTimeOffset.Parse(args[0], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal) : Time.GetUtcNow();
            var layout = await WorkspaceCoordinator.LoadLayoutAsync();
            var found = 0;
            // Markers are read from the archive in the local time zone, over the layout's market
            // pulse items and the current runtime states, and printed as they stream in.
            await foreach (var marker in new MarketSessionMarkers(Archive, TimeZoneInfo.Local).CollectAsync(now, layout.MarketPulse.Items, Runtime.Snapshot()))
            {
                PrintEvent(marker);
                found++;
            }
            if (found == 0) Output.WriteLine($"No index marker as of {now:yyyy-MM-dd HH:mm:ss}Z: no subscribed CAC40/INDU index with an archived midpoint bar at its bell.");
        });
        shell.Add("opportunities", "opportunities [SOURCE BENCHMARK]: the opportunity scanner fed by the live session; with two keys, set its future pair first", async args =>
        {
            // With two keys, the scanner's source and benchmark are replaced by their stable keys
            // before the snapshot is read; all other settings are kept by the with-expression.
            if (args.Length >= 2)
            {
                var source = RequireState(args[..1]).Instrument.StableKey;
                var benchmark = RequireState(args[1..2]).Instrument.StableKey;
                await Workspace.Opportunities.ConfigureAsync(Workspace.Opportunities.Snapshot.Settings with { SourceKey = source, BenchmarkKey = benchmark });
            }
            // The snapshot is read only after the drain completes.
            await Workspace.Opportunities.DrainAsync();
            var snapshot = Workspace.Opportunities.Snapshot;
            // Ready-transition details are appended only when at least one transition has
            // happened.
            Output.WriteLine($"Scanner (revision {snapshot.Revision}, {(snapshot.Connected ? "connected" : "not connected")}): {snapshot.Message} Market {snapshot.Market}, trend {snapshot.Trend}." +
                (snapshot.ReadyTransitions > 0 ? $" {snapshot.ReadyTransitions} ready since the start; last: {snapshot.LastNotification}." : ""));
            Output.WriteLine($"  Futures {snapshot.Futures.Source?.DisplaySymbol ?? "—"} / {snapshot.Futures.Benchmark?.DisplaySymbol ?? "—"}: {snapshot.Futures.State}, {snapshot.Futures.Message} {string.Join("; ", snapshot.Futures.Reasons)}");
            // The sign of Direction gives long, short or flat.
            foreach (var row in snapshot.Opportunities)
                Output.WriteLine($"  {row.Symbol,-10} {row.State} {(row.Direction > 0 ? "long" : row.Direction < 0 ? "short" : "flat")} session {row.SessionState} strength {F(row.Strength)}: {string.Join("; ", row.Reasons)}");
            foreach (var blocker in snapshot.Blockers) Output.WriteLine($"  Blocked: {blocker.Message}");
        });
        shell.Add("base100", "base100 SOURCE BENCHMARK [date=yyyy-MM-dd] [anchor=HH:mm:ss] [csv=FILE]: base-100 relative strength replayed from the archive", async args =>
        {
            // Checked before the keys are rewritten in place below.
            if (args.Length < 2) throw new ArgumentException("Name the source and the benchmark instrument keys.");
            // A symbol names the key of its instrument in the workspace, as in the other commands.
            for (var index = 0; index < 2; index++) args[index] = StateOf(args[index])?.Instrument.StableKey ?? args[index];
            // The default date and the printed times use Paris time.
            var parisNow = MarketBase100Readout.ParisTime(Time.GetUtcNow());
            var date = Option(args, "date") is { } day ? DateOnly.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture) : DateOnly.FromDateTime(parisNow.Date);
            // A fixed anchor in Europe/Paris; its LocalTime keeps the type's default unless
            // anchor= is given.
            var anchor = new Base100Anchor { Id = "base100", Label = "Base 100", TimeZoneId = "Europe/Paris" };
            // Accepts seconds or not, so "09:30" and "09:30:00" give the same anchor.
            if (Option(args, "anchor") is { } at) anchor = anchor with { LocalTime = TimeOnly.ParseExact(at, ["HH:mm:ss", "HH:mm"], CultureInfo.InvariantCulture) };
            // Points exist only for minutes present in both archived series, as the printed
            // "common minute(s)" count shows.
            var series = await Base100Replay.ReplayRelativeStrengthAsync(date, args[0], args[1], anchor);
            Output.WriteLine($"Base 100 {args[0]} against {args[1]} on {date:yyyy-MM-dd}, anchor {anchor.LocalTime:HH:mm:ss} {anchor.TimeZoneId}: {series.Points.Count} common minute(s); " +
                $"{series.SourceSeries.MinuteBars.Count} source and {series.BenchmarkSeries.MinuteBars.Count} benchmark minute bar(s) archived.");
            if (!string.IsNullOrEmpty(series.MissingDataMessage)) Output.WriteLine("  " + series.MissingDataMessage);
            // Only the last ten points are printed; the CSV holds all of them.
            foreach (var point in series.Points.TakeLast(10))
                Output.WriteLine($"  {MarketBase100Readout.ParisTime(point.TimestampUtc):HH:mm:ss} source {F(point.SourceBase100)} benchmark {F(point.BenchmarkBase100)} trend {F(point.Delta)}");
            // Without csv= the command stops after printing.
            if (Option(args, "csv") is not { } file) return;
            var source = StateOf(args[0]);
            var benchmark = StateOf(args[1]);
            // The readout's current trend and runtime status come from the live states when they are
            // subscribed; its points are the ones replayed from the archive.
            var readout = source is null
                ? new MarketBase100Readout(args[0], args[0], args[1], benchmark?.Instrument.DisplaySymbol ?? args[1], anchor.Id, date, Time.GetUtcNow(), series.Points,
                    new DailyTrendReading { Kind = DailyTrendKind.IntradayBase100, Status = DailyTrendStatus.SourceQuoteUnavailable }, "not subscribed")
                : MarketBase100Readout.Build(source, benchmark, Time.GetUtcNow()) with { BenchmarkKey = args[1], AnchorId = anchor.Id, MarketDate = date, Points = series.Points };
            // Overwrites FILE if it exists.
            await File.WriteAllTextAsync(file, MarketBase100Csv.Write(readout));
            Output.WriteLine($"Wrote {series.Points.Count} row(s) to {Path.GetFullPath(file)}.");
        });
        // Audio is handled by its own method because of its three sub-verbs.
        shell.Add("audio", "audio on|off | audio voice KEY realtime|rounded|timer|none [seconds] | audio test speech KEY|bell|entry|win|loss|event|alert: audio cues, printed", AudioAsync);
    }

    /// <summary>
    /// Dispatches on a lower-cased verb; with no arguments the verb is null and falls through to
    /// the usage exception.
    /// </summary>
    private async Task AudioAsync(string[] args)
    {
        var verb = args.FirstOrDefault()?.ToLowerInvariant();
        if (verb is "on" or "off")
        {
            // The layout is saved before Audio.ApplySettings, so the stored layout and the running
            // player get the same settings.
            var layout = await WorkspaceCoordinator.LoadLayoutAsync();
            var settings = layout.Audio with { Enabled = verb == "on" };
            await WorkspaceCoordinator.SaveLayoutAsync(layout with { Audio = settings });
            Audio.ApplySettings(settings);
            Output.WriteLine($"Audio {(settings.Enabled ? "on" : "off")}: bell {settings.MarketBellEnabled}, trade sounds {settings.TradeSoundsEnabled}, volume {settings.Volume}.");
        }
        else if (verb == "voice" && args.Length >= 3)
        {
            // KEY is the second argument; an unsubscribed instrument throws before any preference
            // is loaded.
            var state = RequireState(args[1..2]);
            var mode = args[2].ToLowerInvariant() switch
            {
                "realtime" => QuoteVoiceMode.RealTime, "rounded" => QuoteVoiceMode.RoundedOnly,
                "timer" => QuoteVoiceMode.Timer, "none" => QuoteVoiceMode.None,
                _ => throw new ArgumentException("Use realtime, rounded, timer or none.")
            };
            // Voice settings are stored per instrument, in that instrument's preferences.
            var preferences = await Workspace.LoadPreferencesAsync(state.Instrument.StableKey);
            var voice = preferences.Audio.Voice with { Mode = mode };
            // Seconds are optional; when omitted, the stored timer length is kept.
            if (args.Length > 3) voice = voice with { TimerSeconds = int.Parse(args[3], CultureInfo.InvariantCulture) };
            await Workspace.SavePreferencesAsync(preferences with { Audio = preferences.Audio with { Voice = voice } });
            Output.WriteLine($"{state.Instrument.DisplaySymbol}: voice {mode}.");
        }
        else if (verb == "test" && args.Length >= 2)
        {
            // For speech, the instrument key is args[2], so "audio test speech" without a key
            // throws in RequireState.
            var now = Time.GetUtcNow();
            var cue = args[1].ToLowerInvariant() switch
            {
                "speech" => Audio.CreateTestSpeechCue(RequireState(args[2..]), now),
                "bell" => Audio.CreateTestWorkspaceSoundCue(AudioCueKind.MarketBell, now),
                "entry" => Audio.CreateTestWorkspaceSoundCue(AudioCueKind.TradeEntry, now),
                "win" => Audio.CreateTestWorkspaceSoundCue(AudioCueKind.TradeExitWin, now),
                "loss" => Audio.CreateTestWorkspaceSoundCue(AudioCueKind.TradeExitLoss, now),
                "event" => Audio.CreateTestWorkspaceSoundCue(AudioCueKind.MarketEvent, now),
                "alert" => Audio.CreateTestWorkspaceSoundCue(AudioCueKind.MarketAlert, now),
                _ => throw new ArgumentException("Test speech KEY, bell, entry, win, loss, event or alert.")
            };
            // A cue with no configured sound comes back null and is reported instead of printed.
            if (cue is null) Output.WriteLine("No sound is configured for this cue.");
            else PrintCue(cue);
        }
        else throw new ArgumentException("Use audio on|off, audio voice KEY MODE or audio test KIND.");
    }

    /// <summary>
    /// Session-marker prices and non-empty evidence are appended only when present.
    /// </summary>
    private void PrintEvent(MarketAnalysisEvent item) =>
        Output.WriteLine($"{item.TimestampUtc:HH:mm:ss}Z {item.DisplaySymbol,-10} {item.Kind} {item.Message}" +
            (item.SessionMarker is { } marker ? $" {F(marker.Price)} against previous close {F(marker.PreviousClose)} ({Pct(marker.VariationPercent)})" : "") +
            (item.Evidence.Length > 0 ? $" [{item.Evidence}]" : ""));

    /// <summary>The runtime state named by a stable key or a symbol.</summary>
    private InstrumentRuntimeState? StateOf(string? name) => string.IsNullOrWhiteSpace(name) ? null
        : Runtime.Snapshot().FirstOrDefault(state => state.Instrument.StableKey.Equals(name, StringComparison.OrdinalIgnoreCase))
          ?? Runtime.Snapshot().FirstOrDefault(state => state.Instrument.DisplaySymbol.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only the first argument is resolved; the error names it, or says "named" when no argument
    /// was given.
    /// </summary>
    private InstrumentRuntimeState RequireState(string[] args) =>
        (args.Length > 0 ? StateOf(args[0]) : null)
        ?? throw new ArgumentException($"No instrument {(args.Length > 0 ? args[0] : "named")} in the workspace: subscribe it first.");

    /// <summary>
    /// The first name= argument wins and the text after the equals sign is returned: "sort=Symbol"
    /// gives "Symbol", and a missing option gives null.
    /// </summary>
    private static string? Option(string[] args, string name) =>
        args.FirstOrDefault(arg => arg.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))?[(name.Length + 1)..];

    /// <summary>
    /// Prints up to four decimals without trailing zeros, so 12.50000 prints "12.5".
    /// </summary>
    private static string F(decimal? value) => value?.ToString("0.####", CultureInfo.InvariantCulture) ?? "—";
    /// <summary>
    /// The value is already a percentage and is only rounded to two decimals, so 1.234 prints
    /// "1.23%".
    /// </summary>
    private static string Pct(decimal? value) => value is null ? "—" : value.Value.ToString("0.00", CultureInfo.InvariantCulture) + "%";
}
