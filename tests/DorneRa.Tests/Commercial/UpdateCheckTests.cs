/*
 * Checks that a desktop update check refuses a signed manifest whose text no longer matches what
 * was signed. PublishReleaseAsync writes a random package, its Velopack feed and a manifest into
 * the data root that HttpStandInServer serves. It signs the manifest text once with a fresh RSA
 * key and returns a writer for the envelope. The test gives DesktopUpdateService the matching
 * public key and a locator at version 1.0.0, then writes an envelope with altered text. It expects
 * a failed status with no candidate.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DorneRa.Application.Updates;
using DorneRa.Updater;
using HttpStandIn;
using Velopack.Locators;

namespace DorneRa.Tests.Commercial;

public sealed class UpdateCheckTests
{
    [Fact]
    public async Task A_manifest_whose_text_differs_from_its_signature_is_refused()
    {
        var data = Directory.CreateTempSubdirectory("dornera-updates-").FullName;
        await using var server = await HttpStandInServer.StartAsync(data);
        using var http = new HttpClient(server.CreateTrustingHandler());
        // The update signature key is made here; it has nothing to do with the licence check.
        using var key = RSA.Create(2048);
        // Nothing exists at manifest.json yet; the envelope is written only when
        // writeEnvelopeAsync is called with some text.
        var (manifest, writeEnvelopeAsync) = await PublishReleaseAsync(data, server.BaseUri, key);
        // The public key is stored under the key id the envelope names, and ManifestUri points at
        // the file the envelope writer creates. So the check finds both the key and the envelope,
        // and gets as far as verifying the signature.
        var configuration = new DesktopUpdateConfiguration
        {
            ProductName = "DorneRa",
            RuntimeIdentifier = "linux-x64",
            Channel = DesktopUpdateChannel.Stable,
            ManifestUri = new Uri(server.BaseUri, "updates/stable/manifest.json"),
            PublicKeysById = new Dictionary<string, string> { ["release-2026"] = key.ExportSubjectPublicKeyInfoPem() },
        };
        var install = Directory.CreateDirectory(Path.Combine(data, "install")).FullName;
        // The locator is built with version 1.0.0 and channel linux-x64-stable, the channel string
        // used by the manifest's platform entry and by the feed's file name.
        var locator = new TestVelopackLocator("DorneRa", "1.0.0", Directory.CreateDirectory(Path.Combine(install, "packages")).FullName,
            install, install, Path.Combine(install, "Update"), "linux-x64-stable");

        // The same signature over another manifest text (its hash recomputed) is refused.
        await writeEnvelopeAsync(manifest.Replace("\"1.1.0\"", "\"1.2.0\""));
        var refused = await new DesktopUpdateService(configuration, http, locator).CheckAsync();
        Assert.Equal(DesktopUpdateStatus.Failed, refused.Status);
        Assert.Null(refused.Candidate);
        Assert.Contains("authenticity", refused.UserMessage);
        Directory.Delete(data, true);
    }

    /// <summary>
    /// Publishes DorneRa 1.1.0 for linux-x64 on the stand-in's stable channel: the package, its
    /// Velopack feed and the manifest naming both; returns the manifest text and the writer of its
    /// envelope signed by the key.
    /// </summary>
    internal static async Task<(string Manifest, Func<string, Task> WriteEnvelopeAsync)> PublishReleaseAsync(string data, Uri origin, RSA key)
    {
        var folder = Directory.CreateDirectory(Path.Combine(data, "updates", "stable", "linux-x64")).FullName;
        // Random content gives each run a package with its own hashes; its 4096 bytes are the size
        // recorded in both the feed and the manifest.
        var package = RandomNumberGenerator.GetBytes(4096);
        await File.WriteAllBytesAsync(Path.Combine(folder, "DorneRa-1.1.0-full.nupkg"), package);
        // Velopack's feed names its hashes in upper case, as Velopack compares them.
        var feed = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Assets = new[]
            {
                new { PackageId = "DorneRa", Version = "1.1.0", Type = "Full", FileName = "DorneRa-1.1.0-full.nupkg",
                    SHA1 = Convert.ToHexString(SHA1.HashData(package)), SHA256 = Convert.ToHexString(SHA256.HashData(package)), Size = package.LongLength },
            },
        });
        await File.WriteAllBytesAsync(Path.Combine(folder, "releases.linux-x64-stable.json"), feed);
        // The trailing slash matters. Uri resolution replaces the last segment of a base without
        // one, so the artifact names would resolve under updates/stable/ instead of the platform
        // folder.
        var baseUri = new Uri(origin, "updates/stable/linux-x64/");
        var manifest = JsonSerializer.Serialize(new
        {
            schemaVersion = 1, product = "DorneRa", channel = "stable", version = "1.1.0", publishedAt = DateTimeOffset.UtcNow,
            source = new { repository = "dornera/desktop", commit = "0000000", tag = "v1.1.0" },
            platforms = new[]
            {
                new
                {
                    rid = "linux-x64", os = "linux", architecture = "x64", updateChannel = "linux-x64-stable", codeSigned = false, notarized = false,
                    artifacts = new[]
                    {
                        new { fileName = "releases.linux-x64-stable.json", kind = "feed", url = new Uri(baseUri, "releases.linux-x64-stable.json"), sha256 = Sha256Hex(feed), size = feed.LongLength },
                        new { fileName = "DorneRa-1.1.0-full.nupkg", kind = "full", url = new Uri(baseUri, "DorneRa-1.1.0-full.nupkg"), sha256 = Sha256Hex(package), size = package.LongLength },
                    },
                },
            },
        }, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // The signature covers the UTF-8 bytes of this exact manifest string, using SHA-256 with
        // PKCS#1 v1.5 padding, the RS256 scheme the envelope declares. Changing any character of
        // the text invalidates it.
        var signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(manifest), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        var envelopePath = Path.Combine(data, "updates", "stable", "manifest.json");
        // The local function captures the one signature computed above. Every envelope it writes
        // carries that signature, while manifestSha256 is recomputed from whatever text is passed
        // in.
        Task WriteEnvelopeAsync(string text) => File.WriteAllTextAsync(envelopePath, JsonSerializer.Serialize(new
        {
            schemaVersion = 1, algorithm = "RS256", keyId = "release-2026", manifest = text,
            manifestSha256 = Sha256Hex(Encoding.UTF8.GetBytes(text)), signature,
        }));
        return (manifest, WriteEnvelopeAsync);
    }

    /// <summary>
    /// Lower-case hex for the manifest and envelope, unlike the upper-case Convert.ToHexString
    /// output in the Velopack feed.
    /// </summary>
    private static string Sha256Hex(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
}
