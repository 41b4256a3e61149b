using System.Text.Json;

namespace DorneRa.Application.Commercial;

/// <summary>Authenticated transport for the commercial opaque settings document.</summary>
public interface ICloudSettingsClient
{
    /// <summary>Fetches the document; <see cref="CloudSettingsSnapshot.Document"/> is null when the server has no copy.</summary>
    Task<CloudSettingsSnapshot> FetchAsync(CancellationToken cancellationToken = default);

    /// <summary>Publishes a full-document replacement guarded by the ETag the caller last observed.</summary>
    Task<CloudSettingsSnapshot> PutAsync(JsonElement document, string expectedETag, CancellationToken cancellationToken = default);
}
