/*
 * Builds a SQLite CASE expression that grades a JSON observation into an integer quality level
 * from its Source, PricePolicyVersion, IsPartial and HasVolumeGap fields.
 */
namespace DorneRa.Persistence;

internal static class MarketBarProjectionQuality
{
    /// <summary>
    /// The argument is inserted verbatim as a SQL expression holding JSON text and is evaluated
    /// once per json_extract. For example, Source 3 with PricePolicyVersion 3 and no flags gives 4,
    /// and the same with IsPartial 1 gives 1. Source 3 without a PricePolicyVersion is treated as
    /// version 0 and gives 0.
    /// </summary>
    public static string Sql(string observation) =>
        $"""
        CASE
          WHEN {observation} IS NULL THEN 2
          WHEN ((COALESCE(json_extract({observation},'$.PricePolicyVersion'),0) IN (1,2,3)
                 AND json_extract({observation},'$.Source') IN (3,5))
                OR (COALESCE(json_extract({observation},'$.PricePolicyVersion'),0) IN (2,3)
                    AND json_extract({observation},'$.Source') = 6)
                OR json_extract({observation},'$.Source') = 0) THEN
            CASE WHEN COALESCE(json_extract({observation},'$.IsPartial'),0) = 1
                   OR COALESCE(json_extract({observation},'$.HasVolumeGap'),0) = 1
                   OR json_extract({observation},'$.Source') = 6 THEN 1
                 WHEN json_extract({observation},'$.Source') = 0 THEN 2
                 WHEN json_extract({observation},'$.Source') = 3 AND json_extract({observation},'$.PricePolicyVersion') = 3 THEN 4
                 ELSE 3 END
          ELSE 0
        END
        """;
}
