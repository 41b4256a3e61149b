/*
 * Records consent to a paper session for one account and connection until an expiry.
 */
using System.Text.Json.Serialization;

namespace DorneRa.Domain;

public sealed record PaperSessionConsent(
    string Account,
    BrokerConnectionIdentity Connection,
    DateTimeOffset ExpiresAtUtc)
{
    public DateTimeOffset ConfirmedAtUtc { get; init; }

    /// <summary>
    /// Left out of JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PaperSessionConsentScope? Scope { get; init; }
}
