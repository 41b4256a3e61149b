/*
 * Keeps an immutable board of cards in fixed-height rows: each card stores a row index and a
 * requested left edge, and Place turns these into pixel frames by pushing cards right past earlier
 * cards in their row and past taller cards reaching down from rows above. From turns a pixel
 * snapshot into rows. DropTarget turns a pointer position into a join-row or insert-row target.
 * Drop, Show, Resize and Without each build a new layout from an edited card dictionary and leave
 * this one unchanged. While the pointer moves, callers pass the previous target back into
 * DropTarget, then hand the final target to Drop.
 */
using System.Text.Json.Serialization;

namespace DorneRa.Domain;

/// <summary>
/// Pure MDI board geometry. The narrow left rows, side docks and half-row
/// insertion bands share <see cref="CardFrame"/>; only the reducer changes.
/// </summary>
public sealed class WorkspaceCardLayout
{
    /// <summary>
    /// Row r has its top edge at r * 184; Span and RowOf divide by this to turn heights and y
    /// values into whole rows.
    /// </summary>
    public const double RowHeight = 184;
    /// <summary>
    /// Largest horizontal distance at which Magnet pulls a left edge onto x=0 or onto a
    /// neighbouring card's edge.
    /// </summary>
    public const double MagnetDistance = 12;
    /// <summary>
    /// A fraction of a row: a top edge within 0.3 rows of a whole row joins that row, otherwise it
    /// falls between rows.
    /// </summary>
    public const double JoinRowTolerance = 0.3;

    // Pointer tolerances are larger than saved-session tidying: exact ten-pixel
    // grid remains stable, while small pointer movement keeps the current band.
    private const double KeepRowTolerance = 0.42;
    /// <summary>
    /// Measured from the half-row line where a new row would be inserted, not from a whole row.
    /// </summary>
    private const double KeepNewRowTolerance = 0.3;
    /// <summary>
    /// Row index plus the X that Place actually resolved, keyed case-insensitively.
    /// </summary>
    private readonly Dictionary<string, Card> _cards;
    /// <summary>
    /// Pixel frames derived from _cards by Place; both dictionaries hold the same keys.
    /// </summary>
    private readonly Dictionary<string, CardFrame> _frames;

    /// <summary>
    /// Writes each resolved X back into the stored card, so later edits start from where the cards
    /// actually sit.
    /// </summary>
    private WorkspaceCardLayout(Dictionary<string, Card> cards)
    {
        _frames = Place(cards);
        _cards = _frames.ToDictionary(
            pair => pair.Key,
            pair => cards[pair.Key] with { X = pair.Value.X },
            StringComparer.OrdinalIgnoreCase);
    }

    public static WorkspaceCardLayout From(IEnumerable<CardFrame> frames)
    {
        var snapshot = new Dictionary<string, CardFrame>(StringComparer.OrdinalIgnoreCase);
        // A later frame with the same key replaces an earlier one.
        foreach (var frame in frames) snapshot[frame.Key] = frame;

        // Reading a live panel snapshot requires normalisation: single-row cards
        // that meet or overlap form one band, and each tall card joins the band
        // that starts near its top edge, or starts a band of its own.
        var bands = Bands(snapshot.Values.Where(frame => Span(frame.Height) == 1))
            .Select(band => (Y: band.Min(frame => frame.Y), Cards: band.ToList()))
            .ToList();
        // Tall cards are matched only after the single-row bands exist, so a tall card can also
        // join a band started by an earlier tall card.
        foreach (var tall in snapshot.Values
                     .Where(frame => Span(frame.Height) > 1)
                     .OrderBy(frame => frame.Y)
                     .ThenBy(frame => frame.X)
                     .ThenBy(frame => frame.Key, StringComparer.OrdinalIgnoreCase))
        {
            // A band qualifies when its top is less than 92 (half of RowHeight) from the card's
            // top; the first match in list order wins.
            var band = bands.FindIndex(candidate => Math.Abs(candidate.Y - tall.Y) < 92);
            if (band >= 0) bands[band].Cards.Add(tall);
            else bands.Add((tall.Y, [tall]));
        }

        var cards = new Dictionary<string, Card>(StringComparer.OrdinalIgnoreCase);
        var lastLeftRow = -1;
        foreach (var band in bands.OrderBy(band => band.Y))
        {
            // Rows always increase from band to band, even when bands round to the same row: bands
            // at Y=0 and Y=50 both round to row 0, so the second becomes row 1, while a band at
            // Y=700 becomes row 4.
            var firstRow = Math.Max(lastLeftRow + 1, (int)Math.Round(Math.Max(0, band.Y) / RowHeight, MidpointRounding.AwayFromZero));
            foreach (var card in band.Cards)
                cards[card.Key] = new Card(firstRow, Math.Max(0, card.X), card.Width, card.Height, card.ZIndex);
            lastLeftRow = firstRow;
        }
        return new WorkspaceCardLayout(cards);
    }

    public static (double Right, double Bottom) Extent(IEnumerable<CardFrame> frames)
    {
        double right = 0, bottom = 0;
        foreach (var frame in frames)
        {
            right = Math.Max(right, frame.Right);
            bottom = Math.Max(bottom, frame.Bottom);
        }
        return (right, bottom);
    }

    public IReadOnlyCollection<CardFrame> Frames => _frames.Values;
    public int Count => _frames.Count;
    public int RowCount => _cards.Count == 0 ? 0 : _cards.Values.Max(card => card.Row) + 1;
    public double Right => _frames.Count == 0 ? 0 : _frames.Values.Max(frame => frame.Right);
    public double Bottom => _frames.Count == 0 ? 0 : _frames.Values.Max(frame => frame.Bottom);

    /// <summary>
    /// A tall card is listed only under its starting row, not under the rows its height reaches
    /// into; rows with no cards give empty lists.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<string>> Rows =>
        Enumerable.Range(0, RowCount)
            .Select(row => _frames.Values.Where(frame => _cards[frame.Key].Row == row)
                .OrderBy(frame => frame.X).Select(frame => frame.Key).ToArray())
            .ToArray();

    public bool Contains(string key) => _frames.ContainsKey(key);

    public CardFrame? Find(string key) =>
        _frames.TryGetValue(key, out var frame) ? frame : null;

    public bool IsFree(double x, double y, double width, double height, string? ignoredKey = null)
    {
        foreach (var frame in _frames.Values)
        {
            // Skipping ignoredKey lets a card test a spot against everything except itself.
            if (ignoredKey != null && frame.Key.Equals(ignoredKey, StringComparison.OrdinalIgnoreCase)) continue;
            if (frame.Intersects(x, y, width, height)) return false;
        }
        return true;
    }

    /// <summary>
    /// Converts the held title's top edge into its drop band; the inserted card's
    /// left edge uses the same shared x magnets used when the panel is dragged.
    /// </summary>
    public CardDropTarget DropTarget(string key, double left, double top, CardDropTarget? previous = null)
    {
        // A key that is not on the board falls back to the default panel width for magnet checks.
        var width = _cards.TryGetValue(key, out var held) ? held.Width : WorkspacePanelLayout.PanelWidth;
        // A drop within half a unit of the current frame targets the card's own row and X; held is
        // set here because _frames and _cards share keys.
        if (_frames.TryGetValue(key, out var current) &&
            Math.Abs(current.X - left) < 0.5 && Math.Abs(current.Y - top) < 0.5)
        {
            return new CardDropTarget(held.Row, current.X, false);
        }

        // Fractional row of the top edge: a top of 276 gives 1.5.
        var exact = top / RowHeight;
        // Keep the card's row for immaterial movement, and keep between-row state
        // near the boundary so marginally smaller movement does not snap back.
        int row;
        bool newRow;
        // Hysteresis: with a previous join on row 1, exact 1.4 stays on row 1 because 0.4 <= 0.42,
        // although fresh rounding (distance 0.4 > 0.3) would insert a new row 2.
        if (previous is { NewRow: false } joined &&
            Math.Abs(exact - joined.Row) <= KeepRowTolerance)
        {
            row = joined.Row;
            newRow = false;
        }
        else if (previous is { NewRow: true } split &&
                 Math.Abs(exact - (split.Row - .5)) <= KeepNewRowTolerance)
        {
            row = split.Row;
            newRow = true;
        }
        else
        {
            var rounded = (int)Math.Round(exact, MidpointRounding.AwayFromZero);
            // Top 92 gives exact 0.5, which rounds to 1 with distance 0.5 > 0.3, so a new row 1
            // opens between rows 0 and 1; top 170 gives distance 0.076 and joins row 1; top -100
            // rounds to -1 and becomes a new row 0.
            if (rounded < 0 || Math.Abs(exact - rounded) > JoinRowTolerance)
            {
                // Between rows: a new row is inserted below the upper one.
                row = Math.Max(0, (int)Math.Floor(exact) + 1);
                newRow = true;
            }
            else
            {
                row = rounded;
                newRow = false;
            }
        }

        // A new row has no neighbours yet, so Magnet gets row -1 and only the x=0 candidate
        // applies.
        return new CardDropTarget(row, Magnet(key, newRow ? -1 : row, Math.Max(0, left), width), newRow);
    }

    /// <summary>
    /// Returns the same result as Drop; because layouts are immutable, a preview leaves this
    /// instance untouched.
    /// </summary>
    public WorkspaceCardLayout Preview(string key, CardDropTarget target) => Drop(key, target);

    public WorkspaceCardLayout Drop(string key, CardDropTarget target)
    {
        if (!_cards.TryGetValue(key, out var held)) return this;
        var cards = new Dictionary<string, Card>(_cards, StringComparer.OrdinalIgnoreCase);
        cards.Remove(key);
        // Cards at or below target.Row move down one row first, so the held card lands in a row
        // that is now empty.
        if (target.NewRow) cards = InsertRow(cards, Math.Max(0, target.Row));
        // Put pushes the card right past neighbours whose centre lies left of its X, and pushes
        // the remaining overlapping neighbours further right.
        return new WorkspaceCardLayout(Put(cards, key, held with
        {
            Row = Math.Max(0, target.Row), X = Math.Max(0, target.X)
        }));
    }

    /// <summary>
    /// Shows a hidden card. The scan is first-fit and repeat-safe: a snapshot
    /// minted by this method is always inspected before any fresh row begins.
    /// </summary>
    public WorkspaceCardLayout Show(string key, double width, double height, CardPlacement? remembered, double scanWidth)
    {
        if (Contains(key)) return this;
        var cards = new Dictionary<string, Card>(_cards, StringComparer.OrdinalIgnoreCase);

        // A remembered rectangle is only reused when it is still free;
        // otherwise the card falls back to first-fit placement.
        if (remembered is { } placement && CanReturnTo(placement, width, height))
        {
            // Y rounds to the nearest row (never below 0) and X is snapped, giving the same
            // rectangle CanReturnTo tested.
            cards[key] = new Card(RowOf(placement.Y), WorkspacePanelLayout.Snap(placement.X),
                width, height, placement.ZIndex);
            return new WorkspaceCardLayout(cards);
        }

        // First fit: each existing row, top to bottom, is tried with the card appended after the
        // rightmost card stored in that row.
        for (var row = 0; row < RowCount; row++)
        {
            // Only cards whose own row is this row count here; Place pushes the candidate past any
            // tall card reaching down from above.
            var left = _frames.Values.Where(frame => _cards[frame.Key].Row == row)
                .Select(frame => frame.Right).DefaultIfEmpty(0).Max();
            // Overwriting [key] on each pass keeps a single trial position at a time.
            cards = new Dictionary<string, Card>(cards, StringComparer.OrdinalIgnoreCase)
            {
                [key] = new Card(row, left, width, height, remembered?.ZIndex ?? 0)
            };
            var candidate = new WorkspaceCardLayout(cards);
            var frame = candidate._frames[key];
            // A card wider than scanWidth can pass only when its right edge is at most its own
            // width, so only at x=0.
            var encloses = frame.Right <= Math.Max(scanWidth, width) + .001;
            // If any existing card's frame changed, the trial disturbed the board and the row is
            // rejected.
            var overlaps = candidate._frames.Values.Any(other =>
                !other.Key.Equals(key, StringComparison.OrdinalIgnoreCase) && other != _frames[other.Key]);
            if (encloses && !overlaps) return candidate;
        }

        // When no row fits, the card opens a new row below all existing ones at x=0.
        cards[key] = new Card(RowCount, 0, width, height, remembered?.ZIndex ?? 0);
        return new WorkspaceCardLayout(cards);
    }

    public bool CanReturnTo(CardPlacement remembered, double width, double height)
    {
        // `double.TryParse` accepts NaN and infinities; a physical return cannot
        // contain them (or finite negatives), so such values keep first-fit placement.
        if (!double.IsFinite(remembered.X) || !double.IsFinite(remembered.Y) || remembered.X < 0) return false;
        var left = WorkspacePanelLayout.Snap(remembered.X);
        // A negative finite Y is allowed and lands on row 0 through the clamp in RowOf.
        var top = RowOf(remembered.Y) * RowHeight;
        return IsFree(left, top, width, height);
    }

    public WorkspaceCardLayout Without(string key)
    {
        // Place never moves a card left of its stored X before snapping, so the cards after the
        // removed one stay where they are and the gap remains.
        if (!_cards.ContainsKey(key)) return this;
        var cards = new Dictionary<string, Card>(_cards, StringComparer.OrdinalIgnoreCase);
        cards.Remove(key);
        return new WorkspaceCardLayout(cards);
    }

    /// <summary>Sets width and recompacts the row—the normal “fits content” rule.</summary>
    public WorkspaceCardLayout Resize(string key, double width)
    {
        if (!_cards.TryGetValue(key, out var card)) return this;
        return Resize(key, width, card.Height);
    }

    public WorkspaceCardLayout Resize(string key, double width, double height)
    {
        // Changes of at most 0.001 in both dimensions count as none and return this instance.
        if (!_cards.TryGetValue(key, out var card) ||
            (Math.Abs(card.Width - width) <= .001 && Math.Abs(card.Height - height) <= .001)) return this;
        var cards = new Dictionary<string, Card>(_cards, StringComparer.OrdinalIgnoreCase);
        cards.Remove(key);
        // keepLeft fixes the card's X; only the cards to its right in overlapping rows are pushed
        // along.
        return new WorkspaceCardLayout(Put(cards, key, card with { Width = width, Height = height }, keepLeft: true));
    }

    /// <summary>
    /// Rebuilds from an already ordered candidate set. Order comes from stored
    /// placement/z data, never HashSet or dictionary enumeration.
    /// </summary>
    public static WorkspaceCardLayout Pack(IEnumerable<CardFrame> orderedCards, double scanWidth)
    {
        // Show gets no remembered placement here, so input order alone decides positions and each
        // packed card gets ZIndex 0.
        WorkspaceCardLayout layout = Empty;
        foreach (var card in orderedCards)
            layout = layout.Show(card.Key, card.Width, card.Height, null, scanWidth);
        return layout;
    }

    /// <summary>
    /// Number of rows a height covers, rounding halves away from zero and never below 1: 275 gives
    /// 1, 276 gives 2, 0 gives 1.
    /// </summary>
    public static int Span(double height) => Math.Max(1, (int)Math.Round(height / RowHeight, MidpointRounding.AwayFromZero));
    /// <summary>
    /// Nearest row for a y value, clamped at 0: y 100 gives 1, y -300 gives 0.
    /// </summary>
    private static int RowOf(double y) => Math.Max(0, (int)Math.Round(y / RowHeight, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Magnet is rectangle-aware: the moving left, right-to-left-edge and x=0
    /// candidates are landing rectangles. Nearest wins; ties prefer true touch.
    /// </summary>
    private double Magnet(string key, int row, double left, double width)
    {
        var result = left;
        // x=0 is the first candidate, at distance left; a left edge more than 12 from 0 starts
        // with no candidate.
        var nearest = left <= MagnetDistance ? left : double.MaxValue;
        if (nearest < double.MaxValue) result = 0;
        // For a new row the frame scan and the final Snap are both skipped.
        if (row < 0) return result;
        foreach (var frame in _frames.Values)
        {
            if (frame.Key.Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
            // Keeps frames that cover this row's top edge, including tall cards starting in rows
            // above.
            if (frame.Y > row * RowHeight + .001 ||
                frame.Bottom <= row * RowHeight + .001) continue;
            // Two landing spots per neighbour: directly right of it, or with the moving card's
            // right edge touching its left edge.
            foreach (var candidate in new[] { frame.Right, frame.X - width })
            {
                var distance = Math.Abs(left - candidate);
                // The strict < lets an earlier candidate, x=0 included, win a tie. Example: left
                // 205 beside a frame ending at 200 gives distance 5 and lands at 200.
                if (candidate >= 0 && distance <= MagnetDistance && distance < nearest)
                {
                    result = candidate;
                    nearest = distance;
                }
            }
        }
        return WorkspacePanelLayout.Snap(result);
    }

    private static Dictionary<string, Card> InsertRow(Dictionary<string, Card> cards, int row) =>
        cards.ToDictionary(
            pair => pair.Key,
            pair => pair.Value.Row < row ? pair.Value : pair.Value with { Row = pair.Value.Row + 1 },
            StringComparer.OrdinalIgnoreCase);

    private static Dictionary<string, Card> Put(
        Dictionary<string, Card> cards,
        string key,
        Card card,
        bool keepLeft = false)
    {
        var frames = Place(cards);
        // Half-open range of rows the card covers: row 2 with span 2 gives (2, 4).
        var rows = (card.Row, card.Row + Span(card.Height));
        var x = card.X;
        if (!keepLeft)
        {
            // Repeats until nothing moves, because jumping past one neighbour can land on another.
            for (bool moved = true; moved;)
            {
                moved = false;
                foreach (var other in frames.Values)
                {
                    bool beside = cards[other.Key].Row < rows.Item2
                        && cards[other.Key].Row + Span(cards[other.Key].Height) > rows.Item1;
                    // Only neighbours whose centre is at or left of the requested X push the card;
                    // the card pushes the others in the loop below.
                    if (!beside || other.X + other.Width / 2 > card.X) continue;
                    if (other.Right <= x || other.X >= x + card.Width) continue;
                    x = other.Right;
                    moved = true;
                }
            }
        }

        var updated = new Dictionary<string, Card>(cards, StringComparer.OrdinalIgnoreCase)
        {
            [key] = card with { X = x }
        };
        // The new/edited card claims its rectangle; pre-existing unavoidable
        // crossings such as a tall dock beside a full row may remain.
        foreach (var group in frames.Values
                     .Where(frame => cards[frame.Key].Row < rows.Item2 &&
                                     cards[frame.Key].Row + Span(cards[frame.Key].Height) > rows.Item1 &&
                                     frame.X + frame.Width / 2 > card.X)
                     .GroupBy(frame => cards[frame.Key].Row))
        {
            double cursor = x + card.Width;
            foreach (var frame in group.OrderBy(frame => frame.X).ThenBy(frame => frame.Key, StringComparer.OrdinalIgnoreCase))
            {
                // Frames are in X order, so once one frame clears the cursor, all later frames in
                // the row do too.
                if (frame.X >= cursor) break;
                updated[frame.Key] = cards[frame.Key] with { X = cursor };
                // No gap is added here; Place adds PanelGap when the layout is rebuilt.
                cursor += frame.Width;
            }
        }
        return updated;
    }

    private static Dictionary<string, CardFrame> Place(Dictionary<string, Card> cards)
    {
        var placed = new Dictionary<string, CardFrame>(StringComparer.OrdinalIgnoreCase);
        var protectedRects = new List<(int Top, int Bottom, double Left, double Right)>();
        // Rows are processed top down, so tall cards from earlier rows are already protected when
        // lower rows are placed.
        foreach (var group in cards.GroupBy(pair => pair.Value.Row).OrderBy(group => group.Key))
        {
            var row = group.Key;
            double cursor = 0;
            foreach (var (key, card) in group.OrderBy(pair => pair.Value.X).ThenBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
            {
                var span = Span(card.Height);
                // A card never goes left of its stored X and stays PanelGap clear of the previous
                // card in its row.
                var left = Math.Max(cursor, card.X);
                for (bool moved = true; moved;)
                {
                    moved = false;
                    foreach (var protectedRect in protectedRects)
                    {
                        if (protectedRect.Top >= row + span || row >= protectedRect.Bottom ||
                            left >= protectedRect.Right || left + card.Width <= protectedRect.Left) continue;
                        left = protectedRect.Right;
                        moved = true;
                    }
                }
                left = WorkspacePanelLayout.Snap(left);
                placed[key] = new CardFrame(key, left, row * RowHeight, card.Width, card.Height, card.ZIndex);
                // Only the rows below the starting row are protected; in its own row the cursor
                // already keeps cards apart.
                if (span > 1) protectedRects.Add((row + 1, row + span, left, left + card.Width));
                cursor = left + card.Width + WorkspacePanelLayout.PanelGap;
            }
        }
        return placed;
    }

    private static IEnumerable<CardFrame[]> Bands(IEnumerable<CardFrame> frames)
    {
        var cards = frames.OrderBy(frame => frame.Y).ThenBy(frame => frame.X).ToArray();
        for (int start = 0; start < cards.Length;)
        {
            double bottom = cards[start].Bottom;
            int end = start + 1;
            // A card joins the band only while its top is strictly above the band's lowest bottom
            // so far; a card starting exactly at that bottom opens a new band.
            while (end < cards.Length && cards[end].Y < bottom)
            {
                bottom = Math.Max(bottom, cards[end].Bottom);
                end++;
            }
            yield return cards[start..end];
            start = end;
        }
    }

    /// <summary>
    /// Shared empty board that Pack starts from.
    /// </summary>
    public static WorkspaceCardLayout Empty { get; } = new(new(StringComparer.OrdinalIgnoreCase));
    /// <summary>
    /// Row is a row index and X a requested left edge; Place decides the actual pixel frame.
    /// </summary>
    private readonly record struct Card(
        int Row,
        double X,
        double Width,
        double Height,
        int ZIndex);
}
