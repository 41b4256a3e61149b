/*
 * Turns a heatmap layout's two nullable coordinate pairs into region positions, with FR taken from
 * X/Y and US from AlternativeX/AlternativeY, and writes positions back. Merge reads the saved
 * layout's positions, may seed US from FR, then applies each position to the current layout
 * through Set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorneRa.Domain;

public sealed record HeatMapRegionPosition(string Region, int X, int Y);

public static class HeatMapRegionalPositions
{
    public static IReadOnlyList<HeatMapRegionPosition> Read(HeatMapLayoutDocument layout)
    {
        var positions = new List<HeatMapRegionPosition>();
        Add("FR", layout.X, layout.Y);
        Add("US", layout.AlternativeX, layout.AlternativeY);
        return positions;

        void Add(string region, int? x, int? y)
        {
            // If either coordinate is null, the whole pair is skipped, so a region with only X set
            // produces no entry.
            if (x is null || y is null)
            {
                return;
            }

            // The bounds are inclusive: x = 1000000 passes, while 1000001 throws.
            if (x < -1000000 ||
                x > 1000000 ||
                y < -1000000 ||
                y > 1000000)
            {
                throw new ArgumentException($"Heatmap {region} position exceeds -1000000–1000000.");
            }

            positions.Add(new(region, x.Value, y.Value));
        }
    }

    public static HeatMapLayoutDocument Merge(
        HeatMapLayoutDocument current,
        HeatMapLayoutDocument saved)
    {
        // Settings enabled before alternative (US) positions existed. Preserve the
        // concrete FR geometry as that region's default before applying any saved
        // override, but never overwrite an explicit alternative position.
        var positions = Read(saved);
        // Seeding happens only when the saved layout has FR but no US and the current layout has
        // both X/Y but neither alternative coordinate.
        if (positions.Any(position => position.Region == "FR") &&
            !positions.Any(position => position.Region == "US") &&
            current.AlternativeX is null &&
            current.AlternativeY is null &&
            current.X is not null &&
            current.Y is not null)
        {
            current = current with
            {
                AlternativeX = current.X,
                AlternativeY = current.Y
            };
        }

        foreach (var position in positions)
        {
            // FR is applied before US, so a saved US position overrides the seeded copy.
            current = Set(current, position);
        }

        return current;
    }

    /// <summary>
    /// The with expressions return a new record, and any region other than FR or US throws.
    /// </summary>
    public static HeatMapLayoutDocument Set(
        HeatMapLayoutDocument layout,
        HeatMapRegionPosition position) => position.Region switch
    {
        "FR" => layout with { X = position.X, Y = position.Y },
        "US" => layout with
        {
            AlternativeX = position.X,
            AlternativeY = position.Y
        },
        _ => throw new ArgumentException("Unknown Heatmap region.")
    };
}
