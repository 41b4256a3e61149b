namespace DorneRa.Domain;

/// <summary>
/// Exchange local start instant for Base 100 normalization.
/// The anchor is a policy value; it never describes the timestamp of a real observation.
/// </summary>
public sealed record Base100Anchor
{
    public string Id { get; init; } = string.Empty;

    public string Label { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to 09:00:55 local time; the value is read in the zone named by TimeZoneId, not in
    /// UTC.
    /// </summary>
    public TimeOnly LocalTime { get; init; } = new(9, 0, 55);

    /// <summary>
    /// Starts as the workspace default zone, so an anchor built without a zone still has one to be
    /// read in.
    /// </summary>
    public string TimeZoneId { get; init; } = WorkspaceTimeZone.DefaultId;
}
