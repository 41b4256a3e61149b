using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace DorneRa.Domain;

public sealed record BrokerConnectionProfile
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Guid Id { get; init; }
    public string Name { get; init; } = "Real Account";
    public string Host { get; init; } = "127.0.0.1";
    public int Port { get; init; } = 7496;
    public int ClientId { get; init; } = BrokerClientIds.AutomaticMinimum;

    public BrokerSessionOptions ToOptions(bool autoConnect = false) => new()
    {
        ProfileId = Id == Guid.Empty ? null : Id,
        Host = string.IsNullOrWhiteSpace(Host) ? "127.0.0.1" : Host.Trim(),
        Port = Port is > 0 ? Port : 7496,
        ClientId = ClientId is > 0 ? ClientId : BrokerClientIds.AutomaticMinimum,
        AutoConnect = autoConnect
    };

    public BrokerConnectionProfile WithStableId()
    {
        // A profile that already has an id keeps it unchanged.
        if (Id != Guid.Empty) return this;
        var source = $"{Name.Trim().ToUpperInvariant()}\n{Host.Trim().ToLowerInvariant()}\n{Port}\n{ClientId}";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(source));
        // Marks the hash as a version-5, RFC 4122 variant Guid; with this constructor's
        // little-endian field order, byte 7 carries the version nibble and byte 8 the variant
        // bits.
        bytes[7] = (byte)((bytes[7] & 0x0F) | 0x50);
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        return this with { Id = new Guid(bytes.AsSpan(0, 16)) };
    }

    public static IReadOnlyList<BrokerConnectionProfile> CreateDefaults() =>
    [
        new() { Name = "Real Account", Host = "127.0.0.1", Port = 7496, ClientId = 1 },
        new() { Name = "Paper Trading", Host = "127.0.0.1", Port = 7497, ClientId = 1 }
    ];
}
