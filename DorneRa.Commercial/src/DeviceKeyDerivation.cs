using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace DorneRa.Commercial;

/// <summary>
/// The raw device key is 32 random bytes kept only in the credential store; the server sees only
/// its HMAC-SHA256 derivation, so a leaked registration cannot be replayed as the raw key.
/// </summary>
public static class DeviceKeyDerivation
{
    private const int RawKeyBytes = 32;
    private static readonly byte[] Purpose = Encoding.ASCII.GetBytes("dornera-installation-device-key-v1");

    public static string CreateRawKey() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(RawKeyBytes));

    public static bool IsValidRawKey(string? rawKey) =>
        rawKey is { Length: > 0 } && Base64Url.IsValid(rawKey, out var length) && length == RawKeyBytes;

    public static string Derive(string rawKey)
    {
        if (!IsValidRawKey(rawKey)) throw new CredentialStoreUnavailableException("The stored device key is invalid.");
        var key = Base64Url.DecodeFromChars(rawKey);
        try { return Base64Url.EncodeToString(HMACSHA256.HashData(key, Purpose)); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }
}
