using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace DorneRa.Domain;

/// <summary>Picks the row + X for a card being placed in the Monitor tab.</summary>
/// <param name="Row">Target row index. When <see cref="NewRow"/> is true the renderer shows
/// a placeholder at row <c>Rows.Length</c> (the bottom). When dropping onto an existing row,
/// this equals that row's index.</param>
/// <param name="X">Pixel X inside the row, clamped so a card fits ending at or before
/// <c>rowDisplayWidth - CardGap</c>. Drop-target fwd hit testing uses [X, X+width) in the row.</param>
/// <param name="NewRow">True when the drop is outside any existing row. The renderer shows the
/// new-row placeholder card; the actual insert at <see cref="Row"/>==Rows.Length creates a new row.</param>
public readonly record struct CardDropTarget(int Row, double X, bool NewRow);
