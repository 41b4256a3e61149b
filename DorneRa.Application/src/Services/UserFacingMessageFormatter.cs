namespace DorneRa.Application.Services;

/// <summary>
/// Immutable snapshot of recovery progress; IsComplete sits outside the positional parameters, so
/// it must be set with an initializer or a with-expression.
/// </summary>
public sealed record SessionRecoveryProgressSnapshot(
    int Loaded,
    int Total,
    int Pending,
    int Refreshing,
    int Incomplete,
    double Percent,
    bool Indeterminate,
    string Summary,
    string Message,
    string Details)
{
    public bool IsComplete { get; init; }
}

/// <summary>
/// Per-instrument recovery state; the optional members default to null or zero, so callers may omit
/// them.
/// </summary>
public sealed record SessionRecoveryStatus(
    string InstrumentKey,
    string Symbol,
    string Stage,
    string Message,
    int CompletedWindows,
    int TotalWindows,
    long Events,
    DateTimeOffset? Cursor = null,
    DateTimeOffset? SessionStart = null,
    long AvailableBars = 0,
    string? Context = null,
    long CoveredSlots = 0,
    long ExpectedSlots = 0,
    DateTimeOffset? ResumeAt = null);

/// <summary>
/// Turns a failed command into the text shown to the user. The services state their refusals in
/// the messages of the exceptions they throw, so those are shown as written; a cancellation is
/// named as such, and an unexpected fault is shown with its type so it is not mistaken for a
/// refusal.
/// </summary>
public static class UserFacingMessageFormatter
{
    public static string Format(Exception exception) => exception switch
    {
        AggregateException aggregate => string.Join(Environment.NewLine,
            aggregate.Flatten().InnerExceptions.Select(Format).Distinct()),
        OperationCanceledException => "Cancelled.",
        InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException
            or TimeoutException or IOException => exception.Message,
        _ => $"Unexpected {exception.GetType().Name}: {exception.Message}",
    };
}
