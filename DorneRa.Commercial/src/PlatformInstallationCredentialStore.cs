namespace DorneRa.Commercial;

/// <summary>Picks the operating system's secure credential store; there is no plaintext fallback.</summary>
public static class PlatformInstallationCredentialStore
{
    /// <summary>The data directory is not used by the Linux and macOS stores, which keep the secret in the OS keyring.</summary>
    public static IInstallationCredentialStore CreateDefault(string applicationDataDirectory) =>
        OperatingSystem.IsLinux() ? new LinuxSecretServiceCredentialStore()
        : OperatingSystem.IsMacOS() ? new MacOsKeychainCredentialStore()
        : throw new CredentialStoreUnavailableException(
            "No secure credential store is available on this operating system; plaintext fallback is disabled.");
}
