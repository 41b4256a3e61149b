namespace DorneRa.Domain;

/// <summary>
/// User-owned audio routing. <see cref="DefaultVoiceId"/> is an empty string
/// by default. Market events and market alerts are off by default; the market
/// bell and trade sounds are on.
/// </summary>
public sealed record WorkspaceAudioSettings
{
   /// <summary>
   /// Audio is off overall by default, even though bell and trade sounds default to on.
   /// </summary>
   public bool Enabled { get; init; }
   public int Volume { get; init; } = 100;
   public string DefaultVoiceId { get; init; } = string.Empty;
   public bool MarketEventsEnabled { get; init; }
   public string MarketEventSoundPath { get; init; } = "wav/EVENT.wav";
   public bool MarketAlertsEnabled { get; init; }
   public string MarketAlertSoundPath { get; init; } = "wav/ALERT.wav";
   public bool MarketBellEnabled { get; init; } = true;
   public string MarketBellSoundPath { get; init; } = "wav/BELL.wav";
   public bool TradeSoundsEnabled { get; init; } = true;
   public string TradeEntrySoundPath { get; init; } = "wav/ENGAGED.wav";
   public string TradeExitWinSoundPath { get; init; } = "wav/WIN.wav";
   public string TradeExitLossSoundPath { get; init; } = "wav/LOSS.wav";

   /// <summary>
   /// Volume is clamped to 0 through 100, so 150 becomes 100 and -5 becomes 0; other settings are
   /// copied unchanged.
   /// </summary>
   public WorkspaceAudioSettings Normalize() =>
      this with {Volume = Math.Clamp(Volume, 0, 100)};
}
