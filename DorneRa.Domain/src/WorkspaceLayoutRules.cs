/*
 * Layout rules for the workspace. Normalize repairs a header layout document into a bounded,
 * de-duplicated form, and the panel width and tab helpers snap stored values onto supported
 * choices. A 21-slot range rail turns low, high, previous close and last price into slot indices
 * and dot offsets, and small helpers check time-zone ids and format offsets. Normalize builds its
 * result with with-expressions instead of changing the record it is called on, and the time-zone
 * members read the machine's zone data.
 */
using System.Text.Json.Serialization;

namespace DorneRa.Domain;

public sealed record HeaderSystemCards
{
    public bool ShowVersion { get; init; } = true;

    public bool ShowProfile { get; init; } = true;

    public bool ProfileFirst { get; init; }
}

/// <summary>
/// A header made of blocks placed on rows; a loaded document may hold any values, and Normalize is
/// what enforces the limits used below.
/// </summary>
public sealed record HeaderLayoutDocument
{
    /// <summary>
    /// Normalize stops once this many blocks have been kept, and later blocks are dropped even when
    /// they are valid.
    /// </summary>
    public const int MaximumBlocks = 24;

    public int Rows { get; init; } = 1;

    public double RowHeight { get; init; } = 58;

    public List<HeaderBlockDefinition> Blocks { get; init; } = [];

    /// <summary>
    /// A null SystemCards is left out of written JSON, and Normalize passes it through unchanged,
    /// so readers must allow for null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HeaderSystemCards SystemCards { get; init; }

    /// <summary>
    /// Builds one clock block 200 wide, then one Market block for each item of the default market
    /// pulse layout, with ids of the form "market-" plus the lowercased role name. Rows and
    /// RowHeight keep their initial values 1 and 58.
    /// </summary>
    public static HeaderLayoutDocument CreateDefault()
        => new()
        {
            Blocks =
            [
                new()
                {
                    Id = "clock",
                    Kind = "Clock",
                    Width = 200
                },
                .. MarketPulseLayoutDocument.CreateDefault().Items.Select(item => new HeaderBlockDefinition
                {
                    Id = $"market-{item.Role.ToString().ToLowerInvariant()}",
                    Kind = "Market",
                    Role = item.Role,
                    Label = item.DisplayLabel
                })
            ]
        };

    /// <summary>
    /// Returns a copy whose rows, row height and blocks fall within supported ranges.
    /// </summary>
    public HeaderLayoutDocument Normalize()
    {
        // Allows at most three rows. This must be computed before the loop because each block's
        // row is clamped against it.
        int rows = Math.Clamp(Rows, 1, 3);
        List<HeaderBlockDefinition> normalized = [];
        HashSet<string> identifiers = new(StringComparer.OrdinalIgnoreCase);
        // A null list is treated as empty, and null entries are skipped.
        foreach (HeaderBlockDefinition block in Blocks ?? [])
        {
            if (block is null)
                continue;
            // Matches the trimmed kind against the three names, ignoring case, and keeps the
            // canonical spelling, so " market " becomes "Market"; a block of any other kind is
            // dropped.
            string? kind = new[]
            {
                "Clock",
                "Market",
                "Events"
            }.FirstOrDefault(value
                => value.Equals(block.Kind?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (kind is null)
                continue;
            // Ids are trimmed and cut to 80 characters. A blank id becomes the kind plus the count
            // of blocks kept so far: if two blocks are already kept, a clock block with no id gets
            // "clock-2".
            string id = Trim(block.Id, 80);
            if (id.Length == 0)
                id = $"{kind.ToLowerInvariant()}-{normalized.Count}";
            // Ids are compared ignoring case and the first one wins, so a later block whose id,
            // given or generated, repeats an id already kept is skipped.
            if (!identifiers.Add(id))
                continue;
            // Only Market blocks keep an instrument key, capped at 255 characters.
            string instrumentKey = kind == "Market"
                ? Trim(block.InstrumentKey, 255)
                : string.Empty;
            // Row is clamped to 0 through rows-1. Width is clamped to 140-600, with 170 for
            // non-finite input. An undefined role falls back to the enum default, and the label is
            // cut to 80 characters. The attached Instrument is kept only when its StableKey equals
            // the key ignoring case, so an instrument never stays paired with a different key.
            normalized.Add(block with
            {
                Id = id,
                Kind = kind,
                Row = Math.Clamp(block.Row, 0, rows - 1),
                Width = Bound(block.Width, 140, 600, 170),
                Role = Enum.IsDefined(block.Role) ? block.Role : default,
                InstrumentKey = instrumentKey,
                Instrument = instrumentKey.Length > 0
                    && StringComparer.OrdinalIgnoreCase.Equals(block.Instrument?.StableKey, instrumentKey)
                        ? block.Instrument
                        : null,
                Label = Trim(block.Label, 80)
            });
            if (normalized.Count == MaximumBlocks)
                break;
        }
        // Row height is bounded to 58-120, with 58 for non-finite input.
        return this with
        {
            Rows = rows,
            RowHeight = Bound(RowHeight, 58, 120, 58),
            Blocks = normalized
        };
    }

    /// <summary>
    /// Non-finite values take the fallback: infinities would otherwise clamp to a bound, and
    /// Math.Clamp would pass NaN through.
    /// </summary>
    private static double Bound(double value, double minimum, double maximum, double fallback)
        => double.IsFinite(value) ? Math.Clamp(value, minimum, maximum) : fallback;

    /// <summary>
    /// Null becomes empty; otherwise the value is trimmed and only its first maximum characters are
    /// kept.
    /// </summary>
    private static string Trim(string? value, int maximum)
    {
        string trimmed = value?.Trim() ?? string.Empty;
        return trimmed.Length <= maximum ? trimmed : trimmed[..maximum];
    }
}

/// <summary>
/// Each optional section adds a fixed amount to the 345 base width: tape 180, trend 270 and chart
/// 458. For example, tape and chart give 345 + 180 + 458 = 983, and an open depth view adds
/// DepthPanelStride on top.
/// </summary>
public static class WorkspacePanelLayout
{
    public const double PanelWidth = 345;
    public const double PanelWidthWithTape = 525;
    public const double PanelWidthWithTrend = 615;
    public const double PanelWidthWithTapeAndTrend = 795;
    public const double PanelWidthWithChart = 803;
    public const double PanelWidthWithTapeAndChart = 983;
    public const double PanelWidthWithTrendAndChart = 1073;
    public const double PanelWidthWithTapeAndTrendAndChart = 1253;
    public const double PanelHeight = 184;
    public const double PanelGap = 0;
    /// <summary>
    /// Added to any base width when depth is shown; NormalizePanelWidth recognises widths of this
    /// form.
    /// </summary>
    public const double DepthPanelStride = 300;
    public const double SnapStep = 1;
    public const double CanvasMargin = 24;
    public const double DefaultWorkspaceZoom = 1;
    public const double MinWorkspaceZoom = 0.8;
    public const double MaxWorkspaceZoom = 1.25;
    public const double WorkspaceZoomStep = 0.05;
    public const double DefaultToolPaneHeight = 260;
    public const double MinToolPaneHeight = 180;
    public const string DefaultToolTab = "Selection";
    public const string DefaultSettingsTab = "Server";

    public static double FootprintWidth => PanelWidth;
    public static double FootprintHeight => PanelHeight;

    public static double ResolvePanelWidth(bool tapeEnabled)
        => tapeEnabled ? PanelWidthWithTape : PanelWidth;

    public static double ResolvePanelWidth(bool tapeEnabled, bool trendEnabled)
        => ResolvePanelWidth(tapeEnabled, trendEnabled, false);

    /// <summary>
    /// Maps each of the eight on/off combinations to its constant. The shorter overloads pass false
    /// for the sections they lack.
    /// </summary>
    public static double ResolvePanelWidth(
        bool tapeEnabled,
        bool trendEnabled,
        bool chartEnabled)
        => (tapeEnabled, trendEnabled, chartEnabled) switch
        {
            (true, true, true) => PanelWidthWithTapeAndTrendAndChart,
            (false, true, true) => PanelWidthWithTrendAndChart,
            (true, false, true) => PanelWidthWithTapeAndChart,
            (false, false, true) => PanelWidthWithChart,
            (true, true, false) => PanelWidthWithTapeAndTrend,
            (false, true, false) => PanelWidthWithTrend,
            (true, false, false) => PanelWidthWithTape,
            _ => PanelWidth
        };

    /// <summary>
    /// Maps a stored width onto a supported one. Non-positive input gives the base width. Some
    /// fixed bands are checked first: within 1 of 615 gives 615, above 525 up to 600 gives 525, and
    /// 650 to 750 gives 795.
    /// </summary>
    public static double NormalizePanelWidth(double width)
    {
        if (width <= 0)
            return PanelWidth;
        if (Math.Abs(width - PanelWidthWithTrend) <= 1)
            return PanelWidthWithTrend;
        if (width > PanelWidthWithTape && width <= 600)
            return PanelWidthWithTape;
        if (width >= 650 && width <= 750)
            return PanelWidthWithTapeAndTrend;
        double[] supported =
        [
            PanelWidth,
            PanelWidthWithTape,
            PanelWidthWithTrend,
            PanelWidthWithTapeAndTrend,
            PanelWidthWithChart,
            PanelWidthWithTapeAndChart,
            PanelWidthWithTrendAndChart,
            PanelWidthWithTapeAndTrendAndChart
        ];
        // Next, a width within SnapStep of a base width plus the depth stride becomes that sum, so
        // 645.5 snaps to 345 + 300 = 645. FirstOrDefault yields 0 when nothing matches, and the
        // positive check tells that case apart because every sum is positive.
        double expanded = supported
            .Select(value => value + DepthPanelStride)
            .FirstOrDefault(value => Math.Abs(value - width) <= SnapStep);
        // Otherwise the nearest base width is returned, so 1100 gives 1073. On a tie OrderBy is
        // stable, so the constant listed earlier wins.
        return expanded > 0
            ? expanded
            : supported.OrderBy(candidate => Math.Abs(candidate - width)).First();
    }

    public static double ResolvePanelWidth(
        bool tapeEnabled,
        bool trendEnabled,
        bool chartEnabled,
        bool depthEnabled)
        => ResolvePanelWidth(tapeEnabled, trendEnabled, chartEnabled)
            + (depthEnabled
                ? DepthPanelStride
                : 0);

    /// <summary>
    /// Names must match exactly, including case, after trimming; null, unknown or differently cased
    /// names fall back to Selection.
    /// </summary>
    public static string NormalizeToolTab(string? value)
        => value?.Trim() switch
        {
            "Selection" => "Selection",
            "Search" => "Search",
            "Diagnostics" => "Diagnostics",
            "Operations" => "Operations",
            "Settings" => "Settings",
            _ => DefaultToolTab
        };

    /// <summary>
    /// Same exact, case-sensitive match after trimming; anything else falls back to Server.
    /// </summary>
    public static string NormalizeSettingsTab(string? value)
        => value?.Trim() switch
        {
            "Appearance" => "Appearance",
            "Workspace" => "Workspace",
            "Audio" => "Audio",
            "Server" => "Server",
            _ => DefaultSettingsTab
        };

    /// <summary>
    /// Applies only a lower bound, so any larger height passes through.
    /// </summary>
    public static double ClampToolPaneHeight(double height)
        => Math.Max(MinToolPaneHeight, height);

    /// <summary>
    /// Rounds to the nearest 0.05 step, with halves going away from zero, then clamps to 0.8-1.25.
    /// For example, 1.12 is 22.4 steps, which rounds to 22 steps, or 1.1. Input of 0.5 stays 0.5
    /// and is then clamped to 0.8. The product is a double and can differ from the decimal step in
    /// its last bits.
    /// </summary>
    public static double NormalizeZoom(double zoom)
        => Math.Clamp(
            Math.Round(zoom / WorkspaceZoomStep, MidpointRounding.AwayFromZero)
                * WorkspaceZoomStep,
            MinWorkspaceZoom,
            MaxWorkspaceZoom);

    /// <summary>
    /// Rounds to a whole SnapStep, with halves going away from zero, and raises negatives to 0:
    /// 12.5 gives 13, and -3.4 gives 0.
    /// </summary>
    public static double Snap(double value)
        => Math.Max(0, Math.Round(value / SnapStep, MidpointRounding.AwayFromZero) * SnapStep);

    public static (double X, double Y) Snap(double x, double y)
        => (Snap(x), Snap(y));
}

/// <summary>
/// SlotOffsets runs left to right, and its last entry sits DotSize before HighLabelLeft, leaving
/// room for one dot.
/// </summary>
public sealed record WorkspaceRangeRailGeometry(
    double TotalWidth,
    double LowLabelWidth,
    double HighLabelWidth,
    double HighLabelLeft,
    IReadOnlyList<double> SlotOffsets);

public static class WorkspaceRangeRail
{
    public const int SlotCount = 21;
    /// <summary>
    /// Slot 10, the centre of the 21 slots; the previous close is placed here when it lies within
    /// the range.
    /// </summary>
    public const int MidSlotIndex = SlotCount / 2;
    public const double DotSize = 5;
    public const double CompactFooterWidth = 320;
    public const double ExpandedFooterWidth = 529;
    public const double DefaultFooterWidth = CompactFooterWidth;

    private const double OriginalLabelWidth = 60;
    /// <summary>
    /// (320 - 2*60 - 5) / 38 = 195/38, about 5.13. Each label is narrowed by this much, so at the
    /// compact width the dot spacing comes out at exactly twice it, 195/19 or about 10.26.
    /// </summary>
    private const double HalfDotSpacing = (CompactFooterWidth - (2 * OriginalLabelWidth) - DotSize)
        / (2 * (SlotCount - 2));

    public const double LowLabelWidth = OriginalLabelWidth - HalfDotSpacing;
    public const double HighLabelWidth = LowLabelWidth;
    public const double LabelInset = 0;
    public const double TerminalGap = 0;

    /// <summary>
    /// Widths below two labels plus one dot, about 114.7, are raised to that minimum, where every
    /// offset collapses onto slotLeft. At 320, the high label starts near 265.13, the slots run
    /// from about 54.87 to 260.13, and 20 gaps of about 10.26 separate the 21 offsets.
    /// </summary>
    public static WorkspaceRangeRailGeometry Create(
        double totalWidth = CompactFooterWidth)
    {
        double minimumWidth = LowLabelWidth + HighLabelWidth + LabelInset + TerminalGap + DotSize;
        double normalizedWidth = Math.Max(totalWidth, minimumWidth);
        double highLabelLeft = normalizedWidth - HighLabelWidth - TerminalGap;
        double slotLeft = LowLabelWidth + LabelInset;
        double slotRight = highLabelLeft - TerminalGap - DotSize;
        double availableWidth = Math.Max(0, slotRight - slotLeft);
        double spacing = availableWidth / (SlotCount - 1);
        double[] offsets = Enumerable.Range(0, SlotCount)
            .Select(index => slotLeft + (spacing * index))
            .ToArray();
        return new WorkspaceRangeRailGeometry(
            normalizedWidth,
            LowLabelWidth,
            HighLabelWidth,
            highLabelLeft,
            offsets);
    }

    /// <summary>
    /// Returns slot indices for the previous close and the last price on a rail from low to high.
    /// When the previous close lies inside the range, it sits at slot 10 and last is scaled over
    /// the side it falls on. For example, low 100, high 110, previous 104 and last 107 give 10 +
    /// round(3/6 * 10) = 15.
    /// </summary>
    public static (int PreviousIndex, int LastIndex) ResolvePosition(
        decimal low,
        decimal high,
        decimal last,
        decimal previousClose)
    {
        // An empty or inverted range places both at the centre.
        if (high <= low)
            return (MidSlotIndex, MidSlotIndex);
        // A previous close below the range is pinned to slot 0, and last is measured across the
        // whole range: low 100, high 110 and last 105 give slot 10. Because the distance is at
        // least 1, last never shares slot 0 here.
        if (previousClose < low)
            return (0, ResolveDistance(last - low, high - low, SlotCount - 1));
        // Mirror case: a previous close above the range is pinned to slot 20, and last counts down
        // from high.
        if (previousClose > high)
            return (SlotCount - 1, SlotCount - 1 - ResolveDistance(high - last, high - low, SlotCount - 1));
        int lastIndex = last.CompareTo(previousClose) switch
        {
            < 0 => MidSlotIndex - ResolveDistance(previousClose - last, previousClose - low, MidSlotIndex),
            > 0 => MidSlotIndex + ResolveDistance(last - previousClose, high - previousClose, MidSlotIndex),
            _ => MidSlotIndex
        };
        return (MidSlotIndex, lastIndex);
    }

    /// <summary>
    /// Scales a difference over a span into 1 to slots. The ratio is clamped, so prices beyond the
    /// span stop at the end slot. Any nonzero move shifts at least one slot: 0.01 over a span of 6
    /// across 10 slots rounds to 0 and is raised to 1. A non-positive span also gives 1.
    /// </summary>
    private static int ResolveDistance(decimal difference, decimal span, int slots)
    {
        if (span <= 0)
            return 1;
        decimal ratio = decimal.Clamp(difference / span, 0, 1);
        return Math.Max(1, (int)decimal.Round(ratio * slots, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Returns the inclusive slots between marker and reference, with the reference slot excluded:
    /// marker 15 and reference 10 give 11 to 15, and marker 7 gives 7 to 9. Equal indices give (-1,
    /// -1), an empty range.
    /// </summary>
    public static (int Start, int End) ResolveColoredRange(
        int markerIndex,
        int referenceIndex)
    {
        if (markerIndex == referenceIndex)
            return (-1, -1);
        return markerIndex <= referenceIndex
            ? (markerIndex, referenceIndex - 1)
            : (referenceIndex + 1, markerIndex);
    }
}

public static class WorkspaceTimeZone
{
    /// <summary>
    /// The machine's local zone, read again on each access.
    /// </summary>
    public static string DefaultId => TimeZoneInfo.Local.Id;

    /// <summary>
    /// Blank, unknown or invalid ids fall back to the local zone. A found zone is returned by its
    /// own Id rather than the caller's string, so surrounding whitespace is dropped.
    /// </summary>
    public static string NormalizeId(string? timeZoneId)
    {
        if (string.IsNullOrWhiteSpace(timeZoneId))
            return DefaultId;
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(timeZoneId.Trim()).Id;
        }
        catch (TimeZoneNotFoundException)
        {
            return DefaultId;
        }
        catch (InvalidTimeZoneException)
        {
            return DefaultId;
        }
    }

    /// <summary>
    /// Looks up the normalised id, so an unknown id resolves to the local zone instead of throwing.
    /// </summary>
    public static TimeZoneInfo Resolve(string? timeZoneId)
        => TimeZoneInfo.FindSystemTimeZoneById(NormalizeId(timeZoneId));

    /// <summary>
    /// Writes the sign, then the absolute hours and minutes with two digits each: -5:30 gives
    /// "UTC-05:30", and zero gives "UTC+00:00".
    /// </summary>
    public static string FormatOffset(TimeSpan offset)
    {
        string sign = offset < TimeSpan.Zero ? "-" : "+";
        TimeSpan normalized = offset.Duration();
        return $"UTC{sign}{normalized.Hours:00}:{normalized.Minutes:00}";
    }
}
