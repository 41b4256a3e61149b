/*
 * Records describing a legacy parameter preset: its source hash, copy id, declared row count, and
 * per-parameter before/after rows.
 */
namespace DorneRa.Domain;

public sealed record LegacyParameterPresetOrigin(
    string SourceSha256,
    string SourceCopyId,
    int SourceRows,
    List<LegacyParameterPresetRow> Rows
);

public sealed record LegacyParameterPresetRow(
    int Row,
    string Parameter,
    string Disposition,
    string Target,
    string Before,
    string After,
    string Note
);
