/*
 * Four quote highlight styles; an unset value defaults to Line.
 */
namespace DorneRa.Domain;

public enum QuoteHighlightMode
{
    Line,
    Foreground,
    Background,
    ValueBackground
}
