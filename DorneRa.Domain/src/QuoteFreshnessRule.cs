using System.Text.Json.Serialization;

namespace DorneRa.Domain;

/// <summary>
/// Serialized as a member name, so renaming a member breaks stored settings while reordering does
/// not.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<QuoteFreshnessRule>))]
public enum QuoteFreshnessRule
{
    /// <summary>
    /// Marks a component stale when the component itself is older than its configured limit.
    /// </summary>
    ComponentAge,

    /// <summary>
    /// Unlike ComponentAge, this member's name points to staleness judged from the feed heartbeat
    /// rather than from each component's own age.
    /// </summary>
    FeedHeartbeat
}
