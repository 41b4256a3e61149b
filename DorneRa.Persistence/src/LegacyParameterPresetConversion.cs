/*
 * Turns a legacy Parameters dataset of name/value rows into a proposed WorkspacePreset with one
 * review row per source row, writes a captured preset back out as legacy name/value pairs, and
 * builds a saved preset from a finished review. Review first tries each name against the
 * exact-name global rules, then against the per-instrument suffix rules, whose prefix must resolve
 * to exactly one captured instrument. It then settles the queued voice radio groups, reconsiders
 * mapped truncation rows, and hands the rows and preset through the visibility, quote-position,
 * trade-position and desk-window passes in that order. Each later pass only picks up rows that are
 * still Preserved, so earlier steps decide what later ones see. The rule tables are built once at
 * type initialization and are only read afterwards.
 */
using System.Globalization;
using DorneRa.Domain;

namespace DorneRa.Persistence;

/// <summary>
/// All methods are static and take their working state as arguments. Review passes one mutable row
/// list and a chain of preset copies through its private passes, and every pass replaces list
/// entries with `with` copies rather than changing a row in place.
/// </summary>
public static class LegacyParameterPresetConversion
{
    /// <summary>
    /// Target is the label written into review rows. Parse turns raw source text into canonical
    /// text, or throws ArgumentException to mark the row Invalid or NotSupportedException to keep
    /// it Preserved. Set receives the preset, the instrument key (null for global rules) and the
    /// parsed text, and returns a new preset. Get reads the current value back as text, which is
    /// used for the Before/After columns and for the round-trip check in ExportCurrent.
    /// </summary>
    private sealed record Rule(
        string Target,
        Func<string, string> Parse,
        Func<WorkspacePreset, string, string, WorkspacePreset> Set,
        Func<WorkspacePreset, string, string> Get);

    /// <summary>
    /// IsMdiChild = true marks a legacy MDI child, which is converted with the Mdi frame. The other
    /// windows use the Screen frame.
    /// </summary>
    private static readonly (string Parameter, string Label, bool IsMdiChild)[] DeskPositionTargets =
    {
        ("MAIN_FORM", "Main desk", false),
        ("FORM_MARKETS", "Markets", false),
        ("FORM_TRADING", "Trading", false),
        ("FORM_PARAMETERS", "Parameters", true),
        ("FORM_ACCOUNT", "Accounts", true),
        ("FORM_RECORDS", "Replay", true),
        ("FORM_CLOCK", "Clock", true),
        ("FORM_DASHBOARD", "Dashboard", true),
        ("FORM_WEEKVIEW", "WeekView", false),
        ("FORM_EVENTS", "Events", true),
        ("FORM_DEBUG", "Debug", false),
        ("FORM_HEATMAP", "Heatmap · FR", false),
        ("FORM_HEATMAP_ALTERNATIVE", "Heatmap · US", false)
    };

    /// <summary>
    /// Wider than DeskPositionTargets. For example FORM_OTHER_LOCATION_Y matches here even though
    /// no table entry exists for it, and MAIN_FORM_LOCATION_X matches through the MAIN_FORM_
    /// prefix. Per-instrument names such as FUT_CAC40_FORM_LOCATION_X do not start with FORM_, so
    /// they fall to the quote-position rules instead.
    /// </summary>
    public static bool IsDeskPositionParameter(string parameter) =>
        (parameter.StartsWith("FORM_", StringComparison.Ordinal) ||
            parameter.StartsWith("MAIN_FORM_", StringComparison.Ordinal)) &&
        (parameter.EndsWith("_LOCATION_X", StringComparison.Ordinal) ||
            parameter.EndsWith("_LOCATION_Y", StringComparison.Ordinal));

    /// <summary>
    /// Converts each listed desk window's X/Y pair through the mapping frame chosen by its
    /// IsMdiChild flag, and writes the result to the main window, a regional heatmap, a floating
    /// window or the DeskWindows dictionary. Only rows still Preserved after the earlier passes are
    /// considered.
    /// </summary>
    private static WorkspacePreset ReviewDeskWindowPositions(
        WorkspacePreset captured,
        WorkspacePreset proposed,
        List<LegacyParameterReviewRow> rows,
        LegacyDeskWindowMapping? mapping)
    {
        // Without a mapping the rows keep the Preserved disposition and the note that
        // PreservedReason gave them in Review.
        if (mapping is null) return proposed;
        // Validation runs before any row is touched, so anything it raises leaves the rows exactly
        // as Review left them.
        mapping.Validate();
        // Existing WinForms coordinates must never be interpreted implicitly.
        for (var i = 0; i < rows.Count; i++)
        {
            // A desk-position-shaped name that is absent from the table gets only a new note. Its
            // disposition stays Preserved and nothing is written to the layout.
            if (IsDeskPositionParameter(rows[i].Parameter) &&
                rows[i].Disposition == LegacyParameterDisposition.Preserved &&
                !DeskPositionTargets.Any(target =>
                    rows[i].Parameter == $"{target.Parameter}_LOCATION_X" ||
                    rows[i].Parameter == $"{target.Parameter}_LOCATION_Y"))
            {
                rows[i] = rows[i] with
                {
                    Note = "This window or regional HeatMap frame requires its own placement review. Source coordinates kept; no desk-window identity inferred."
                };
            }
        }

        // window is rebuilt as the loop goes: the Main desk, heatmap and floating branches each
        // replace it. windows is a fresh case-insensitive copy, so assignments to it never reach
        // proposed until the final return.
        var window = proposed.Layout.Window;
        var windows = new Dictionary<string, DeskWindowLayout>(window.DeskWindows, StringComparer.OrdinalIgnoreCase);
        foreach (var target in DeskPositionTargets)
        {
            // Four optional windows need an explicit opt-in flag on the mapping. Every other
            // target is always converted.
            var selected = target.Label switch
            {
                "Events" => mapping.ConvertEvents,
                "Debug" => mapping.ConvertDebug,
                "Heatmap · FR" => mapping.ConvertHeatMapFr,
                "Heatmap · US" => mapping.ConvertHeatMapUs,
                _ => true
            };
            if (!selected)
            {
                // For an unselected window, only Preserved rows get the note. The source value and
                // the captured geometry both stay as they are.
                for (var i = 0; i < rows.Count; i++)
                {
                    if (rows[i].Disposition == LegacyParameterDisposition.Preserved &&
                        (rows[i].Parameter == $"{target.Parameter}_LOCATION_X" ||
                         rows[i].Parameter == $"{target.Parameter}_LOCATION_Y"))
                        rows[i] = rows[i] with
                        {
                            Note = "This optional window requires its own placement review and explicit selection. Source coordinates and captured local geometry kept."
                        };
                }
                continue;
            }

            // Only the review label changes here: the DeskWindows key and the "Replay" note test
            // below still use target.Label.
            var label = target.Label == "Replay" ? "Records" : target.Label;
            // Collects every row carrying either axis name, together with its list index. Review
            // marks a repeated name Invalid, so a duplicate shows up here as a second,
            // non-Preserved entry.
            var pair = rows.Select((row, index) => (row, index))
                .Where(item => item.row.Parameter == $"{target.Parameter}_LOCATION_X" || item.row.Parameter == $"{target.Parameter}_LOCATION_Y")
                .ToArray();
            // Any non-Preserved member, such as a duplicate that Review already marked Invalid,
            // blocks the whole window. The remaining Preserved axes are then marked Invalid too.
            if (pair.Length > 0 && pair.Any(item => item.row.Disposition != LegacyParameterDisposition.Preserved))
            {
                Mark(LegacyParameterDisposition.Invalid, "Duplicate or invalid source row prevents this complete window position from being converted.");
                continue;
            }
            // With no rows at all, Mark has nothing to change and the window is simply skipped.
            // With a single axis, that row stays Preserved with the incomplete-pair note.
            if (pair.Length != 2)
            {
                Mark(LegacyParameterDisposition.Preserved, "Incomplete window X/Y pair. Captured position kept; no missing axis inferred.");
                continue;
            }

            // A local function declared after its first calls, which is legal in C#. It rewrites
            // only rows that are still Preserved, so a duplicate keeps its own Invalid note, and
            // it labels them with label.
            void Mark(LegacyParameterDisposition disposition, string note)
            {
                foreach (var item in pair.Where(item => item.row.Disposition == LegacyParameterDisposition.Preserved))
                    rows[item.index] = item.row with { Disposition = disposition, Target = label, Note = note };
            }

            // At this point pair holds exactly two Preserved rows with distinct names, one ending
            // in _X and one in _Y, so each Single call finds one row. NumberStyles.Integer accepts
            // surrounding whitespace and a leading sign, for example " -15" parses as -15.
            if (!int.TryParse(pair.Single(item => item.row.Parameter.EndsWith("_X", StringComparison.Ordinal)).row.SourceValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var sourceX) ||
                !int.TryParse(pair.Single(item => item.row.Parameter.EndsWith("_Y", StringComparison.Ordinal)).row.SourceValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var sourceY))
            {
                Mark(LegacyParameterDisposition.Invalid, "Expected two signed WinForms integer coordinates.");
                continue;
            }
            // A -32000 on either axis keeps both rows Preserved. The other axis is not converted
            // on its own.
            if (sourceX == -32000 || sourceY == -32000)
            {
                Mark(LegacyParameterDisposition.Preserved, "Legacy -32000 placeholder coordinate. Captured position kept; no normal position inferred.");
                continue;
            }

            var frame = target.IsMdiChild ? mapping.Mdi : mapping.Screen;
            // Worked example: source 1300 with source origin 100, source scale 1, target origin 0
            // and target scale 1.25 gives 0 + (1300 - 100) / 1 × 1.25 = 1500. The IsMdiChild flag of the
            // target picks the MDI frame over the screen frame.
            var newX = frame.TargetX + ((double)sourceX - frame.SourceX) / frame.SourceScale * frame.TargetScale;
            var newY = frame.TargetY + ((double)sourceY - frame.SourceY) / frame.SourceScale * frame.TargetScale;
            // Results outside ±1,000,000 are rejected rather than clamped. The bound also keeps
            // the later int conversion far inside Int32 range; for example, 1500 from the worked
            // example passes.
            if (newX is < -1_000_000 or > 1_000_000 || newY is < -1_000_000 or > 1_000_000)
            {
                Mark(LegacyParameterDisposition.Invalid, "Converted window position exceeds -1000000–1000000. Review origins and scales; no clipping applied.");
                continue;
            }

            // AwayFromZero rounds 1500.5 to 1501 and -2.5 to -3, so a half pixel never rounds
            // toward zero.
            int x = (int)Math.Round(newX, MidpointRounding.AwayFromZero);
            int y = (int)Math.Round(newY, MidpointRounding.AwayFromZero);
            var capturedWindow = captured.Layout.Window;
            // The existing DeskWindows entry, or a new one, is only used by the final else branch.
            // Its size and other fields carry over, and only X and Y change.
            var desk = windows.GetValueOrDefault(target.Label) ?? new DeskWindowLayout();
            var floating = target.Label is "Clock" or "Dashboard" or "WeekView";
            // Main desk writes the top-level window X/Y. The two heatmap labels write the FR or US
            // regional position, chosen by the label's final letters. Clock, Dashboard and
            // WeekView go through FloatingWindowPositions, and everything else lands in the copied
            // windows dictionary.
            if (target.Label == "Main desk")
                window = window with { X = x, Y = y };
            else if (target.Label.StartsWith("Heatmap · ", StringComparison.Ordinal))
                window = window with
                {
                    HeatMap = HeatMapRegionalPositions.Set(
                        window.HeatMap,
                        new HeatMapRegionPosition(target.Label.EndsWith("FR", StringComparison.Ordinal) ? "FR" : "US", x, y))
                };
            else if (floating)
                window = FloatingWindowPositions.Set(window, new FloatingWindowPosition(target.Label, x, y));
            else
                windows[target.Label] = desk with { X = x, Y = y };
            // Both rows become Mapped. Before is read from captured, not from the evolving window,
            // so it shows the value from before the review even when another step already changed
            // that window.
            foreach (var item in pair)
            {
                var isX = item.row.Parameter.EndsWith("_X", StringComparison.Ordinal);
                // FR heatmap reads HeatMap.X/Y and US reads AlternativeX/AlternativeY. Ordinary
                // desk windows report null, shown as "Not saved", when captured has no DeskWindows
                // entry under that label.
                object? before = target.Label switch
                {
                    "Main desk" => isX ? capturedWindow.X : capturedWindow.Y,
                    "Clock" => (double?)(isX ? capturedWindow.FloatingClock.X : capturedWindow.FloatingClock.Y),
                    "Dashboard" => (double?)(isX ? capturedWindow.FloatingDashboard.X : capturedWindow.FloatingDashboard.Y),
                    "WeekView" => (double?)(isX ? capturedWindow.FloatingWeekView.X : capturedWindow.FloatingWeekView.Y),
                    "Heatmap · FR" => (double?)(isX ? capturedWindow.HeatMap.X : capturedWindow.HeatMap.Y),
                    "Heatmap · US" => (double?)(isX ? capturedWindow.HeatMap.AlternativeX : capturedWindow.HeatMap.AlternativeY),
                    _ => capturedWindow.DeskWindows.GetValueOrDefault(target.Label) is { } savedDesk
                        ? (double?)(isX ? savedDesk.X : savedDesk.Y) : null
                };
                // The note is formatted with FormattableString.Invariant, so fractional origins
                // and scales always print with a '.' separator. Heatmap and Replay targets get an
                // extra sentence appended.
                rows[item.index] = item.row with
                {
                    Disposition = LegacyParameterDisposition.Mapped,
                    Target = $"{label} · Saved screen {(isX ? "X" : "Y")}",
                    Before = before is null ? "Not saved" : Text(before),
                    After = Text(isX ? x : y),
                    Note =
                        FormattableString.Invariant($"{(target.IsMdiChild ? "Legacy MDI child" : "Legacy screen window")} mapping: source origin ({frame.SourceX}, {frame.SourceY}), scale {frame.SourceScale}; target origin ({frame.TargetX}, {frame.TargetY}), scale {frame.TargetScale}. Target = target origin + (source - source origin) / source scale × target scale; rounded to screen pixels. Captured dimensions, maximized state and opening choices kept.") +
                        (target.Label.StartsWith("Heatmap · ", StringComparison.Ordinal)
                            ? " This selected regional Heatmap position uses the screen mapping above. Captured FR/US sizes, market, grouping, refresh interval, hidden quotes and resize option kept."
                            : "") +
                        (target.Label == "Replay"
                            ? " Records maps to the existing Replay window, with its three zones unchanged."
                            : "")
                };
            }
        }
        // The accumulated window record receives the copied dictionary in one step, keeping X/Y,
        // heatmap and floating changes made in the loop together with the desk-window changes.
        return proposed with { Layout = proposed.Layout with { Window = window with { DeskWindows = windows } } };
    }

    /// <summary>
    /// Builds the exact-name rules, compared ordinally. Dictionary.Add throws on a repeated key, so
    /// listing the same source name twice would make type initialization fail.
    /// </summary>
    private static Dictionary<string, Rule> GlobalRules()
    {
        var rules = new Dictionary<string, Rule>(StringComparer.Ordinal);
        // Local helper for settings under Layout.Audio. The instrument-key argument is ignored,
        // and Get turns the chosen property into invariant text through Text.
        void Audio(string source, string target, Func<string, string> parse,
            Func<WorkspaceAudioSettings, string, WorkspaceAudioSettings> set,
            Func<WorkspaceAudioSettings, object?> get) =>
            rules.Add(source, new Rule(
                $"Audio.{target}", parse,
                (p, _, v) => p with { Layout = p.Layout with { Audio = set(p.Layout.Audio, v) } },
                (p, _) => Text(get(p.Layout.Audio))));

        // Bool hands the setter "True" or "False", so the bool.Parse inside the setter always
        // succeeds on parsed input.
        Audio("PARAMETERS_ACTIVATE_AUDIO", "Enabled", Bool, (a, v) => a with { Enabled = bool.Parse(v) }, a => a.Enabled);
        // Volume must be a whole number from 0 to 100 inclusive; for example "101" is rejected as
        // Invalid.
        Audio("PARAMETERS_AUDIO_VOLUME", "Volume", v => Int(v, 0, 100), (a, v) => a with { Volume = int.Parse(v, CultureInfo.InvariantCulture) }, a => a.Volume);
        Audio("PARAMETERS_NOTIFICATIONS_MARKET_EVENTS", "MarketEventsEnabled", Bool, (a, v) => a with { MarketEventsEnabled = bool.Parse(v) }, a => a.MarketEventsEnabled);
        Audio("PARAMETERS_NOTIFICATIONS_MARKET_ALERTS", "MarketAlertsEnabled", Bool, (a, v) => a with { MarketAlertsEnabled = bool.Parse(v) }, a => a.MarketAlertsEnabled);
        Audio("PARAMETERS_NOTIFICATIONS_MARKET_BELL", "MarketBellEnabled", Bool, (a, v) => a with { MarketBellEnabled = bool.Parse(v) }, a => a.MarketBellEnabled);
        Audio("PARAMETERS_NOTIFICATIONS_TRADES_SOUNDS", "TradeSoundsEnabled", Bool, (a, v) => a with { TradeSoundsEnabled = bool.Parse(v) }, a => a.TradeSoundsEnabled);
        // Sound-path rules accept only names from the Sounds list and store them as "wav/<name>".
        // Anything else throws NotSupportedException, which Review reports as Preserved with the
        // current path kept.
        Audio("PARAMETERS_NOTIFICATIONS_MARKET_EVENTS_SOUND", "MarketEventSoundPath", Sound, (a, v) => a with { MarketEventSoundPath = v }, a => a.MarketEventSoundPath);
        Audio("PARAMETERS_NOTIFICATIONS_MARKET_ALERTS_SOUND", "MarketAlertSoundPath", Sound, (a, v) => a with { MarketAlertSoundPath = v }, a => a.MarketAlertSoundPath);
        Audio("PARAMETERS_NOTIFICATIONS_MARKET_BELL_SOUND", "MarketBellSoundPath", Sound, (a, v) => a with { MarketBellSoundPath = v }, a => a.MarketBellSoundPath);
        Audio("PARAMETERS_NOTIFICATIONS_TRADES_ENTRY_SOUND", "TradeEntrySoundPath", Sound, (a, v) => a with { TradeEntrySoundPath = v }, a => a.TradeEntrySoundPath);
        Audio("PARAMETERS_NOTIFICATIONS_TRADES_EXIT_WIN_SOUND", "TradeExitWinSoundPath", Sound, (a, v) => a with { TradeExitWinSoundPath = v }, a => a.TradeExitWinSoundPath);
        Audio("PARAMETERS_NOTIFICATIONS_TRADES_EXIT_LOSS_SOUND", "TradeExitLossSoundPath", Sound, (a, v) => a with { TradeExitLossSoundPath = v }, a => a.TradeExitLossSoundPath);

        // A FORM_DEBUG name that is not a position, so it is matched here exactly and never
        // reaches the desk-window pass.
        rules.Add("FORM_DEBUG_LOGS_PERFORMANCE", new Rule(
            "PerformanceRuntimeLoggingEnabled", Bool,
            (p, _, v) => p with { Layout = p.Layout with { PerformanceRuntimeLoggingEnabled = bool.Parse(v) } },
            (p, _) => Text(p.Layout.PerformanceRuntimeLoggingEnabled)));
        // The Events and Debug window rules share this dictionary, so their names must not collide
        // with the names above.
        AddOperatorWindowRules(rules);
        // One legacy value drives the desk-level duration and every card's
        // Display.HighlightDurationMs. The preferences dictionary is rebuilt case-insensitively
        // with each card replaced, and Get reports the FlashDurations summary so Before/After show
        // the spread across cards. Accepted values run from 100 to 5000.
        rules.Add("PARAMETERS_SYSTEM_DISPLAY_EFFECTS_DURATION", new Rule(
            "QuoteHighlightDurationMs (desk and captured cards)",
            v => Int(v, 100, 5000),
            (p, _, v) => p with
            {
                Layout = p.Layout with { QuoteHighlightDurationMs = int.Parse(v, CultureInfo.InvariantCulture) },
                Preferences = p.Preferences.ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value with { Display = pair.Value.Display with { HighlightDurationMs = int.Parse(v, CultureInfo.InvariantCulture) } },
                    StringComparer.OrdinalIgnoreCase)
            },
            (p, _) => FlashDurations(p)));
        return rules;
    }

    /// <summary>
    /// Groups cards by duration in ascending order. For example, a desk at 400 with cards at 250,
    /// 250 and 400 gives "Desk 400; cards 250 ms (2), 400 ms (1)", and with no cards the text ends
    /// after "cards ".
    /// </summary>
    private static string FlashDurations(WorkspacePreset preset) =>
        "Desk " + preset.Layout.QuoteHighlightDurationMs + "; cards " +
        string.Join(", ", preset.Preferences.Values
            .GroupBy(p => p.Display.HighlightDurationMs)
            .OrderBy(group => group.Key)
            .Select(group => group.Key + " ms (" + group.Count() + ")"));

    /// <summary>
    /// Invariant formatting keeps numbers such as 1.5 culture-neutral. Booleans print as
    /// "True"/"False", and null gives an empty string.
    /// </summary>
    private static string Text(object? value) => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Keys are suffixes; Review strips the matched suffix and treats the rest as an instrument
    /// prefix. Set copies Preferences case-insensitively and replaces one entry, and both Set and
    /// Get index Preferences[key], so the key must already be present. Review ensures this by
    /// adding defaults for every instrument first.
    /// </summary>
    private static Dictionary<string, Rule> QuoteRules()
    {
        var rules = new Dictionary<string, Rule>(StringComparer.Ordinal);
        void Quote(string suffix, string target, Func<string, string> parse,
            Func<QuotePreferences, string, QuotePreferences> set,
            Func<QuotePreferences, object?> get) =>
            rules.Add(suffix, new Rule(
                target, parse,
                (p, key, v) => p with { Preferences = new Dictionary<string, QuotePreferences>(p.Preferences, StringComparer.OrdinalIgnoreCase) { [key] = set(p.Preferences[key], v) } },
                (p, key) => Text(get(p.Preferences[key]))));
        // Prepends "_TRIGGERS_" to the source name and "Triggers." to the target, and routes the
        // set/get through the Triggers sub-record.
        void Trigger(string name, string property, Func<string, string> parse,
            Func<QuoteTriggerPreferences, string, QuoteTriggerPreferences> set,
            Func<QuoteTriggerPreferences, object?> get) =>
            Quote("_TRIGGERS_" + name, "Triggers." + property, parse,
                (p, v) => p with { Triggers = set(p.Triggers, v) }, p => get(p.Triggers));

        // True selects Percentage and False selects Points. Get returns the enum name, which Bool
        // cannot parse back, so ExportCurrent writes the boolean itself for this suffix.
        Quote("_UNIT_POURCENT", "Display.DeltaDisplayMode", Bool,
            (p, v) => p with { Display = p.Display with { DeltaDisplayMode = bool.Parse(v) ? DeltaDisplayMode.Percentage : DeltaDisplayMode.Points } },
            p => p.Display.DeltaDisplayMode);
        Quote("_CHARTS_VOLUMES", "Chart.ShowVolume", Bool, (p, v) => p with { Chart = p.Chart with { ShowVolume = bool.Parse(v) } }, p => p.Chart.ShowVolume);
        Quote("_OPTIONS_CONTRACTNAME", "Audio.Voice.IncludeInstrumentName", Bool,
            (p, v) => p with { Audio = p.Audio with { Voice = p.Audio.Voice with { IncludeInstrumentName = bool.Parse(v) } } }, p => p.Audio.Voice.IncludeInstrumentName);
        Quote("_OPTIONS_UNIT", "Audio.Voice.IncludeUnit", Bool,
            (p, v) => p with { Audio = p.Audio with { Voice = p.Audio.Voice with { IncludeUnit = bool.Parse(v) } } }, p => p.Audio.Voice.IncludeUnit);
        // Timer interval in seconds, accepted from 1 to 3600 inclusive.
        Quote("_FREQUENCY_TIMERVALUE", "Audio.Voice.TimerSeconds", v => Int(v, 1, 3600),
            (p, v) => p with { Audio = p.Audio with { Voice = p.Audio.Voice with { TimerSeconds = int.Parse(v, CultureInfo.InvariantCulture) } } }, p => p.Audio.Voice.TimerSeconds);
        // The source holds a count from 0 to 3 that is stored as 3 minus the count: source 1
        // becomes 2 fraction digits. Get returns the stored digits, so ExportCurrent converts back
        // with 3 minus digits, and Review later reconsiders these rows when the final value mode
        // is not Last.
        Quote("_VOICE_TRUNCATE_Y", "Audio.Voice.FractionDigitsToSpeak", v => Int(v, 0, 3),
            (p, v) => p with { Audio = p.Audio with { Voice = p.Audio.Voice with { FractionDigitsToSpeak = 3 - int.Parse(v, CultureInfo.InvariantCulture) } } }, p => p.Audio.Voice.FractionDigitsToSpeak);
        // Each of the four names yields an _ENABLE rule and a _PATH rule. foreach gives each
        // iteration its own name variable, so every closure below keeps the name of its own pass.
        foreach (var name in new[] { "PRICEMOVE", "QUANTITYMOVE", "NEWHIGH", "NEWLOW" })
        {
            // Switching on true with guards picks the property from name and the path flag. The
            // last two arms serve NEWLOW, the only name left after the three explicit checks.
            QuoteSoundPreferences SoundSet(QuoteSoundPreferences a, string v, bool path) => true switch
            {
                _ when name == "PRICEMOVE" && !path => a with { PriceMoveEnabled = bool.Parse(v) },
                _ when name == "PRICEMOVE" => a with { PriceMovePath = v },
                _ when name == "QUANTITYMOVE" && !path => a with { QuantityMoveEnabled = bool.Parse(v) },
                _ when name == "QUANTITYMOVE" => a with { QuantityMovePath = v },
                _ when name == "NEWHIGH" && !path => a with { NewHighEnabled = bool.Parse(v) },
                _ when name == "NEWHIGH" => a with { NewHighPath = v },
                _ when !path => a with { NewLowEnabled = bool.Parse(v) },
                _ => a with { NewLowPath = v }
            };
            object? SoundGet(QuoteSoundPreferences a, bool path) => true switch
            {
                _ when name == "PRICEMOVE" && !path => a.PriceMoveEnabled,
                _ when name == "PRICEMOVE" => a.PriceMovePath,
                _ when name == "QUANTITYMOVE" && !path => a.QuantityMoveEnabled,
                _ when name == "QUANTITYMOVE" => a.QuantityMovePath,
                _ when name == "NEWHIGH" && !path => a.NewHighEnabled,
                _ when name == "NEWHIGH" => a.NewHighPath,
                _ when !path => a.NewLowEnabled,
                _ => a.NewLowPath
            };
            // The cast gives the conditional a common delegate type between the two method groups;
            // path rules parse with Sound and enable rules with Bool.
            void SoundRule(string suffix, string target, bool isPath) =>
                Quote(suffix, target, isPath ? (Func<string, string>)Sound : Bool,
                    (p, v) => p with { Audio = p.Audio with { Sounds = SoundSet(p.Audio.Sounds, v, isPath) } },
                    p => SoundGet(p.Audio.Sounds, isPath));
            SoundRule($"_SOUND_{name}_ENABLE", $"Audio.Sounds.{name}Enabled", false);
            SoundRule($"_SOUND_{name}_PATH", $"Audio.Sounds.{name}Path", true);
        }

        // Block and transaction thresholds must be integers of at least 1; spread thresholds go
        // through PositiveDecimal and must be greater than zero.
        Trigger("BOOK_BLOCK_EVENT_CHECK", "BookBlockEventEnabled", Bool, (p, v) => p with { BookBlockEventEnabled = bool.Parse(v) }, p => p.BookBlockEventEnabled);
        Trigger("BOOK_BLOCK_EVENT_VALUE", "BookBlockEventValue", v => Int(v, 1, int.MaxValue), (p, v) => p with { BookBlockEventValue = int.Parse(v, CultureInfo.InvariantCulture) }, p => p.BookBlockEventValue);
        Trigger("BOOK_BLOCK_ALERT_CHECK", "BookBlockAlertEnabled", Bool, (p, v) => p with { BookBlockAlertEnabled = bool.Parse(v) }, p => p.BookBlockAlertEnabled);
        Trigger("BOOK_BLOCK_ALERT_VALUE", "BookBlockAlertValue", v => Int(v, 1, int.MaxValue), (p, v) => p with { BookBlockAlertValue = int.Parse(v, CultureInfo.InvariantCulture) }, p => p.BookBlockAlertValue);
        Trigger("BOOK_SPREAD_LIQUIDITY_CHECK", "BookSpreadLiquidityEnabled", Bool, (p, v) => p with { BookSpreadLiquidityEnabled = bool.Parse(v) }, p => p.BookSpreadLiquidityEnabled);
        Trigger("BOOK_SPREAD_LIQUIDITY_VALUE", "BookSpreadLiquidityValue", PositiveDecimal, (p, v) => p with { BookSpreadLiquidityValue = decimal.Parse(v, CultureInfo.InvariantCulture) }, p => p.BookSpreadLiquidityValue);
        Trigger("BOOK_SPREAD_ALERT_CHECK", "BookSpreadAlertEnabled", Bool, (p, v) => p with { BookSpreadAlertEnabled = bool.Parse(v) }, p => p.BookSpreadAlertEnabled);
        Trigger("BOOK_SPREAD_ALERT_VALUE", "BookSpreadAlertValue", PositiveDecimal, (p, v) => p with { BookSpreadAlertValue = decimal.Parse(v, CultureInfo.InvariantCulture) }, p => p.BookSpreadAlertValue);
        Trigger("TAPE_TRANSACTION_EVENT_CHECK", "TapeTransactionEventEnabled", Bool, (p, v) => p with { TapeTransactionEventEnabled = bool.Parse(v) }, p => p.TapeTransactionEventEnabled);
        Trigger("TAPE_TRANSACTION_EVENT_VALUE", "TapeTransactionEventValue", v => Int(v, 1, int.MaxValue), (p, v) => p with { TapeTransactionEventValue = int.Parse(v, CultureInfo.InvariantCulture) }, p => p.TapeTransactionEventValue);
        Trigger("TAPE_TRANSACTION_ALERT_CHECK", "TapeTransactionAlertEnabled", Bool, (p, v) => p with { TapeTransactionAlertEnabled = bool.Parse(v) }, p => p.TapeTransactionAlertEnabled);
        Trigger("TAPE_TRANSACTION_ALERT_VALUE", "TapeTransactionAlertValue", v => Int(v, 1, int.MaxValue), (p, v) => p with { TapeTransactionAlertValue = int.Parse(v, CultureInfo.InvariantCulture) }, p => p.TapeTransactionAlertValue);
        return rules;
    }

    /// <summary>
    /// Adds global rules for the Events and Debug window settings. A null settings record is
    /// replaced by a new default instance in both Set and Get, and Normalize runs on the result of
    /// each Set.
    /// </summary>
    private static void AddOperatorWindowRules(Dictionary<string, Rule> rules)
    {
        void Events(string source, string target, Func<string, string> parse,
            Func<EventsWindowSettings, string, EventsWindowSettings> set,
            Func<EventsWindowSettings, object> get) =>
            rules.Add(source, new Rule(
                "Window.EventsSettings." + target,
                parse,
                (p, _, v) => p with
                {
                    Layout = p.Layout with
                    {
                        Window = p.Layout.Window with
                        {
                            EventsSettings = set(p.Layout.Window.EventsSettings ?? new EventsWindowSettings(), v).Normalize()
                        }
                    }
                },
                (p, _) => Text(get(p.Layout.Window.EventsSettings ?? new EventsWindowSettings()))));
        // Source 1 selects Logs, 2 selects System, and 0 selects Events; the read-back gives the number.
        Events("FORM_EVENTS_ACTIVETAB", "ActiveTab", value => Int(value, 0, 2),
            (a, v) => a with { ActiveTab = v == "1" ? "Logs" : v == "2" ? "System" : "Events" }, a => a.ActiveTab == "Logs" ? 1 : a.ActiveTab == "System" ? 2 : 0);
        Events("FORM_EVENTS_LEGEND", "LegendVisible", Bool, (a, v) => a with { LegendVisible = bool.Parse(v) }, a => a.LegendVisible);
        Events("FORM_EVENTS_ANALOG_NEWSBULLETIN", "NewsVisible", Bool, (a, v) => a with { NewsVisible = bool.Parse(v) }, a => a.NewsVisible);
        // A PARAMETERS_ name that is stored in the Events window settings alongside the
        // FORM_EVENTS_ ones.
        Events("PARAMETERS_SYSTEM_DISPLAY_SMARTTAB", "SmartTab", Bool, (a, v) => a with { SmartTab = bool.Parse(v) }, a => a.SmartTab);
        Events("FORM_EVENTS_EVENTS_SCROLLBAR", "EventsScrollbar", Bool, (a, v) => a with { EventsScrollbar = bool.Parse(v) }, a => a.EventsScrollbar);
        Events("FORM_EVENTS_LOGS_SCROLLBAR", "LogsScrollbar", Bool, (a, v) => a with { LogsScrollbar = bool.Parse(v) }, a => a.LogsScrollbar);

        // Every debug setting is boolean, so Parse is fixed to Bool and the setter receives the
        // already-parsed value.
        void Debug(string source, string target, Func<DebugWindowSettings, bool, DebugWindowSettings> set,
            Func<DebugWindowSettings, object> get) =>
            rules.Add(source, new Rule(
                "Window.DebugSettings." + target,
                Bool,
                (p, _, v) => p with
                {
                    Layout = p.Layout with
                    {
                        Window = p.Layout.Window with
                        {
                            DebugSettings = set(p.Layout.Window.DebugSettings ?? new DebugWindowSettings(), bool.Parse(v)).Normalize()
                        }
                    }
                },
                (p, _) => Text(get(p.Layout.Window.DebugSettings ?? new DebugWindowSettings()))));
        Debug("FORM_DEBUG_ONTOP", "Topmost", (a, v) => a with { Topmost = v }, a => a.Topmost);
        Debug("FORM_DEBUG_COLUMNS_TYPE", "TypeVisible", (a, v) => a with { TypeVisible = v }, a => a.TypeVisible);
        Debug("FORM_DEBUG_ALTERNATE_COLORS", "AlternateColors", (a, v) => a with { AlternateColors = v }, a => a.AlternateColors);
        Debug("FORM_DEBUG_AUTOSCROLL", "AutoScroll", (a, v) => a with { AutoScroll = v }, a => a.AutoScroll);
        Debug("FORM_DEBUG_RECORD_FILE", "RecordFile", (a, v) => a with { RecordFile = v }, a => a.RecordFile);
        Debug("FORM_DEBUG_RECORD_SQLITE", "RecordSqlite", (a, v) => a with { RecordSqlite = v }, a => a.RecordSqlite);
    }

    /// <summary>
    /// bool.TryParse ignores case after trimming, so " FALSE " gives "False". Text such as "1",
    /// "yes" or an empty string throws ArgumentException, and the row becomes Invalid.
    /// </summary>
    private static string Bool(string text)
    {
        if (!bool.TryParse(text.Trim(), out var value)) throw new ArgumentException("Expected true or false.");
        return value.ToString();
    }

    /// <summary>
    /// Both bounds are inclusive. " +7 " becomes "7", while "1e3" and "3.0" fail because
    /// NumberStyles.Integer allows neither exponent nor decimal point.
    /// </summary>
    private static string Int(string text, int min, int max)
    {
        if (!int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) || value < min || value > max)
            throw new ArgumentException($"Expected an integer from {min} to {max}.");
        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A comma is accepted as the decimal point: "2,5" gives "2.5", while "1,000.5" fails the
    /// mixed-separator check. Surrounding whitespace is trimmed before parsing, and
    /// AllowDecimalPoint alone rejects signs, exponents and grouping. Zero and negative values are
    /// refused.
    /// </summary>
    private static string PositiveDecimal(string text)
    {
        text = text.Trim();
        if (text.Contains(',') && text.Contains('.')) throw new ArgumentException("Mixed decimal separators are ambiguous.");
        if (!decimal.TryParse(text.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value) || value <= 0)
            throw new ArgumentException("Expected a positive decimal without grouping separators.");
        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The only sound file names Sound accepts. Matching ignores case, and the stored path uses the
    /// spelling given here.
    /// </summary>
    private static readonly string[] Sounds =
    {
        "Iceberg.wav","KNOCK.wav","ENGAGED.wav","LOSS2.wav","Connected.wav","EVENT.wav","BELL.wav","EVENT2.wav","Bibip.wav",
        "NewHigh.wav","LOSS.wav","NewLow.wav","Alert2.wav","Connected2.wav","WIN.wav","ALERT.wav"
    };
    /// <summary>
    /// Backslashes become slashes before splitting. The last segment must match a listed name; if
    /// there are folders, the immediate parent must be "wav", and no segment may be "." or "..".
    /// For example "C:\\App\\wav\\bell.wav" gives "wav/BELL.wav", a bare "BELL.wav" is also
    /// accepted, and "sounds/BELL.wav" throws NotSupportedException.
    /// </summary>
    private static string Sound(string text)
    {
        var source = text.Trim().Replace('\\', '/');
        var parts = source.Split('/');
        var bare = Sounds.FirstOrDefault(name => name.Equals(parts[^1], StringComparison.OrdinalIgnoreCase));
        if (bare is null ||
            (parts.Length > 1 && !parts[^2].Equals("wav", StringComparison.OrdinalIgnoreCase)) ||
            parts.Any(part => part is "." or ".."))
            throw new NotSupportedException("Custom or unavailable sound path retained in source; current sound kept. Choose its replacement in Audio.");
        return "wav/" + bare;
    }

    /// <summary>
    /// Static initializers run in declaration order, and the builders only store references to
    /// Bool, Int, Sound and the other parsers, so Sounds is read only when a rule actually parses.
    /// </summary>
    private static readonly Dictionary<string, Rule> Globals = GlobalRules();
    private static readonly Dictionary<string, Rule> Quotes = QuoteRules();
    /// <summary>
    /// Radio-group suffixes for the voice mode. Each row carries a boolean, and after the main loop
    /// Review keeps the one option set to true.
    /// </summary>
    private static readonly Dictionary<string, QuoteVoiceMode> Frequency = new(StringComparer.Ordinal)
    {
        ["_FREQUENCY_NONE"] = QuoteVoiceMode.None,
        ["_FREQUENCY_REALTIME"] = QuoteVoiceMode.RealTime,
        ["_FREQUENCY_ROUNDEDONLY"] = QuoteVoiceMode.RoundedOnly,
        ["_FREQUENCY_TIMER"] = QuoteVoiceMode.Timer
    };
    /// <summary>
    /// Radio-group suffixes for the spoken value. Choosing either delta option also sets two
    /// fraction digits in Review.
    /// </summary>
    private static readonly Dictionary<string, QuoteVoiceValueMode> VoiceUnits = new(StringComparer.Ordinal)
    {
        ["_UNIT_VALUE"] = QuoteVoiceValueMode.Last,
        ["_UNIT_PERCENTAGE"] = QuoteVoiceValueMode.DeltaPercent,
        ["_UNIT_POINT"] = QuoteVoiceValueMode.DeltaPoints
    };
    /// <summary>
    /// These suffixes appear in no rule table, so such rows reach Review's fallback as Preserved
    /// and are picked up afterwards by ReviewQuoteSetVisibility.
    /// </summary>
    private static readonly string[] VisibilitySuffixes = { "_FORM_ALTERNATIVE_VISIBLE", "_FORM_VISIBLE", "_FORM_SHOW" };
    /// <summary>
    /// Per-instrument card coordinates, which ReviewQuoteScreenPositions reads. The ALTERNATIVE
    /// forms belong to the US region and the plain forms to FR.
    /// </summary>
    private static readonly string[] PositionSuffixes =
    {
        "_FORM_ALTERNATIVE_LOCATION_X", "_FORM_ALTERNATIVE_LOCATION_Y",
        "_FORM_LOCATION_X", "_FORM_LOCATION_Y"
    };
    /// <summary>
    /// Per-instrument trade window coordinates, which ReviewTradeScreenPositions reads. They do not
    /// end with any PositionSuffixes entry, so the quote-position pass never takes them.
    /// </summary>
    private static readonly string[] TradePositionSuffixes =
    {
        "_FORM_TWSTRADE_LOCATION_X", "_FORM_TWSTRADE_LOCATION_Y"
    };

    /// <summary>
    /// Every instrument answers to SecurityType_Symbol. Since &amp;&amp; binds tighter than ||, a
    /// FUT with trading class FCE, or a FUT CAC40 with multiplier "10", also answers to the FUT_FCE
    /// alias; for example FUT/CAC40/10 yields "FUT_CAC40" and "FUT_FCE". Callers compare these
    /// case-insensitively.
    /// </summary>
    private static IEnumerable<string> Prefixes(ResolvedInstrument instrument)
    {
        yield return instrument.SecurityType + "_" + instrument.Symbol;
        if (instrument.SecurityType == "FUT" && instrument.TradingClass == "FCE" ||
            instrument.SecurityType == "FUT" && instrument.Symbol == "CAC40" && instrument.Multiplier == "10")
            yield return "FUT_FCE";
    }

    /// <summary>
    /// The first matching test wins, so order matters. FORM_TRADING_LOCATION_X gets the
    /// desk-position reason rather than the trading one, and SMTP_TRADING_HOST gets the mail reason
    /// because the SMTP check runs before the TRADING one.
    /// </summary>
    private static string PreservedReason(string name)
    {
        if (name.Contains("_FORM_TWSTRADE_LOCATION_", StringComparison.Ordinal))
            return "Trade screen coordinates retained until their source and target origins/scales are explicitly reviewed.";
        if (IsDeskPositionParameter(name))
            return "Window coordinates retained until screen and legacy desk positions are explicitly reviewed separately. Captured geometry kept.";
        if (name is "MAIN_FORM_WIDTH" or "MAIN_FORM_HEIGHT")
            return "WinForms outer dimensions retained in source. Captured v4 window dimensions kept; no client-size or border conversion inferred.";
        if (name.EndsWith("_TAPE_SHOW_TRADES", StringComparison.Ordinal))
            return "Legacy Trades column visibility is retained; it does not select the v4 trade/bar data mode.";
        if (PositionSuffixes.Any(suffix => name.EndsWith(suffix, StringComparison.Ordinal)))
            return "WinForms stored coordinates retained. They need review of their source origin and scale before becoming canvas positions.";
        if (name.StartsWith("SMTP_", StringComparison.Ordinal))
            return "Legacy mail setting retained in source; not copied into the preset.";
        if (name.Contains("TRADING", StringComparison.Ordinal))
            return "Trading activation or strategy settings require their dedicated review; retained in source.";
        if (name.StartsWith("TWS_", StringComparison.Ordinal))
            return "Broker connection settings stay local to this post; retained in source.";
        return "No established equivalent in this conversion: colors, window state, voice indexes, chart horizons and other settings remain in the source.";
    }

    /// <summary>
    /// The three mappings are optional; a null mapping skips its positional pass and leaves those
    /// rows Preserved.
    /// </summary>
    public static LegacyParameterReview Review(LegacyExchangeDataset dataset, WorkspacePreset captured,
        LegacyQuoteScreenMapping? screenMapping = null, LegacyTradeScreenMapping? tradeScreenMapping = null,
        LegacyDeskWindowMapping? deskWindowMapping = null)
    {
        if (dataset.Format.Family != LegacyExchangeFamily.Parameters)
            throw new ArgumentException("Choose a Parameters file.");

        // Instruments and Preferences are copied, so the TryAdd and indexer writes below change
        // only proposed and never captured's collections.
        var proposed = captured with
        {
            Instruments = captured.Instruments.ToList(),
            Preferences = new Dictionary<string, QuotePreferences>(captured.Preferences, StringComparer.OrdinalIgnoreCase)
        };
        // Quote rule setters index Preferences[key], so every instrument needs an entry first.
        // Existing preferences are kept, and only missing ones get defaults.
        foreach (var instrument in proposed.Instruments)
            proposed.Preferences.TryAdd(instrument.StableKey, QuotePreferences.CreateDefault(instrument.StableKey));
        // Each path below adds exactly one review row per source row, in source order, so
        // rows.Count just before Add is the index the new row will occupy. The radio queue depends
        // on this. used holds exact names; targets collects target labels case-insensitively to
        // catch two sources claiming one field.
        var rows = new List<LegacyParameterReviewRow>();
        var used = new HashSet<string>(StringComparer.Ordinal);
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var radios = new List<(int Index, string Prefix, string Suffix, string? Key, string Value)>();

        for (var i = 0; i < dataset.Rows.Count; i++)
        {
            var row = dataset.Rows[i];
            // The name is trimmed here, but the value is passed untrimmed; the parsers trim it
            // themselves.
            var parameter = row.GetValueOrDefault("parameter")?.Trim() ?? "";
            var value = row.GetValueOrDefault("value");
            // Row numbers are 1-based. SMTP rows show "Kept in source" instead of their value, and
            // a null value shows "(missing)".
            void Add(LegacyParameterDisposition kind, string target, string before, string after, string note)
            {
                rows.Add(new LegacyParameterReviewRow(i + 1, parameter, kind, target, before, after, note)
                { SourceValue = parameter.StartsWith("SMTP_", StringComparison.Ordinal) ? "Kept in source" : value ?? "(missing)" });
            }
            if (parameter.Length == 0 || parameter.Length > 256 || value is null)
            { Add(LegacyParameterDisposition.Invalid, "", "", "", "Missing name/value or name exceeds 256 characters."); continue; }
            // The first occurrence of a name is processed and later copies become Invalid.
            // Comparison is ordinal, so names that differ only in case count as different
            // parameters.
            if (!used.Add(parameter))
            { Add(LegacyParameterDisposition.Invalid, "", "", "", "Duplicate parameter name."); continue; }

            Rule? rule = null;
            string? selectedKey = null;
            var prefix = "";
            if (Globals.TryGetValue(parameter, out rule)) { }
            else
            {
                // Longer suffixes are tried first, so a long key is never shadowed by a shorter
                // one that ends the same way. For example FUT_CAC40_CHARTS_VOLUMES gives suffix
                // _CHARTS_VOLUMES and prefix FUT_CAC40.
                var suffix = Quotes.Keys.Concat(Frequency.Keys).Concat(VoiceUnits.Keys).OrderByDescending(s => s.Length)
                    .FirstOrDefault(s => parameter.EndsWith(s, StringComparison.Ordinal));
                if (suffix is null)
                { Add(LegacyParameterDisposition.Preserved, "", "", "", PreservedReason(parameter)); continue; }
                prefix = parameter[..^suffix.Length];
                // An alias such as FUT_FCE can match several instruments, which makes the row
                // Invalid rather than guessing a contract.
                var matches = proposed.Instruments.Where(instrument => Prefixes(instrument).Contains(prefix, StringComparer.OrdinalIgnoreCase)).ToArray();
                if (matches.Length == 0)
                { Add(LegacyParameterDisposition.Preserved, "", "", "", "No matching type/symbol in the captured desk. Source kept; apply the desired universe and review again."); continue; }
                if (matches.Length != 1)
                { Add(LegacyParameterDisposition.Invalid, "", "", "", "Ambiguous type/symbol: multiple contracts or expiries in the captured desk. Review a desk with one explicit target."); continue; }
                selectedKey = matches[0].StableKey;
                // Radio options are only normalized and queued here. The row stays Preserved until
                // the grouped pass after the loop decides the whole group.
                if (Frequency.ContainsKey(suffix) || VoiceUnits.ContainsKey(suffix))
                {
                    try { var normalized = Bool(value!); radios.Add((rows.Count, prefix, suffix, selectedKey, normalized)); Add(LegacyParameterDisposition.Preserved, selectedKey, "", "", "Radio group awaiting review."); }
                    catch (ArgumentException ex) { Add(LegacyParameterDisposition.Invalid, selectedKey, "", "", ex.Message); }
                    continue;
                }
                rule = Quotes[suffix];
            }
            // The " · " separator after the key is also what the truncation pass uses to recover
            // the instrument key from a row's target.
            var target = (selectedKey is null ? "" : selectedKey + " · ") + rule!.Target;
            try
            {
                // Parse runs before the target is reserved, so a bad value or an unsupported sound
                // path never blocks a later source for the same field. Before is read before Set,
                // and a second source for a field already claimed becomes Invalid.
                var normalized = rule.Parse(value!);
                var before = rule.Get(proposed, selectedKey);
                if (!targets.Add(target)) throw new ArgumentException("Two source parameters map to the same target.");
                proposed = rule.Set(proposed, selectedKey, normalized);
                Add(LegacyParameterDisposition.Mapped, target, before, rule.Get(proposed, selectedKey), "Documented equivalent; absent fields keep the captured value.");
            }
            catch (NotSupportedException ex) { Add(LegacyParameterDisposition.Preserved, target, rule.Get(proposed, selectedKey), rule.Get(proposed, selectedKey), ex.Message); }
            catch (ArgumentException ex) { Add(LegacyParameterDisposition.Invalid, target, "", "", ex.Message); }
        }
        // Groups queued options by instrument key and by kind, mode or value. For example
        // _FREQUENCY_REALTIME=True with the other three False selects RealTime and marks all four
        // rows Mapped. No true option leaves them Preserved, and two true options make them
        // Invalid. Alias prefixes for one instrument fall into the same group.
        foreach (var group in radios.GroupBy(row => (row.Key, Frequency.ContainsKey(row.Suffix))))
        {
            // Values were normalized to "True"/"False" when queued, so bool.Parse cannot fail
            // here.
            var selected = group.Where(row => bool.Parse(row.Value)).ToArray();
            var suffix = group.Key.Item2 ? "Audio.Voice.Mode" : "Audio.Voice.ValueMode";
            var target = group.Key.Item1 + " · " + suffix;
            if (selected.Length != 1 || !targets.Add(target))
            {
                foreach (var row in group) rows[row.Index] = rows[row.Index] with { Disposition = selected.Length > 1 ? LegacyParameterDisposition.Invalid : LegacyParameterDisposition.Preserved, Target = target, Note = selected.Length > 1 ? "Conflicting selected radio options." : "No explicit selected radio option; captured value kept." };
                continue;
            }
            var voice = proposed.Preferences[group.Key.Item1].Audio.Voice;
            var before = group.Key.Item2 ? voice.Mode.ToString() : voice.ValueMode.ToString();
            // Choosing Last keeps the current fraction digits; choosing either delta mode sets
            // them to 2.
            voice = group.Key.Item2
                ? voice with { Mode = Frequency[selected[0].Suffix] }
                : voice with { ValueMode = VoiceUnits[selected[0].Suffix],
                    FractionDigitsToSpeak = VoiceUnits[selected[0].Suffix] == QuoteVoiceValueMode.Last ? voice.FractionDigitsToSpeak : 2 };
            var preferences = proposed.Preferences[group.Key.Item1];
            proposed.Preferences[group.Key.Item1] = preferences with { Audio = preferences.Audio with { Voice = voice } };
            foreach (var row in group)
                rows[row.Index] = rows[row.Index] with
                {
                    Disposition = LegacyParameterDisposition.Mapped,
                    Target = target,
                    Before = before,
                    After = group.Key.Item2 ? voice.Mode.ToString() : voice.ValueMode.ToString(),
                    Note = "Explicit radio selection; delta speech uses two decimals as in legacy. No voice identity inferred from a legacy index."
                };
        }
        // Truncation only applies to last-price speech. When the final value mode is not Last, the
        // mapped truncation row is reverted to Preserved and the digits are restored: 2 if a
        // value-mode selection was mapped in this review, otherwise the captured digits, or 3
        // without captured preferences. Example: captured DeltaPoints with 1 digit and truncation
        // 0, which had set 3, restores 1.
        for (var index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            if (row.Disposition != LegacyParameterDisposition.Mapped || !row.Parameter.EndsWith("_VOICE_TRUNCATE_Y", StringComparison.Ordinal)) continue;
            var key = row.Target[..row.Target.IndexOf(" · ", StringComparison.Ordinal)];
            if (proposed.Preferences[key].Audio.Voice.ValueMode == QuoteVoiceValueMode.Last) continue;
            var restoredPriceDecimals = rows.Any(entry => entry.Disposition == LegacyParameterDisposition.Mapped && entry.Target == key + " · Audio.Voice.ValueMode")
                ? 2
                : captured.Preferences.GetValueOrDefault(key)?.Audio.Voice.FractionDigitsToSpeak ?? 3;
            var preferences = proposed.Preferences[key];
            proposed.Preferences[key] = preferences with { Audio = preferences.Audio with { Voice = preferences.Audio.Voice with { FractionDigitsToSpeak = restoredPriceDecimals } } };
            rows[index] = row with
            {
                Disposition = LegacyParameterDisposition.Preserved,
                After = Text(restoredPriceDecimals),
                Note = "Legacy truncation applies only to last-price speech; captured precision is kept unless a delta unit selection supplies two decimals."
            };
        }

        // Order matters: each pass looks only at rows still Preserved, and the quote-position pass
        // places cards on the layout the visibility pass produced.
        proposed = ReviewQuoteSetVisibility(captured, proposed, rows);
        proposed = ReviewQuoteScreenPositions(captured, proposed, rows, screenMapping);
        proposed = ReviewTradeScreenPositions(captured, proposed, rows, tradeScreenMapping);
        proposed = ReviewDeskWindowPositions(captured, proposed, rows, deskWindowMapping);
        // The review carries the dataset hash, the source row count, the proposed preset, the rows
        // and the mappings used, and Create later copies these into the preset origin.
        return new LegacyParameterReview(dataset.Sha256, dataset.Rows.Count, proposed, rows.AsReadOnly())
        { ScreenMapping = screenMapping, TradeScreenMapping = tradeScreenMapping, DeskWindowMapping = deskWindowMapping };
    }

    /// <summary>
    /// Produces legacy name/value pairs plus notes for everything left out. Rule-based values are
    /// written only when they survive a parse-and-apply round trip; visibility and radio values are
    /// written directly.
    /// </summary>
    public static (IReadOnlyDictionary<string, string> Values, IReadOnlyList<string> Notes) ExportCurrent(WorkspacePreset captured)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var notes = new List<string>
        {
            "Only the documented parameter equivalents are exported. Broker/server settings, SMTP, voice indexes, geometry, colors, " +
            "unsupported chart/trading options and other v4-only fields are not represented. Saved FR/US visibility is represented " +
            "when available; no legacy auto-hide timer or screen coordinates are inferred."
        };
        // Parses the value, applies it to a copy of captured and compares the rule's Get text
        // before and after. Any difference omits the name with a note, and the same happens for
        // names longer than 256 characters.
        void Add(string name, Rule rule, string? key, string value)
        {
            try
            {
                var parsed = rule.Parse(value);
                var copy = rule.Set(captured, key, parsed);
                if (rule.Get(copy, key) != rule.Get(captured, key)) throw new NotSupportedException("This value cannot round-trip through its documented legacy equivalent.");
                if (name.Length > 256) throw new NotSupportedException("The generated parameter name exceeds 256 characters.");
                values.Add(name, parsed);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
            { notes.Add(name + ": omitted — " + ex.Message); }
        }
        // The highlight rule's Get returns a summary that Int cannot parse, so the desk value is
        // exported instead. The round trip then passes only when every card already uses the desk
        // duration: desk 400 with cards 400 and 250 reads back differently and is omitted.
        foreach (var global in Globals)
            Add(global.Key, global.Value, null, global.Key == "PARAMETERS_SYSTEM_DISPLAY_EFFECTS_DURATION"
                ? Text(captured.Layout.QuoteHighlightDurationMs) : global.Value.Get(captured, null));
        // Groups by the primary SecurityType_Symbol prefix only; the FUT_FCE alias is never
        // written.
        foreach (var group in captured.Instruments.GroupBy(i => i.SecurityType + "_" + i.Symbol, StringComparer.OrdinalIgnoreCase))
        {
            if (group.Count() != 1) { notes.Add(group.Key + ": instrument parameters omitted because multiple contracts share a legacy prefix."); continue; }
            var instrument = group.Single();
            var prefix = group.Key;
            var key = instrument.StableKey;
            // Reserves 40 characters for suffixes: a prefix longer than 216 characters drops the
            // whole instrument.
            if (prefix.Length + 40 > 256) { notes.Add(prefix + ": generated parameter names exceed the legacy limit; instrument settings omitted."); continue; }
            // Reads captured preferences directly, without the defaults Review adds, so an
            // instrument without preferences exports nothing.
            if (!captured.Preferences.TryGetValue(key, out var preferences)) { notes.Add(prefix + ": no captured preferences; no default values invented."); continue; }
            // Truncation is exported only for Last speech, the only mode where the review
            // reads it back.
            foreach (var rule in Quotes.Where(rule => rule.Key != "_VOICE_TRUNCATE_Y" || preferences.Audio.Voice.ValueMode == QuoteVoiceValueMode.Last))
            {
                // The two special cases invert what their Get returns: Percentage exports "True",
                // and 2 fraction digits export truncation "1".
                var value = rule.Key switch
                {
                    "_UNIT_POURCENT" => Text(preferences.Display.DeltaDisplayMode == DeltaDisplayMode.Percentage),
                    "_VOICE_TRUNCATE_Y" => Text(3 - preferences.Audio.Voice.FractionDigitsToSpeak),
                    _ => rule.Value.Get(captured, key)
                };
                Add(prefix + rule.Key, rule.Value, key, value);
            }
            // Visibility is written for both regions whenever a card exists, without the
            // round-trip check.
            if (WorkspaceLayouts.FindCard(captured.Layout, key) is not null)
                foreach (var region in new[] { "FR", "US" })
                    values.Add(prefix + (region == "FR" ? "_FORM_VISIBLE" : "_FORM_ALTERNATIVE_VISIBLE"),
                        Text(WorkspaceLayouts.Shows(captured.Layout, LayoutId(region), key)));
            // Each radio group is spelled out as one boolean per option, true where it equals the
            // stored mode or value mode.
            foreach (var voice in Frequency)
                values.Add(prefix + voice.Key, Text(preferences.Audio.Voice.Mode == voice.Value));
            foreach (var unit in VoiceUnits)
                values.Add(prefix + unit.Key, Text(preferences.Audio.Voice.ValueMode == unit.Value));
            // Legacy delta speech always uses two fraction digits, so other stored digits can only
            // be reported in a note.
            if (preferences.Audio.Voice.ValueMode != QuoteVoiceValueMode.Last && preferences.Audio.Voice.FractionDigitsToSpeak != 2)
                notes.Add(prefix + ": legacy delta speech uses two fractional digits; its stored v4 fractional-digit option is not represented.");
        }
        return (new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(values), notes.AsReadOnly());
    }

    /// <summary>
    /// Throws unless the review reports CanCreate, the trimmed name has 1 to 80 characters, and
    /// sourceCopyId is a GUID in 32-digit "N" form. The result gets a new id, the current UTC time
    /// and an origin that copies every review row, with the disposition stored as its enum name.
    /// </summary>
    public static WorkspacePreset Create(LegacyParameterReview review, string name, string sourceCopyId)
    {
        name = name.Trim();
        if (!review.CanCreate)
            throw new InvalidOperationException("Resolve review errors and map at least one setting before creating a preset.");
        if (name.Length is 0 or > 80)
            throw new ArgumentException("Preset name must contain 1–80 characters.");
        if (!Guid.TryParseExact(sourceCopyId, "N", out _))
            throw new ArgumentException("A verified source-copy id is required.");
        return review.Proposed with
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = name,
            SavedAtUtc = DateTimeOffset.UtcNow,
            LegacyParameters = new LegacyParameterPresetOrigin(review.Sha256, sourceCopyId, review.SourceRows,
                review.Rows.Select(row => new LegacyParameterPresetRow(row.Row, row.Parameter, row.Disposition.ToString(), row.Target, row.Before, row.After, row.Note)).ToList())
        };
    }

    /// <summary>
    /// One parsed visibility row: its index in rows, the resolved instrument key, the matched
    /// suffix and the boolean value.
    /// </summary>
    private sealed record VisibilitySource(int Index, string Key, string Suffix, bool Value);
    /// <summary>
    /// One parsed coordinate row. X tells which axis it holds, and Prefix records which alias
    /// matched, so mixed aliases can be detected.
    /// </summary>
    private sealed record PositionSource(int Index, string Key, string Prefix, string Region, bool X, int Value);
    /// <summary>
    /// Matches Preserved visibility rows to single captured instruments, then shows or hides each
    /// card per region in the proposed layout. Show and Hide return new layouts that are threaded
    /// through the loop.
    /// </summary>
    private static WorkspacePreset ReviewQuoteSetVisibility(
        WorkspacePreset captured, WorkspacePreset proposed, List<LegacyParameterReviewRow> rows)
    {
        var sources = new List<VisibilitySource>();
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var suffix = VisibilitySuffixes.FirstOrDefault(value => row.Parameter.EndsWith(value, StringComparison.Ordinal));
            if (suffix is null || row.Disposition != LegacyParameterDisposition.Preserved) continue;
            var prefix = row.Parameter[..^suffix.Length];
            var matches = captured.Instruments.Where(instrument => Prefixes(instrument).Contains(prefix, StringComparer.OrdinalIgnoreCase)).ToArray();
            if (matches.Length != 1)
            {
                rows[i] = row with
                {
                    Disposition = matches.Length > 1 ? LegacyParameterDisposition.Invalid : LegacyParameterDisposition.Preserved,
                    Note = matches.Length > 1
                        ? "Ambiguous type/symbol: review one explicit contract or expiry."
                        : "No matching type/symbol in the captured desk. Source kept."
                };
                continue;
            }
            // Bool normalizes the text before bool.Parse, so a malformed value surfaces as
            // ArgumentException and marks the row Invalid.
            try { sources.Add(new VisibilitySource(i, matches[0].StableKey, suffix, bool.Parse(Bool(row.SourceValue)))); }
            catch (ArgumentException ex) { rows[i] = row with { Disposition = LegacyParameterDisposition.Invalid, Target = matches[0].StableKey, Note = ex.Message }; }
        }
        var layout = proposed.Layout;
        // Computed once from the layout before any visibility change, so every Show call in this
        // pass uses the same width.
        var scanWidth = LegacyScanWidth(layout);
        foreach (var keyGroup in sources.GroupBy(input => input.Key, StringComparer.OrdinalIgnoreCase))
        {
            // The same suffix twice for one instrument, for example through FUT_FCE and FUT_CAC40,
            // makes all of that instrument's visibility rows Invalid.
            if (keyGroup.GroupBy(input => input.Suffix).Any(group => group.Count() > 1))
            {
                foreach (var input in keyGroup) rows[input.Index] = rows[input.Index] with { Disposition = LegacyParameterDisposition.Invalid, Target = input.Key, Note = "Multiple legacy aliases target the same quote visibility field." };
                continue;
            }
            // The check above allows at most one _FORM_SHOW row per instrument, so SingleOrDefault
            // cannot throw.
            var auto = keyGroup.SingleOrDefault(input => input.Suffix == "_FORM_SHOW");
            foreach (var input in keyGroup)
            {
                // _FORM_SHOW covers both regions, _FORM_VISIBLE covers FR, and
                // _FORM_ALTERNATIVE_VISIBLE covers US.
                var regions = input.Suffix == "_FORM_SHOW" ? new[] { "FR", "US" } : [input.Suffix == "_FORM_VISIBLE" ? "FR" : "US"];
                // A false auto-hide flag changes nothing, and its row stays Preserved with a note.
                if (input.Suffix == "_FORM_SHOW" && !input.Value)
                {
                    rows[input.Index] = rows[input.Index] with { Target = input.Key, Note = "Auto-hide off supplies no visibility override. Its ongoing behavior remains in the source." };
                    continue;
                }
                if (WorkspaceLayouts.FindCard(layout, input.Key) is null)
                {
                    rows[input.Index] = rows[input.Index] with { Target = input.Key, Note = "No card for this instrument in the captured desk. Add it before reviewing again." };
                    continue;
                }
                // A card is shown only by a regional row that is true while auto-hide is not true.
                // For example _FORM_VISIBLE=True alongside _FORM_SHOW=True hides FR, and a true
                // _FORM_SHOW row hides both regions.
                var visible = input.Suffix != "_FORM_SHOW" && auto?.Value != true && input.Value;
                // Before reads the layout as updated by earlier rows in this loop, not the
                // captured layout.
                var before = string.Join("; ", regions.Select(region => region + ": " + WorkspaceLayouts.Shows(layout, LayoutId(region), input.Key)));
                foreach (var region in regions)
                    layout = visible
                        ? WorkspaceLayouts.Show(layout, LayoutId(region), input.Key, scanWidth)
                        : WorkspaceLayouts.Hide(layout, LayoutId(region), input.Key);
                rows[input.Index] = rows[input.Index] with
                {
                    Disposition = LegacyParameterDisposition.Mapped,
                    Target = input.Key + " · Layouts." + string.Join("/", regions) + ".Shown",
                    Before = before,
                    After = string.Join("; ", regions.Select(region => region + ": " + visible)),
                    Note = "The card keeps its FR/US placement; shown again, it returns to its last place when free. " +
                        (auto?.Value == true || input.Suffix == "_FORM_SHOW" ? "Legacy auto-hide forces the recorded visibility off; its timer is not imported." : "Only the documented saved visibility is copied; WinForms screen coordinates remain in the source.")
                };
            }
        }
        return proposed with { Layout = layout };
    }

    /// <summary>
    /// "US" maps to the "us" layout, and any other region to "fr".
    /// </summary>
    private static string LayoutId(string region) => region == "US" ? "us" : "fr";

    /// <summary>
    /// Window width divided by the normalized zoom, never below 345; for example, if the zoom
    /// normalizes to 2, a width of 1380 gives 690 and a width of 600 gives 345.
    /// </summary>
    private static double LegacyScanWidth(WorkspaceLayoutDocument layout) =>
        Math.Max(345, layout.Window.Width / WorkspacePanelLayout.NormalizeZoom(layout.Window.WorkspaceZoom));

    /// <summary>
    /// Converts per-instrument card coordinates into canvas placements for each region that has a
    /// mapping. A region whose mapping is null leaves its rows untouched.
    /// </summary>
    private static WorkspacePreset ReviewQuoteScreenPositions(
        WorkspacePreset captured,
        WorkspacePreset proposed,
        List<LegacyParameterReviewRow> rows,
        LegacyQuoteScreenMapping? mapping)
    {
        if (mapping is null) return proposed;
        mapping.FR?.Validate();
        mapping.US?.Validate();

        var sources = new List<PositionSource>();
        for (var index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            var suffix = PositionSuffixes.FirstOrDefault(value => row.Parameter.EndsWith(value, StringComparison.Ordinal));
            if (suffix is null || row.Disposition != LegacyParameterDisposition.Preserved) continue;
            var region = suffix.Contains("ALTERNATIVE", StringComparison.Ordinal) ? "US" : "FR";
            // Rows for a region without a mapping are skipped before any matching, so their note
            // and disposition stay unchanged.
            if ((region == "FR" ? mapping.FR : mapping.US) is null) continue;
            var prefix = row.Parameter[..^suffix.Length];
            var matches = captured.Instruments
                .Where(instrument => Prefixes(instrument).Contains(prefix, StringComparer.OrdinalIgnoreCase))
                .ToArray();
            if (matches.Length != 1)
            {
                rows[index] = row with
                {
                    Disposition = matches.Length > 1 ? LegacyParameterDisposition.Invalid : LegacyParameterDisposition.Preserved,
                    Note = matches.Length > 1
                        ? "Ambiguous type/symbol: review one explicit contract or expiry."
                        : "No matching type/symbol in the captured desk. Screen coordinates kept in source."
                };
                continue;
            }
            // The value must be a signed integer; anything else marks only this row Invalid, and
            // its partner later counts as an incomplete pair.
            if (!int.TryParse(row.SourceValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                rows[index] = row with { Disposition = LegacyParameterDisposition.Invalid, Target = matches[0].StableKey, Note = "Expected a signed WinForms integer coordinate. Correct the source and review again." };
                continue;
            }
            sources.Add(new PositionSource(index, matches[0].StableKey, prefix, region, suffix.EndsWith("_X", StringComparison.Ordinal), value));
        }

        var layout = proposed.Layout;
        foreach (var group in sources.GroupBy(input => (input.Key, input.Region)))
        {
            var pair = group.ToArray();
            void Mark(LegacyParameterDisposition disposition, string note)
            {
                foreach (var input in pair)
                    rows[input.Index] = rows[input.Index] with { Disposition = disposition, Target = input.Key, Note = note };
            }
            // Two rows for one axis, or X and Y coming through different alias prefixes, make the
            // whole group Invalid rather than mixing sources.
            if (pair.GroupBy(input => input.X).Any(axis => axis.Count() > 1) ||
                pair.Select(input => input.Prefix).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
            {
                Mark(LegacyParameterDisposition.Invalid, "Multiple legacy aliases target this regional position. Review a single source X/Y pair.");
                continue;
            }
            if (pair.Length != 2)
            {
                Mark(LegacyParameterDisposition.Preserved, "Incomplete source X/Y pair. Both coordinates are required; no missing coordinate is inferred.");
                continue;
            }
            var key = pair[0].Key;
            var region = pair[0].Region;
            var frame = region == "FR" ? mapping.FR! : mapping.US!;
            // Only cards already placed in that region's layout are moved; a position never
            // creates a placement.
            var existing = WorkspaceLayouts.PlacementOf(layout, LayoutId(region), key);
            if (existing is null)
            {
                Mark(LegacyParameterDisposition.Preserved, "No placement for this card in the captured " + region + " layout. Show it there before reviewing again.");
                continue;
            }
            // Canvas = (source - origin) / units per canvas unit. For example source 650, origin
            // 50 and 2 units give 300. Results outside 0 to 1,000,000 are rejected, not clipped.
            var x = ((double)pair.Single(input => input.X).Value - frame.OriginX) / frame.UnitsPerCanvasUnit;
            var y = ((double)pair.Single(input => !input.X).Value - frame.OriginY) / frame.UnitsPerCanvasUnit;
            if (x is < 0 or > 1_000_000 || y is < 0 or > 1_000_000)
            {
                Mark(LegacyParameterDisposition.Invalid, "Converted position is outside the canvas range 0–1000000. Review the origin and scale; no clipping is applied.");
                continue;
            }
            // After is read back from the layout rather than from x and y, so the row reports what
            // Place actually stored.
            layout = WorkspaceLayouts.Place(layout, LayoutId(region), key, x, y);
            var placement = WorkspaceLayouts.PlacementOf(layout, LayoutId(region), key);
            foreach (var input in pair)
            {
                rows[input.Index] = rows[input.Index] with
                {
                    Disposition = LegacyParameterDisposition.Mapped,
                    Target = key + " · Layouts." + region + (input.X ? ".X" : ".Y"),
                    Before = Text(input.X ? existing.X : existing.Y),
                    After = Text(input.X ? placement!.X : placement!.Y),
                    Note = FormattableString.Invariant($"Explicit {region} screen mapping: origin ({frame.OriginX}, {frame.OriginY}), scale {frame.UnitsPerCanvasUnit}. Canvas = (source - origin) / scale, aligned to the canvas grid. Captured stacking and reviewed visibility kept; overlapping cards move to the nearest free place; no sizes, active mode or monitor inferred.")
                };
            }
        }
        // Normalize runs once on the final layout, after all groups are placed.
        return proposed with { Layout = WorkspaceLayouts.Normalize(layout) };
    }

    /// <summary>
    /// Converts per-instrument trade window coordinates with the same origin and scale formula as
    /// the desk windows. Each instrument keeps one position in FloatingTrade, matched
    /// case-insensitively.
    /// </summary>
    private static WorkspacePreset ReviewTradeScreenPositions(
        WorkspacePreset captured, WorkspacePreset proposed, List<LegacyParameterReviewRow> rows, LegacyTradeScreenMapping? mapping)
    {
        if (mapping is null) return proposed;
        mapping.Validate();
        var sources = new List<(int Index, string Key, string Prefix, bool X, int Value)>();
        for (var index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            var suffix = TradePositionSuffixes.FirstOrDefault(value => row.Parameter.EndsWith(value, StringComparison.Ordinal));
            if (suffix is null || row.Disposition != LegacyParameterDisposition.Preserved) continue;
            var prefix = row.Parameter[..^suffix.Length];
            var matches = captured.Instruments
                .Where(instrument => Prefixes(instrument).Contains(prefix, StringComparer.OrdinalIgnoreCase))
                .ToArray();
            if (matches.Length != 1)
            {
                rows[index] = row with
                {
                    Disposition = matches.Length > 1 ? LegacyParameterDisposition.Invalid : LegacyParameterDisposition.Preserved,
                    Note = matches.Length > 1
                        ? "Ambiguous type/symbol: review one explicit contract or expiry."
                        : "No matching captured instrument. Trade coordinates kept in source."
                };
                continue;
            }
            if (!int.TryParse(row.SourceValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                rows[index] = row with { Disposition = LegacyParameterDisposition.Invalid, Target = matches[0].StableKey,
                    Note = "Expected a signed WinForms integer coordinate." };
                continue;
            }
            sources.Add((index, matches[0].StableKey, prefix, suffix.EndsWith("_X", StringComparison.Ordinal), value));
        }

        // A copied list, so removals and additions stay local until the final return.
        var positions = proposed.Layout.Window.FloatingTrade.Positions.ToList();
        foreach (var group in sources.GroupBy(input => input.Key, StringComparer.OrdinalIgnoreCase))
        {
            var pair = group.ToArray();
            void Mark(LegacyParameterDisposition disposition, string note)
            {
                foreach (var input in pair)
                    rows[input.Index] = rows[input.Index] with { Disposition = disposition, Target = input.Key, Note = note };
            }
            if (pair.GroupBy(input => input.X).Any(axis => axis.Count() > 1) ||
                pair.Select(input => input.Prefix).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
            {
                Mark(LegacyParameterDisposition.Invalid, "Multiple legacy aliases target this Trade position. Review one complete X/Y pair.");
                continue;
            }
            if (pair.Length != 2)
            {
                Mark(LegacyParameterDisposition.Preserved, "Incomplete source X/Y pair. No missing coordinate is inferred.");
                continue;
            }

            // For example source 1300, source origin 100, source scale 1, target origin 0 and
            // target scale 1.25 give 1500.
            var newX = mapping.TargetX + ((double)pair.Single(input => input.X).Value - mapping.SourceX) / mapping.SourceScale * mapping.TargetScale;
            var newY = mapping.TargetY + ((double)pair.Single(input => !input.X).Value - mapping.SourceY) / mapping.SourceScale * mapping.TargetScale;
            if (newX is < -1_000_000 or > 1_000_000 || newY is < -1_000_000 or > 1_000_000)
            {
                Mark(LegacyParameterDisposition.Invalid, "Converted screen position exceeds -1000000–1000000. Review the origins and scales; no clipping is applied.");
                continue;
            }
            // Before comes from captured, so it ignores positions already replaced earlier in this
            // loop.
            var before = captured.Layout.Window.FloatingTrade.Positions.SingleOrDefault(p => p.InstrumentKey.Equals(group.Key, StringComparison.OrdinalIgnoreCase));
            // At 500 stored positions a new instrument is refused, but replacing an instrument
            // that already has a position is still allowed.
            if (positions.Count >= 500 && positions.All(p => !p.InstrumentKey.Equals(group.Key, StringComparison.OrdinalIgnoreCase)))
            {
                Mark(LegacyParameterDisposition.Invalid, "The captured layout already contains 500 Trade positions.");
                continue;
            }
            var position = new FloatingTradeWindowPosition
            {
                InstrumentKey = group.Key,
                X = (int)Math.Round(newX, MidpointRounding.AwayFromZero),
                Y = (int)Math.Round(newY, MidpointRounding.AwayFromZero)
            };
            // Removes any earlier entry for the instrument before adding the new one, keeping one
            // position per instrument.
            positions.RemoveAll(p => p.InstrumentKey.Equals(group.Key, StringComparison.OrdinalIgnoreCase));
            positions.Add(position);
            foreach (var input in pair)
            {
                rows[input.Index] = rows[input.Index] with
                {
                    Disposition = LegacyParameterDisposition.Mapped,
                    Target = group.Key + (input.X ? " · FloatingTrade.X" : " · FloatingTrade.Y"),
                    Before = before is null ? "Not saved" : Text(input.X ? before.X : before.Y),
                    After = Text(input.X ? position.X : position.Y),
                    Note = FormattableString.Invariant($"Trade screen mapping: source origin ({mapping.SourceX}, {mapping.SourceY}), scale {mapping.SourceScale}; ") +
                        FormattableString.Invariant($"target origin ({mapping.TargetX}, {mapping.TargetY}), scale {mapping.TargetScale}. ") +
                        "Target = target origin + (source - source origin) / source scale × target scale; " +
                        "rounded to physical pixels. One position per instrument; no window opened or monitor inferred."
                };
            }
        }

        // Only Positions in FloatingTrade is replaced; the other fields of the floating trade
        // record and of the window are kept.
        return proposed with { Layout = proposed.Layout with { Window = proposed.Layout.Window with
        {
            FloatingTrade = proposed.Layout.Window.FloatingTrade with { Positions = positions }
        } } };
    }
}
