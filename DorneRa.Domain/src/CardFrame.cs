namespace DorneRa.Domain;

/// <summary>
/// A card's rectangle on the board. Edges are half-open, so two cards that only touch do not
/// intersect.
/// </summary>
public sealed record CardFrame(string Key, double X, double Y, double Width, double Height, int ZIndex)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;

    public bool Intersects(double x, double y, double width, double height) =>
        x < Right && X < x + width && y < Bottom && Y < y + height;
}
