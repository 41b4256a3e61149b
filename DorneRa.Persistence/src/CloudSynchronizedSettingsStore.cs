using DorneRa.Domain;

namespace DorneRa.Persistence;

/// <summary>
/// The settings a workstation shares through the cloud, and the split between what travels and
/// what each device keeps: its broker connection and profiles, its window geometry and open desks,
/// and its voices and sound files. The trading desk is kept in the local store it is given.
/// </summary>
public sealed class CloudSynchronizedSettingsStore(ITradingDeskStore tradingDesk)
{
    private static readonly WorkspaceLayoutDocument DeviceDefaults = new();
    private static readonly QuoteAudioPreferences AudioDefaults = new();

    public ValueTask<TradingDeskPresentation> LoadTradingDeskAsync(CancellationToken token = default)
        => new(tradingDesk.LoadAsync(token));

    public ValueTask SaveTradingDeskAsync(TradingDeskPresentation document, CancellationToken token = default)
        => new(tradingDesk.SaveAsync(document, token));

    /// <summary>The layout without the device-local fields, which take their defaults.</summary>
    public static WorkspaceLayoutDocument ToPortableLayout(WorkspaceLayoutDocument layout) => layout with
    {
        Connection = DeviceDefaults.Connection,
        ConnectionProfiles = DeviceDefaults.ConnectionProfiles,
        Window = layout.Window with
        {
            Width = DeviceDefaults.Window.Width,
            Height = DeviceDefaults.Window.Height,
            X = DeviceDefaults.Window.X,
            Y = DeviceDefaults.Window.Y,
            IsMaximized = DeviceDefaults.Window.IsMaximized,
            DeskWindows = new(StringComparer.OrdinalIgnoreCase),
            ReopenWindowsOnStartup = DeviceDefaults.Window.ReopenWindowsOnStartup,
            DisplayProfileSelection = DeviceDefaults.Window.DisplayProfileSelection,
            DebugWindowOpen = DeviceDefaults.Window.DebugWindowOpen
        },
        Audio = layout.Audio with
        {
            DefaultVoiceId = DeviceDefaults.Audio.DefaultVoiceId,
            MarketEventSoundPath = DeviceDefaults.Audio.MarketEventSoundPath,
            MarketAlertSoundPath = DeviceDefaults.Audio.MarketAlertSoundPath,
            MarketBellSoundPath = DeviceDefaults.Audio.MarketBellSoundPath,
            TradeEntrySoundPath = DeviceDefaults.Audio.TradeEntrySoundPath,
            TradeExitWinSoundPath = DeviceDefaults.Audio.TradeExitWinSoundPath,
            TradeExitLossSoundPath = DeviceDefaults.Audio.TradeExitLossSoundPath
        }
    };

    /// <summary>An instrument definition is the same on every device.</summary>
    public static ResolvedInstrument ToPortableInstrument(ResolvedInstrument instrument) => instrument;

    /// <summary>The preferences without the device's voice and sound files.</summary>
    public static QuotePreferences ToPortablePreferences(QuotePreferences preferences) => preferences with
    {
        Audio = preferences.Audio with
        {
            Voice = preferences.Audio.Voice with { VoiceId = AudioDefaults.Voice.VoiceId },
            Sounds = preferences.Audio.Sounds with
            {
                PriceMovePath = AudioDefaults.Sounds.PriceMovePath,
                QuantityMovePath = AudioDefaults.Sounds.QuantityMovePath,
                NewHighPath = AudioDefaults.Sounds.NewHighPath,
                NewLowPath = AudioDefaults.Sounds.NewLowPath
            }
        }
    };

    /// <summary>Received portable preferences with this device's voice and sound files put back.</summary>
    public static QuotePreferences MergePortablePreferences(QuotePreferences received, QuotePreferences local) => received with
    {
        Audio = received.Audio with
        {
            Voice = received.Audio.Voice with { VoiceId = local.Audio.Voice.VoiceId },
            Sounds = received.Audio.Sounds with
            {
                PriceMovePath = local.Audio.Sounds.PriceMovePath,
                QuantityMovePath = local.Audio.Sounds.QuantityMovePath,
                NewHighPath = local.Audio.Sounds.NewHighPath,
                NewLowPath = local.Audio.Sounds.NewLowPath
            }
        }
    };
}
