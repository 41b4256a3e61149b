namespace DorneRa.Application.Commercial;

/// <summary>
/// Registration of this installation with the vendor API. The caller sets AppVersion; the service
/// sets DeviceKey to the derived form of the local device key, so the raw key never leaves the
/// machine.
/// </summary>
public sealed record InstallationRegistration
{
    public required string AppVersion { get; init; }
    public string DeviceKey { get; init; } = string.Empty;
}
