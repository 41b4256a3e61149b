namespace DorneRa.Domain;

/// <summary>
/// Stable kind identifiers for header block placements ---
/// the one part of a header block a persisted layout is allowed to reference. The renderer
/// and every block's data provider key off these constants, so they are a contract with
/// persisted workspaces: a renamed value silently unplaces its blocks on the next load,
/// exactly like a renamed preset key.
/// </summary>
/// <remarks>
/// <para>Kinds are not an enum because they are catalogued in data and a layout holds no
/// kind that the current catalogue might not know.</para>
///
/// <para>Three kinds ship in v1, deliberately: <see cref="Clock"/> is pure, <see
/// cref="Market"/> is the one data-bearing block and proves the provider contract, and
/// <see cref="Events"/> is the one action-oriented block and proves that placement.</para>
/// </remarks>
public static class HeaderBlockKind
{
    /// <summary>Session clock, local and New York time. Takes no data.</summary>
    public const string Clock = nameof(Clock);

    /// <summary>Instrument-specific market block. Takes a data provider.</summary>
    public const string Market = nameof(Market);

    /// <summary>Recent broker diagnostics with quick access to Event Monitor.</summary>
    public const string Events = nameof(Events);
}
