using System.Text.Json;

namespace DorneRa.Host;

/// <summary>
/// The start's settings, read from `settings.json` under the data root; every value left out keeps
/// its default on this machine. No entitlement key ships: the keyring is empty unless the file
/// names one.
/// </summary>
public sealed record HostSettings
{
    public string TwsHost { get; init; } = "127.0.0.1";
    public int TwsPort { get; init; } = 7496;
    public int ClientId { get; init; } = 1;
    public Uri VendorApiBaseUri { get; init; } = new("https://127.0.0.1:5443/");
    public Uri UpdateFeedUri { get; init; } = new("https://127.0.0.1:5443/updates/");
    public Uri CboeBaseUri { get; init; } = new("https://127.0.0.1:5443/");
    public string EntitlementIssuer { get; init; } = "";
    public string EntitlementAudience { get; init; } = "";
    public Dictionary<string, string> EntitlementPublicKeysById { get; init; } = [];

    public static HostSettings Load(string dataRoot)
    {
        var path = Path.Combine(dataRoot, "settings.json");
        return File.Exists(path)
            ? JsonSerializer.Deserialize<HostSettings>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new()
            : new();
    }
}
