/*
 * Keeps a single installation credential in the operating system's secret store, with one
 * implementation for Linux and one for macOS behind IInstallationCredentialStore. Save turns the
 * state into bytes with CredentialSerialization and Load turns stored bytes back into state, so
 * both stores hold the same format under the same service and account pair. The Linux store runs
 * the secret-tool program and exchanges the bytes as Base64 text over its standard streams, while
 * the macOS store calls the Security framework directly. A missing item loads as null and deletes
 * without error, and other failures surface as CredentialStoreUnavailableException with no
 * plaintext fallback.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using DorneRa.Application;

namespace DorneRa.Commercial;

[SupportedOSPlatform("linux")]
public sealed class LinuxSecretServiceCredentialStore : IInstallationCredentialStore
{
    /// <summary>
    /// Every lookup, store and clear uses this same service and account pair, so the store holds at
    /// most one matching item.
    /// </summary>
    private const string Service = "com.dornera.desktop";
    private const string Account = "installation";

    public async Task<InstallationCredentialState?> LoadAsync(CancellationToken cancellationToken = default)
    {
        EnsureLinux();
        var result = await RunSecretToolAsync(["lookup", "service", Service, "account", Account], null, cancellationToken);
        // Exit code 1 with blank output is read as no stored credential; exit 1 with output, or
        // any other nonzero code, reaches EnsureSuccess and throws.
        if (result.ExitCode == 1 && string.IsNullOrWhiteSpace(result.StandardOutput)) return null;
        EnsureSuccess(result);
        // Trim drops the trailing whitespace around the printed secret before Base64 decoding, and
        // a FormatException is rethrown as the store-unavailable exception.
        try { return CredentialSerialization.Deserialize(Convert.FromBase64String(result.StandardOutput.Trim())); }
        catch (FormatException exception) { throw new CredentialStoreUnavailableException("Linux Secret Service returned an invalid DorneRa credential.", exception); }
    }

    public async Task SaveAsync(InstallationCredentialState state, CancellationToken cancellationToken = default)
    {
        EnsureLinux();
        // The serialized bytes are zeroed in the finally whether or not the store succeeds.
        byte[] clear = CredentialSerialization.Serialize(state);
        try
        {
            string encoded = Convert.ToBase64String(clear);
            // The Base64 text is written to standard input rather than placed in the argument
            // list, and a nonzero exit throws.
            EnsureSuccess(await RunSecretToolAsync(["store", "--label=DorneRa installation credential", "service", Service,
                "account", Account], encoded, cancellationToken));
        }
        finally { CryptographicOperations.ZeroMemory(clear); }
    }

    public async Task DeleteAsync(CancellationToken cancellationToken = default)
    {
        EnsureLinux();
        ProcessResult result = await RunSecretToolAsync(
            ["clear", "service", Service, "account", Account], null, cancellationToken);
        // Exit codes 0 and 1 both count as done, so clearing is treated like Load's not-found case
        // and does not throw.
        if (result.ExitCode is not 0 and not 1) EnsureSuccess(result);
    }

    private static async Task<ProcessResult> RunSecretToolAsync(IReadOnlyList<string> arguments, string? standardInput,
        CancellationToken cancellationToken)
    {
        // With UseShellExecute off, each ArgumentList entry reaches secret-tool as one argument
        // without shell quoting, and standard input is redirected only when there is text to send.
        var startInfo = new ProcessStartInfo("secret-tool")
        {
            RedirectStandardInput = standardInput is not null,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (string argument in arguments) startInfo.ArgumentList.Add(argument);
        try
        {
            using var process = Process.Start(startInfo)
                ?? throw new CredentialStoreUnavailableException("Linux Secret Service could not be started.");
            if (standardInput is not null)
            {
                await process.StandardInput.WriteAsync(standardInput.AsMemory(), cancellationToken);
                // Closing standard input gives the child end-of-file, so it stops waiting for more
                // input before the output is read.
                process.StandardInput.Close();
            }
            // Both reads start before waiting for exit, so neither pipe can fill and stall the
            // child while this method waits.
            Task<string> outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
            Task<string> errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            return new ProcessResult(process.ExitCode, await outputTask, await errorTask);
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            // A Win32Exception here comes from Process.Start, such as when the executable cannot
            // be launched, and is reported as the store being unavailable.
            throw new CredentialStoreUnavailableException("Linux Secret Service requires the secret-tool executable and an unlocked user keyring; plaintext fallback is disabled.", exception);
        }
    }

    private static void EnsureSuccess(ProcessResult result)
    {
        // Only the exit code is checked; the captured standard error is not included in the
        // message.
        if (result.ExitCode != 0) throw new CredentialStoreUnavailableException("Linux Secret Service is unavailable or refused access; plaintext fallback is disabled.");
    }

    private static void EnsureLinux()
    {
        if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException("Secret Service credential storage is available only on Linux.");
    }

    private sealed record ProcessResult(int ExitCode, string StandardOutput, string StandardError);
}

[SupportedOSPlatform("macos")]
[SuppressMessage("Style", "IDE1006:Naming Styles",
    Justification = "P/Invoke method names intentionally match the native Security framework symbols.")]
public sealed class MacOsKeychainCredentialStore : IInstallationCredentialStore
{
    /// <summary>
    /// Names are kept as UTF-8 byte arrays and passed with explicit lengths, as the native calls
    /// expect.
    /// </summary>
    private static readonly byte[] Service = Encoding.UTF8.GetBytes("com.dornera.desktop");
    private static readonly byte[] Account = Encoding.UTF8.GetBytes("installation");
    /// <summary>
    /// The status the code treats as a missing item, distinct from other nonzero failures.
    /// </summary>
    private const int ItemNotFound = -25300;

    [DllImport("/System/Library/Frameworks/Security.framework/Security",
        EntryPoint = "SecKeychainFindGenericPassword")]
    private static extern int SecKeychainFindGenericPassword(nint keychainOrArray,
        uint serviceNameLength, byte[] serviceName, uint accountNameLength, byte[] accountName,
        out uint passwordLength, out nint passwordData, out nint itemRef);

    [DllImport("/System/Library/Frameworks/Security.framework/Security",
        EntryPoint = "SecKeychainAddGenericPassword")]
    private static extern int SecKeychainAddGenericPassword(nint keychain, uint serviceNameLength,
        byte[] serviceName, uint accountNameLength, byte[] accountName, uint passwordLength,
        byte[] passwordData, out nint itemRef);

    [DllImport("/System/Library/Frameworks/Security.framework/Security",
        EntryPoint = "SecKeychainItemModifyAttributesAndData")]
    private static extern int SecKeychainItemModifyAttributesAndData(nint itemRef, nint attrList,
        uint length, byte[] data);

    [DllImport("/System/Library/Frameworks/Security.framework/Security",
        EntryPoint = "SecKeychainItemDelete")]
    private static extern int SecKeychainItemDelete(nint itemRef);

    [DllImport("/System/Library/Frameworks/Security.framework/Security",
        EntryPoint = "SecKeychainItemFreeContent")]
    private static extern int SecKeychainItemFreeContent(nint attrList, nint data);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation",
        EntryPoint = "CFRelease")]
    private static extern void CFRelease(nint cf);

    public Task<InstallationCredentialState?> LoadAsync(CancellationToken cancellationToken = default)
    {
        EnsureMacOs();
        cancellationToken.ThrowIfCancellationRequested();
        // The out data and item handles are released in the finally, each only when nonzero.
        int status = SecKeychainFindGenericPassword(0, (uint)Service.Length, Service, (uint)Account.Length, Account,
            out uint length, out nint data, out nint item);
        try
        {
            if (status == ItemNotFound) return Task.FromResult<InstallationCredentialState?>(null);
            EnsureSuccess(status, "read");
            byte[] clear = new byte[(int)length];
            try
            {
                // The native buffer is copied into a managed array that is zeroed after
                // Deserialize returns or throws.
                Marshal.Copy(data, clear, 0, checked((int)length));
                return Task.FromResult<InstallationCredentialState?>(CredentialSerialization.Deserialize(clear));
            }
            finally { CryptographicOperations.ZeroMemory(clear); }
        }
        finally
        {
            // Password data is freed with SecKeychainItemFreeContent and the item reference with
            // CFRelease.
            if (data != 0) SecKeychainItemFreeContent(0, data);
            if (item != 0) CFRelease(item);
        }
    }

    /// <summary>
    /// Updates the existing item in place when found and adds a new one only on ItemNotFound, so
    /// repeated saves do not create duplicates.
    /// </summary>
    public Task SaveAsync(InstallationCredentialState state, CancellationToken cancellationToken = default)
    {
        EnsureMacOs();
        cancellationToken.ThrowIfCancellationRequested();
        byte[] clear = CredentialSerialization.Serialize(state);
        nint item = 0, ignored = 0;
        try
        {
            // The lookup also returns password data that is not used here, but it still has to be
            // freed in the finally.
            int status = SecKeychainFindGenericPassword(0, (uint)Service.Length, Service, (uint)Account.Length, Account,
                out _, out ignored, out item);
            if (status == ItemNotFound)
            {
                status = SecKeychainAddGenericPassword(0, (uint)Service.Length, Service, (uint)Account.Length, Account,
                    (uint)clear.Length, clear, out nint created);
                // The new item's reference is not needed after adding, so it is released at once.
                if (created != 0) CFRelease(created);
            }
            else
            {
                EnsureSuccess(status, "locate");
                status = SecKeychainItemModifyAttributesAndData(item, 0, (uint)clear.Length, clear);
            }
            // One check covers whichever of add or modify ran.
            EnsureSuccess(status, "save");
            return Task.CompletedTask;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clear);
            if (ignored != 0) SecKeychainItemFreeContent(0, ignored);
            if (item != 0) CFRelease(item);
        }
    }

    public Task DeleteAsync(CancellationToken cancellationToken = default)
    {
        EnsureMacOs();
        cancellationToken.ThrowIfCancellationRequested();
        int status = SecKeychainFindGenericPassword(0, (uint)Service.Length, Service, (uint)Account.Length, Account,
            out _, out nint data, out nint item);
        try
        {
            if (status == ItemNotFound) return Task.CompletedTask;
            EnsureSuccess(status, "locate");
            // Deletion needs the item reference from the lookup, so a failed lookup throws before
            // deletion is tried.
            EnsureSuccess(SecKeychainItemDelete(item), "delete");
            return Task.CompletedTask;
        }
        finally
        {
            if (data != 0) SecKeychainItemFreeContent(0, data);
            if (item != 0) CFRelease(item);
        }
    }

    private static void EnsureSuccess(int status, string operation)
    {
        // The numeric status goes into the message so the native cause can be traced.
        if (status != 0) throw new CredentialStoreUnavailableException($"macOS Keychain could not {operation} the DorneRa credential (status {status}).");
    }

    private static void EnsureMacOs()
    {
        if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException("Keychain credential storage is available only on macOS.");
    }
}
