using DorneRa.Application.Updates;

namespace DorneRa.Updater;

/// <summary>Where the signed release manifest of this product is read and which keys may sign it.</summary>
public sealed record DesktopUpdateConfiguration
{
    /// <summary>The product name, as the manifest's Product names it and as messages show it.</summary>
    public required string ProductName { get; init; }
    /// <summary>The platform of this build, for example linux-x64.</summary>
    public required string RuntimeIdentifier { get; init; }
    public required DesktopUpdateChannel Channel { get; init; }
    /// <summary>HTTPS address of the channel's signature envelope.</summary>
    public required Uri ManifestUri { get; init; }
    /// <summary>Public PEM RSA keys (2048 bits or more) by key id that may sign release manifests.</summary>
    public required IReadOnlyDictionary<string, string> PublicKeysById { get; init; }
}
