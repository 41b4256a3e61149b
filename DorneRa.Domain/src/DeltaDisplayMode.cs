/*
 * Shows a delta as Percentage, the zero default, or as Points.
 */
namespace DorneRa.Domain;

public enum DeltaDisplayMode
{
    Percentage,
    Points
}
