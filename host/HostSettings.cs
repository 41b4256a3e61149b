using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using DorneRa.Application.Updates;

namespace DorneRa.Host;

/// <summary>
/// The start's settings, read from `settings.json` under the data root; every value left out keeps
/// its default on this machine. No entitlement key and no update signing key ships: each keyring is
/// empty unless the file names one.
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
    /// <summary>The update channel; its signed manifest is `&lt;channel&gt;/manifest.json` under the update feed.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter<DesktopUpdateChannel>))]
    public DesktopUpdateChannel UpdateChannel { get; init; } = DesktopUpdateChannel.Stable;
    public string UpdateRuntimeIdentifier { get; init; } = RuntimeInformation.RuntimeIdentifier;
    /// <summary>Public PEM keys by key id that may sign release manifests.</summary>
    public Dictionary<string, string> UpdatePublicKeysById { get; init; } = [];

    public static HostSettings Load(string dataRoot)
    {
        var path = Path.Combine(dataRoot, "settings.json");
        return File.Exists(path)
            ? JsonSerializer.Deserialize<HostSettings>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new()
            : new();
    }
}
