/*
 * Records describing a published release: its product, channel, version and source commit and tag,
 * then per platform the runtime identifier, signing flags and downloadable artifacts, each with
 * URL, SHA-256 hash and size.
 */
namespace DorneRa.Updater;

internal sealed record ProductManifest(
    int SchemaVersion,
    string Product,
    string Channel,
    string Version,
    DateTimeOffset PublishedAt,
    ManifestSource Source,
    ProductPlatform[] Platforms);

internal sealed record ManifestSource(string Repository, string Commit, string Tag);

internal sealed record ProductPlatform(
    string Rid,
    string Os,
    string Architecture,
    string UpdateChannel,
    bool CodeSigned,
    bool Notarized,
    ProductArtifact[] Artifacts);

internal sealed record ProductArtifact(string FileName, string Kind, Uri Url, string Sha256, long Size);
