/*
 * Immutable preference records for a quote view's price formatting, tape, trend and chart panels.
 * Each default is set by a property initializer, so `new()` or a System.Text.Json object that
 * omits a member keeps that default. Changes are made with `with` expressions, and records compare
 * by value, including the nested price display.
 */
using System.Text.Json.Serialization;

namespace DorneRa.Domain;

public sealed record QuotePriceDisplayPreferences(
    QuotePriceDisplayMode Mode,
    int Decimals);

public sealed record QuoteDisplayPreferences
{
    /// <summary>
    /// When this property is null, System.Text.Json leaves it out of the output; it otherwise
    /// starts as Precision mode with 2 decimals.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public QuotePriceDisplayPreferences PriceDisplay { get; init; } =
        new(QuotePriceDisplayMode.Precision, 2);

    public DeltaDisplayMode DeltaDisplayMode { get; init; }
        = DeltaDisplayMode.Points;

    public bool ShowLegend { get; init; } = true;

    public bool ShowContractName { get; init; } = true;

    /// <summary>
    /// Flags without an initializer start false, unlike ShowLegend and ShowContractName above.
    /// </summary>
    public bool ShowVolumeRate { get; init; }

    public bool ShowUnit { get; init; }

    public bool DynamicTopPanel { get; init; }

    public QuoteHighlightMode HighlightMode { get; init; }
        = QuoteHighlightMode.ValueBackground;

    public int HighlightDurationMs { get; init; } = 1000;
}

public sealed record QuoteTapePreferences
{
    /// <summary>
    /// The tape starts hidden, while its headers default to shown.
    /// </summary>
    public bool Visible { get; init; }

    public QuoteTapeDisplayMode DisplayMode { get; init; }
        = QuoteTapeDisplayMode.FiveSecondBars;

    public bool ShowHeaders { get; init; } = true;

    public bool ShowHorizontalLines { get; init; }

    public bool ShowVerticalLines { get; init; }

    public bool AlternateRowColors { get; init; }
}

public sealed record QuoteTrendPreferences
{
    public bool Visible { get; init; }
}

public sealed record QuoteChartPreferences
{
    /// <summary>
    /// The chart starts hidden, while volume, high, low, previous close and current price default
    /// to shown.
    /// </summary>
    public bool Visible { get; init; }
    public bool NativeAutoInterval { get; init; } = true;
    public bool ShowExtendedHours { get; init; } = true;
    public QuoteChartBarInterval BarInterval { get; init; }
        = QuoteChartBarInterval.FiveMinutes;
    public bool ShowVolume { get; init; } = true;
    public QuoteChartRenderMode RenderMode { get; init; }
        = QuoteChartRenderMode.Candles;
    public bool ShowHigh { get; init; } = true;
    public bool ShowLow { get; init; } = true;
    public bool ShowPreviousClose { get; init; } = true;
    public bool ShowCurrentPrice { get; init; } = true;
}
