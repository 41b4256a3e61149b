using System.Text.Json;
using DorneRa.Domain;

namespace DorneRa.Persistence;

/// <summary>
/// What one journal day file already holds of the content that is sent again at each start: the
/// instrument definitions and the context bars. The live writer skips an event whose payload is
/// already there, so a definition registered again or a restored history is journaled once a day.
/// </summary>
internal sealed class JournalContent
{
    /// <summary>The kinds read back when a day file is first appended to.</summary>
    public static readonly ReplayEventKind[] Kinds =
        [ReplayEventKind.Instrument, ReplayEventKind.HistoricalRealtimeBar, ReplayEventKind.HistoricalBar, ReplayEventKind.DailyBar];

    private readonly HashSet<string> _keys = new(StringComparer.Ordinal);

    public void Add(ReplayEvent item)
    {
        if (Key(item) is { } key) _keys.Add(key);
    }

    public bool Contains(ReplayEvent item) => Key(item) is { } key && _keys.Contains(key);

    /// <summary>Only definitions and context rows of the tracked kinds have a key; live rows never repeat.</summary>
    private static string? Key(ReplayEvent item) => item.Kind == ReplayEventKind.Instrument || item.IsContext && Kinds.Contains(item.Kind)
        ? JsonSerializer.Serialize(new { item.Kind, item.InstrumentKey, item.IsContext, item.Definition, item.Bar, item.HistoricalBar, item.DailyBar })
        : null;
}
