/*
 * Checks recorded market history and observation frames against the boundary declared in an
 * observation header. ValidateHeader decides which schema, method, combined labels and history may
 * go together. It also checks that each recorded part is a complete day file and that the days
 * come in strictly increasing order. ValidateFrame places a frame's global index inside those
 * parts to check its warm-up position.
 */
namespace DorneRa.Domain;

public sealed record CommittedMarketHistoryPart(
    string RecordingPath, long EventCount, long LastSequence);

public sealed record CommittedMarketHistoryBoundary(
    DateOnly FromUtcDate, IReadOnlyList<CommittedMarketHistoryPart> Parts)
{
    /// <summary>
    /// checked makes an overflowing sum throw OverflowException instead of wrapping; an empty Parts
    /// list gives 0.
    /// </summary>
    public long EventCount => Parts.Aggregate(0L, (sum, part) => checked(sum + part.EventCount));
}

public static class StrategyObservationHistoryContract
{
    public static void ValidateHeader(StrategyObservationHeader header)
    {
        var combined = header.Method == "committed-combined-account-priority-v4";
        // The combined method, the Combined strategy and the combined labels must appear together.
        // Combined headers use schema 3 or 4, and only combined headers may use schema 3.
        if (combined != (header.Configuration.Signals.Strategy == BacktestStrategy.Combined) ||
          combined != (header.Configuration.CombinedLabels is not null) ||
          combined && header.Schema is not 3 and not 4 ||
          !combined && header.Schema == 3)
            throw new InvalidDataException(
              "Combined observations require schema 3 or 4, their method and member labels.");
        if (header.Configuration.Risk.MaxAccountStopRisk.HasValue && header.Schema < 4 ||
          header.Schema == 4 &&
            header.Method is not "committed-signal-component-freshness-v3" and not
              "committed-combined-account-priority-v4")
            throw new InvalidDataException(
              "Account stop-risk evidence requires observation schema 4 and current account selection.");
        // Schema 1 without history passes, while schema 1 with history reaches the next test and
        // throws.
        if (header.Schema == 1 && header.History is null) return;
        if (header.Schema is not 2 and not 3 and not 4 ||
          header.History is null) throw new InvalidDataException("Unsupported observation history contract.");
        var recordings = new HashSet<string>(StringComparer.Ordinal);
        DateOnly? previousDay = null;
        foreach (var part in header.History.Parts)
        {
            // Backslashes are turned into slashes so the dated file name is found on any platform.
            // A part fails if its path repeats, it has no events, its LastSequence differs from
            // its EventCount, or its day is not after the previous part's day.
            if (string.IsNullOrWhiteSpace(part.RecordingPath) ||
              !recordings.Add(part.RecordingPath) || part.EventCount <= 0 ||
              part.LastSequence != part.EventCount ||
              !DateOnly.TryParseExact(
                Path.GetFileNameWithoutExtension(part.RecordingPath.Replace('\\', '/')),
                "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var day) ||
              day < header.History.FromUtcDate || previousDay.HasValue && day <= previousDay)
                throw new InvalidDataException("Invalid or incomplete recorded history boundary.");
            previousDay = day;
        }
        // Reading EventCount runs its checked sum, so a total that overflows long fails here.
        _ = header.History.EventCount;
    }

    public static void ValidateFrame(
        StrategyObservationHeader header, StrategyObservationFrame frame)
    {
        CombinedObservationContract.ValidateFrame(header, frame);
        var history = header.History;
        if (history is null) return;
        // eventsBefore counts the events in earlier parts, which turns the frame's global index
        // into a position within one part.
        long eventsBefore = 0;
        foreach (var part in history.Parts)
        {
            var last = checked(eventsBefore + part.EventCount);
            if (frame.Index <= last)
            {
                // With parts of 3 and 5 events, index 5 is past the first part's 3, so it must
                // come from the second part with sequence 5 - 3 = 2 and proposals off. Indexes
                // past the whole history are not checked here.
                if (frame.Index <= 0 || frame.ProposalsEnabled ||
                  frame.RecordingPath != part.RecordingPath ||
                  frame.MarketEvent.Sequence != frame.Index - eventsBefore)
                    throw new InvalidDataException(
                      "Observation warm-up differs from its bound recorded prefix or enabled proposals prematurely.");
                return;
            }
            eventsBefore = last;
        }
    }
}
