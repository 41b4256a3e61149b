/*
 * Carries one connection request between callers and JSON. ProfileId and ClientIdOverrides are
 * omitted from JSON when null, LocalClientId when zero, and AutomaticClientId is never serialized.
 */
namespace DorneRa.Domain;

/// <summary>
/// Connection request supplied by the user.
/// </summary>
public sealed record BrokerSessionOptions
{
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public Guid? ProfileId { get; init; }
    public string Host { get; init; } = "127.0.0.1";
    public int Port { get; init; } = 7496;
    public int ClientId { get; init; } = BrokerClientIds.AutomaticMinimum;

    public bool UseDelayedData { get; init; }
    public bool AutoConnect { get; init; }

    /// <summary>
    /// When this is zero it is left out of JSON, so reading the JSON back still gives zero.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public int LocalClientId { get; init; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<Guid, int>? ClientIdOverrides { get; init; }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool AutomaticClientId { get; init; }
}
