/*
 * Immutable preference records group the settings for quote triggers, spoken quotes, sound cues
 * and feed options. They are init-only, so a changed setting means building a new instance, for
 * example with a record `with` expression. Records also compare by value, so two instances holding
 * the same settings are equal.
 */
namespace DorneRa.Domain;

/// <summary>
/// Each Enabled flag is paired with a threshold that keeps its default even while the flag is
/// false. The alert defaults are ten times the event defaults: 50000 against 5000, and 0.05m
/// against 0.01m.
/// </summary>
public sealed record QuoteTriggerPreferences
{
    public bool BookBlockEventEnabled { get; init; }
    public int BookBlockEventValue { get; init; } = 5000;
    public bool BookBlockAlertEnabled { get; init; }
    public int BookBlockAlertValue { get; init; } = 50000;
    public bool BookSpreadLiquidityEnabled { get; init; }
    public decimal BookSpreadLiquidityValue { get; init; } = 0.01m;
    public bool BookSpreadAlertEnabled { get; init; }
    public decimal BookSpreadAlertValue { get; init; } = 0.05m;
    public bool TapeTransactionEventEnabled { get; init; }
    public int TapeTransactionEventValue { get; init; } = 5000;
    public bool TapeTransactionAlertEnabled { get; init; }
    public int TapeTransactionAlertValue { get; init; } = 50000;
}

public sealed record QuoteVoicePreferences
{
    public QuoteVoiceMode Mode { get; init; }
    public QuoteVoiceValueMode ValueMode { get; init; }
    public string VoiceId { get; init; } = string.Empty;
    public int TimerSeconds { get; init; } = 60;
    public bool IncludeInstrumentName { get; init; }
    public bool IncludeUnit { get; init; }
    public int IntegerDigitsToDrop { get; init; }
    public int FractionDigitsToSpeak { get; init; } = 3;
    public int MinimumIntervalMs { get; init; } = 1500;
}

public sealed record QuoteSoundPreferences
{
    public bool PriceMoveEnabled { get; init; }
    /// <summary>
    /// Price and quantity moves share one default file, and new highs and lows share another.
    /// </summary>
    public string PriceMovePath { get; init; } = "wav/KNOCK.wav";
    public bool QuantityMoveEnabled { get; init; }
    public string QuantityMovePath { get; init; } = "wav/KNOCK.wav";
    public bool NewHighEnabled { get; init; }
    public string NewHighPath { get; init; } = "wav/Bibip.wav";
    public bool NewLowEnabled { get; init; }
    public string NewLowPath { get; init; } = "wav/Bibip.wav";
}

public sealed record QuoteAudioPreferences
{
    /// <summary>
    /// Both parts start as new instances, so an audio record created without them has non-null
    /// Voice and Sounds.
    /// </summary>
    public QuoteVoicePreferences Voice { get; init; } = new();
    public QuoteSoundPreferences Sounds { get; init; } = new();
}

public sealed record QuoteFeedPreferences
{
    public bool TransactionPrecisionEnabled { get; init; }
    public bool DepthEnabled { get; init; }
    public bool ExtendedSessionEnabled { get; init; }
}
