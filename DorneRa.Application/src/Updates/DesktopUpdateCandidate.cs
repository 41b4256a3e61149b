namespace DorneRa.Application.Updates;

/// <summary>
/// A newer release verified against the signed product manifest: the exact package, with the hash
/// and size that the manifest names, that may be downloaded and applied.
/// </summary>
public sealed record DesktopUpdateCandidate
{
    public required string Version { get; init; }
    public required string RuntimeIdentifier { get; init; }
    public required DesktopUpdateChannel Channel { get; init; }
    public required Uri FeedBaseUri { get; init; }
    /// <summary>The Velopack channel of this platform's feed.</summary>
    public required string UpdateChannel { get; init; }
    public required string PackageFileName { get; init; }
    /// <summary>Lower-case hexadecimal SHA-256 of the package.</summary>
    public required string PackageSha256 { get; init; }
    public required long PackageSize { get; init; }
    public string? ReleaseNotesMarkdown { get; init; }
}
