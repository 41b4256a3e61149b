/*
 * Plugs a verified release manifest into Velopack as its update source. GetReleaseFeed and
 * DownloadReleaseEntry both fetch through DownloadAsync, so the feed file and every package pass
 * the same size and SHA-256 checks. The token captured at construction applies to every request,
 * and package downloads link it with Velopack's own token so either one can stop them. Nothing
 * from the network reaches Velopack or stays on disk unless it matches the manifest entry it came
 * from.
 */
using System.Security.Cryptography;
using System.Text;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace DorneRa.Updater;

/// <summary>
/// Velopack source over a verified manifest: the feed is read from the manifest's address and
/// checked against its SHA-256 and size, only the full packages the manifest names (same hash and
/// size) are offered, and each download is checked the same way before Velopack sees it.
/// </summary>
internal sealed class AuthenticatedUpdateSource(HttpClient httpClient, VerifiedRelease release, CancellationToken cancellationToken)
    : IUpdateSource
{
    public async Task<VelopackAssetFeed> GetReleaseFeed(
        IVelopackLogger logger, string? appId, string channel, Guid? stagingId = null, VelopackAsset? latestLocalRelease = null)
    {
        // A channel mismatch throws before any request is made.
        if (channel != release.UpdateChannel)
            throw new UpdateSecurityException("Velopack asked for another channel than the signed manifest names.");
        using var feed = new MemoryStream();
        await DownloadAsync(release.Feed, feed, null, cancellationToken);
        // The feed is decoded only after DownloadAsync has checked its hash and size; a feed whose
        // Assets is null gives an empty list.
        var assets = VelopackAssetFeed.FromJson(Encoding.UTF8.GetString(feed.ToArray())).Assets ?? [];
        // Delta assets are dropped, as are full packages whose file name the manifest lacks or
        // whose hash (compared ignoring case) or size differs; if none match, Velopack gets an
        // empty feed.
        return new VelopackAssetFeed
        {
            Assets = [.. assets.Where(asset => asset.Type == VelopackAssetType.Full
                && release.Packages.TryGetValue(asset.FileName, out var package)
                && string.Equals(asset.SHA256, package.Sha256, StringComparison.OrdinalIgnoreCase)
                && asset.Size == package.Size)],
        };
    }

    public async Task DownloadReleaseEntry(
        IVelopackLogger logger, VelopackAsset releaseEntry, string localFile, Action<int> progress, CancellationToken cancelToken = default)
    {
        if (!release.Packages.TryGetValue(releaseEntry.FileName, out var package))
            throw new UpdateSecurityException("Velopack asked for a package the signed manifest does not name.");
        // Cancelling either the construction token or Velopack's token stops this download.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cancelToken);
        try
        {
            // File.Create truncates any existing file of that name, and the stream is closed
            // before the catch runs so the partial file can be deleted.
            await using (var output = File.Create(localFile))
                await DownloadAsync(package, output, progress, linked.Token);
        }
        catch
        {
            // Any failure, including a size or hash mismatch or cancellation, removes the file
            // before rethrowing, so a refused package never remains at localFile.
            File.Delete(localFile);
            throw;
        }
    }

    /// <summary>Copies the artifact, refusing it as soon as it outgrows its size, and checks its SHA-256 at the end.</summary>
    private async Task DownloadAsync(ProductArtifact artifact, Stream destination, Action<int>? progress, CancellationToken token)
    {
        SignedReleaseManifestClient.RequireHttps(artifact.Url);
        using var response = await httpClient.GetAsync(artifact.Url, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        await using var input = await response.Content.ReadAsStreamAsync(token);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, token)) > 0)
        {
            total += read;
            // The size check comes before hashing and writing, so no byte beyond the signed size
            // reaches the destination; with a Size of 0, any byte throws here, so the progress
            // division below never divides by zero.
            if (total > artifact.Size) throw new UpdateSecurityException($"{artifact.FileName} is larger than the signed manifest says.");
            hash.AppendData(buffer, 0, read);
            await destination.WriteAsync(buffer.AsMemory(0, read), token);
            // Progress is a whole percentage, e.g. 500 of 2000 bytes reports 25.
            progress?.Invoke((int)(total * 100 / artifact.Size));
        }
        // A short download fails here as well; the hash is lowercase hex, compared ignoring case.
        if (total != artifact.Size
            || !string.Equals(Convert.ToHexStringLower(hash.GetHashAndReset()), artifact.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new UpdateSecurityException($"{artifact.FileName} does not match the signed manifest.");
    }
}
