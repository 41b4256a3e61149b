/*
 * Converts the credential record to and from UTF-8 JSON with camelCase names, as bytes for the
 * platform stores. A null or malformed payload becomes CredentialStoreUnavailableException, with
 * the JSON error as its inner exception.
 */
using System.Text.Json;

namespace DorneRa.Commercial;

/// <summary>The byte form of <see cref="InstallationCredentialState"/> handed to the platform stores.</summary>
public static class CredentialSerialization
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static byte[] Serialize(InstallationCredentialState state) => JsonSerializer.SerializeToUtf8Bytes(state, Json);

    public static InstallationCredentialState Deserialize(ReadOnlySpan<byte> data)
    {
        try
        {
            return JsonSerializer.Deserialize<InstallationCredentialState>(data, Json)
                ?? throw new JsonException("The credential is empty.");
        }
        catch (JsonException exception)
        {
            throw new CredentialStoreUnavailableException("The stored DorneRa credential is unreadable.", exception);
        }
    }
}
