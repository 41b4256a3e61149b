namespace DorneRa.Domain;

/// <summary>
/// Represents the current state of an individual instrument's market data feed.
/// </summary>
public sealed record InstrumentFeedStatus
{
    /// <summary>
    /// A status built without setting State starts as Inactive, matching the default Message; set
    /// both together so they stay in agreement.
    /// </summary>
    public InstrumentFeedStateKind State { get; init; } = InstrumentFeedStateKind.Inactive;
    public bool IsOptional { get; init; }
    public string Message { get; init; } = "Inactive";
    public int? ErrorCode { get; init; }
    /// <summary>
    /// Both times are null until set; a null LastDataUtc means no data time has been recorded.
    /// </summary>
    public DateTimeOffset? LastChangedUtc { get; init; }
    public DateTimeOffset? LastDataUtc { get; init; }

    /// <summary>
    /// Factory method to create a feed status with the given optional flag.
    /// </summary>
    public static InstrumentFeedStatus Create(bool isOptional) =>
        new() { IsOptional = isOptional };
}
