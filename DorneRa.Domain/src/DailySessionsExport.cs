/*
 * Immutable record grouping daily analysis rows with instrument, benchmark and capture time.
 */
namespace DorneRa.Domain;

public sealed record DailySessionsExport(
    DateTimeOffset CapturedAtUtc,
    ResolvedInstrument Instrument,
    ResolvedInstrument Benchmark,
    IReadOnlyList<DailyAnalysisRow> Sessions);
