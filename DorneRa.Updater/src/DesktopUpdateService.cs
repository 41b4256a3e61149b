/*
 * Runs the desktop update workflow of check, download and apply around Velopack, one step at a
 * time. CheckCoreAsync verifies the signed manifest, compares versions, builds an UpdateManager
 * over AuthenticatedUpdateSource, and keeps the manager and pending update in fields.
 * DownloadCoreAsync and ApplyCore depend on those fields and on the status in Snapshot. Each
 * public operation holds the _operation semaphore, so steps never overlap. Snapshot is the one
 * published state, and each step replaces it with a new record.
 */
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using DorneRa.Application.Updates;
using Velopack;
using Velopack.Locators;

namespace DorneRa.Updater;

/// <summary>
/// Owns the authenticate-before-feed-use Velopack flow. The signed product manifest is verified
/// first, and only the exact release and package it names are accepted from the feed.
/// </summary>
public sealed class DesktopUpdateService : IDesktopUpdateService
{
    private readonly DesktopUpdateConfiguration _configuration;
    private readonly HttpClient _httpClient;
    private readonly IVelopackLocator _locator;
    /// <summary>
    /// CheckAsync and DownloadAsync wait for this gate; ApplyAndRestart refuses when it is taken.
    /// </summary>
    private readonly SemaphoreSlim _operation = new(1, 1);
    /// <summary>
    /// These two fields are set only during a check and are cleared at the start of every check.
    /// </summary>
    private UpdateManager? _manager;
    private UpdateInfo? _pendingUpdate;

    public DesktopUpdateService(
        DesktopUpdateConfiguration configuration,
        HttpClient httpClient,
        IVelopackLocator? locator = null)
    {
        _configuration = configuration;
        _httpClient = httpClient;
        // Without an explicit locator, the current process's Velopack locator is used.
        _locator = locator ?? VelopackLocator.Current;
        Snapshot = NewSnapshot(
            DesktopUpdateStatus.Idle,
            "Updates are ready to check.");
    }

    /// <inheritdoc />
    public DesktopUpdateSnapshot Snapshot { get; private set; }

    /// <inheritdoc />
    public async IAsyncEnumerable<DesktopUpdateSnapshot> ReadUpdatesAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Yields the current snapshot once and then ends; later changes are not streamed.
        yield return Snapshot;
        await Task.CompletedTask;
    }

    public async Task<DesktopUpdateSnapshot> CheckAsync(CancellationToken cancellationToken = default)
    {
        await _operation.WaitAsync(cancellationToken);
        try
        {
            return await CheckCoreAsync(cancellationToken);
        }
        finally
        {
            _operation.Release();
        }
    }

    private async Task<DesktopUpdateSnapshot> CheckCoreAsync(CancellationToken cancellationToken)
    {
        // A ReadyToApply candidate is saved before the reset below, so a repeated check can
        // recognise a package that was already downloaded.
        var downloaded = Snapshot.Status == DesktopUpdateStatus.ReadyToApply ? Snapshot.Candidate : null;
        _manager = null;
        _pendingUpdate = null;
        Snapshot = NewSnapshot(DesktopUpdateStatus.Checking, "Checking the signed release channel…");

        try
        {
            var verified = await new SignedReleaseManifestClient(_httpClient).GetVerifiedAsync(
                _configuration, cancellationToken);
            var currentVersion = _locator.CurrentlyInstalledVersion?.ToFullString();

            // && binds tighter than ||, so this reads as (portable Windows copy) or (no installed
            // version).
            if (_configuration.RuntimeIdentifier.StartsWith("win-", StringComparison.Ordinal)
                && _locator.IsPortable
                || currentVersion is null)
            {
                // Portable Windows copies and non-installed builds are not updated automatically.
                return Snapshot = NewSnapshot(
                    DesktopUpdateStatus.NotInstalled,
                    "Automatic updates are available only for an installed " + _configuration.ProductName + " package.",
                    currentVersion);
            }

            // A signed version older than the installed one counts as a rollback and is refused;
            // an equal version means the build is up to date.
            var comparison = ReleaseVersion.Parse(verified.Version).CompareTo(ReleaseVersion.Parse(currentVersion));
            if (comparison < 0)
            {
                throw new UpdateSecurityException(
                    "The signed release is older than the installed version; rollback was refused.");
            }
            if (comparison == 0)
            {
                return Snapshot = NewSnapshot(
                    DesktopUpdateStatus.UpToDate,
                    _configuration.ProductName + " is up to date.",
                    currentVersion);
            }

            // The source keeps this call's token, so the feed and package requests it makes later
            // can be cancelled with it.
            var source = new AuthenticatedUpdateSource(_httpClient, verified, cancellationToken);
            _manager = new UpdateManager(
                source,
                new UpdateOptions
                {
                    AllowVersionDowngrade = false,
                    ExplicitChannel = verified.UpdateChannel,
                    MaximumDeltasBeforeFallback = -1,
                },
                _locator);

            // The installation must be managed by Velopack and sit on the same channel the
            // manifest names.
            if (!_manager.IsInstalled || _locator.Channel != verified.UpdateChannel)
            {
                throw new UpdateSecurityException(
                    "The installed update channel does not match the authenticated platform feed.");
            }

            // Null means Velopack found nothing newer in the filtered feed, even though the
            // manifest announced a newer version.
            _pendingUpdate = await _manager.CheckForUpdatesAsync();
            if (_pendingUpdate is null)
            {
                throw new UpdateSecurityException(
                    "The signed product manifest announces a release absent from its Velopack feed.");
            }

            var target = _pendingUpdate.TargetFullRelease;
            // Require the exact target full-release asset and immutable bytes announced by the
            // signed product manifest.
            if (_pendingUpdate.IsDowngrade
                || target.Version.ToFullString() != verified.Version
                || !verified.Packages.TryGetValue(target.FileName, out var expectedPackage)
                || !string.Equals(target.SHA256, expectedPackage.Sha256, StringComparison.OrdinalIgnoreCase)
                || target.Size != expectedPackage.Size)
            {
                throw new UpdateSecurityException(
                    "Velopack selected a release that is not authorized by the signed manifest.");
            }

            var candidate = new DesktopUpdateCandidate
            {
                Version = verified.Version,
                RuntimeIdentifier = verified.RuntimeIdentifier,
                Channel = verified.Channel,
                FeedBaseUri = new Uri(verified.Feed.Url, "."),
                UpdateChannel = verified.UpdateChannel,
                PackageFileName = target.FileName,
                PackageSha256 = expectedPackage.Sha256,
                PackageSize = expectedPackage.Size,
                ReleaseNotesMarkdown = target.NotesMarkdown,
            };
            // If the same candidate was already downloaded and its file still exists, the file is
            // hashed again and ReadyToApply is restored without downloading; otherwise the result
            // is Available.
            if (candidate == downloaded
                && File.Exists(PackagePath(candidate)))
            {
                await VerifyPackageAsync(candidate, cancellationToken);
                return Snapshot = NewSnapshot(
                    DesktopUpdateStatus.ReadyToApply,
                    "The verified update is ready. Use Apply now to install it and restart " +
                        _configuration.ProductName + ".",
                    currentVersion,
                    candidate) with { ProgressPercent = 100 };
            }

            return Snapshot = NewSnapshot(
                DesktopUpdateStatus.Available,
                _configuration.ProductName + " " + verified.Version + " is ready to download.",
                currentVersion,
                candidate);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation that the caller did not request, such as an HTTP client timeout, is
            // reported as Failed and not rethrown.
            return Snapshot = NewSnapshot(
                DesktopUpdateStatus.Failed,
                "The update server timed out. Try checking again.");
        }
        catch (OperationCanceledException)
        {
            // When the caller cancels, the Failed state is recorded and the exception is rethrown.
            Snapshot = NewSnapshot(DesktopUpdateStatus.Failed, "The update check was cancelled.");
            throw;
        }
        catch (Exception exception)
        {
            // Any other error becomes Failed with a generic message. A manager created before the
            // error may remain, but ApplyCore also requires ReadyToApply.
            return Snapshot = NewSnapshot(
                DesktopUpdateStatus.Failed,
                ToUserMessage(exception));
        }
    }

    public async Task<DesktopUpdateSnapshot> DownloadAsync(
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        await _operation.WaitAsync(cancellationToken);
        try
        {
            // Each download re-runs the check, so the package is authorised against a freshly
            // verified manifest. Any status other than Available, including ReadyToApply, is
            // returned without downloading.
            var checked_ = await CheckCoreAsync(cancellationToken);
            if (checked_.Status != DesktopUpdateStatus.Available)
            {
                return checked_;
            }

            return await DownloadCoreAsync(progress, cancellationToken);
        }
        finally
        {
            _operation.Release();
        }
    }

    private async Task<DesktopUpdateSnapshot> DownloadCoreAsync(
        IProgress<int>? progress,
        CancellationToken cancellationToken)
    {
        if (_manager is null || _pendingUpdate is null || Snapshot.Candidate is null)
        {
            throw new InvalidOperationException(
                "A verified update must be checked before it can be downloaded.");
        }

        // The candidate carries over from the check's snapshot; only the status, progress and
        // message change.
        Snapshot = Snapshot with
        {
            Status = DesktopUpdateStatus.Downloading,
            ProgressPercent = 0,
            UserMessage = "Downloading the verified update…",
        };

        try
        {
            await _manager.DownloadUpdatesAsync(
                _pendingUpdate,
                reportedValue =>
                {
                    // Each value Velopack reports replaces the snapshot's progress and is
                    // forwarded to the caller.
                    Snapshot = Snapshot with { ProgressPercent = reportedValue };
                    progress?.Report(reportedValue);
                },
                cancellationToken);

            // The file Velopack wrote is hashed again from disk, apart from the check done while
            // streaming.
            await VerifyPackageAsync(Snapshot.Candidate, cancellationToken);
            return Snapshot = Snapshot with
            {
                Status = DesktopUpdateStatus.ReadyToApply,
                ProgressPercent = 100,
                UserMessage = "The verified update is ready. Use Apply now to install it and restart " +
                    _configuration.ProductName + ".",
            };
        }
        catch (OperationCanceledException)
        {
            // A cancelled download goes back to Available so it can be retried, and the exception
            // is rethrown.
            Snapshot = Snapshot with
            {
                Status = DesktopUpdateStatus.Available,
                UserMessage = "The update download was cancelled.",
            };
            throw;
        }
        catch (Exception exception)
        {
            return Snapshot = Snapshot with
            {
                Status = DesktopUpdateStatus.Failed,
                UserMessage = ToUserMessage(exception),
            };
        }
    }

    public DesktopUpdateSnapshot ApplyAndRestart(DesktopUpdateApplyRequest request)
    {
        // Wait(0) tries the gate without blocking, so a running check or download makes apply
        // throw.
        if (!_operation.Wait(0))
        {
            throw new InvalidOperationException("An update operation is already in progress.");
        }

        try
        {
            return ApplyCore(request);
        }
        finally
        {
            _operation.Release();
        }
    }

    private DesktopUpdateSnapshot ApplyCore(DesktopUpdateApplyRequest request)
    {
        // Restarting needs user confirmation or a required startup update, and a broker-safe state
        // in both cases; RequiredAtStartup alone with IsBrokerSafeToRestart false still throws.
        if (!request.UserConfirmedRestart && !request.RequiredAtStartup
            || !request.IsBrokerSafeToRestart)
        {
            throw new InvalidOperationException(
                "Update restart requires a mandatory startup decision or explicit confirmation, "
                    + "and a broker-safe state.");
        }

        // Only a package that this instance downloaded and verified, leaving Snapshot at
        // ReadyToApply, can be applied.
        if (_manager is null
            || _pendingUpdate is null
            || Snapshot.Status != DesktopUpdateStatus.ReadyToApply)
        {
            throw new InvalidOperationException("No verified downloaded update is ready to apply.");
        }

        _manager.WaitExitThenApplyUpdates(
            _pendingUpdate.TargetFullRelease,
            silent: false,
            restart: true,
            restartArgs: request.RestartArguments.ToArray());

        // Applying is set only after the call returns; if the call throws, the snapshot stays
        // ReadyToApply.
        Snapshot = Snapshot with
        {
            Status = DesktopUpdateStatus.Applying,
            UserMessage = _configuration.ProductName + " will restart to apply the update.",
        };
        return Snapshot;
    }

    /// <summary>
    /// A missing package directory throws; during a check, this becomes a Failed snapshot through
    /// the general catch.
    /// </summary>
    private string PackagePath(DesktopUpdateCandidate candidate) =>
        Path.Combine(
            _locator.PackagesDir ?? throw new InvalidOperationException(
                "The installed update package directory is unavailable."),
            candidate.PackageFileName);

    /// <summary>
    /// The whole file is hashed, and both its length and its lowercase-hex SHA-256 must match the
    /// candidate.
    /// </summary>
    private async Task VerifyPackageAsync(DesktopUpdateCandidate candidate, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(PackagePath(candidate));
        var hash = Convert.ToHexStringLower(
            await SHA256.HashDataAsync(stream, cancellationToken));
        if (stream.Length != candidate.PackageSize
            || !string.Equals(hash, candidate.PackageSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new UpdateSecurityException(
                "The downloaded update package failed final verification.");
        }
    }

    /// <summary>
    /// Progress always starts at 0; ReadyToApply callers raise it to 100 with a with expression.
    /// </summary>
    private static DesktopUpdateSnapshot NewSnapshot(
        DesktopUpdateStatus status,
        string message,
        string? currentVersion = null,
        DesktopUpdateCandidate? candidate = null) =>
        new()
        {
            Status = status,
            CurrentVersion = currentVersion,
            Candidate = candidate,
            ProgressPercent = 0,
            UserMessage = message,
        };

    /// <summary>
    /// UpdateSecurityException maps to a refusal message, HttpRequestException to an
    /// unreachable-server message, and every other exception to a generic message.
    /// </summary>
    private static string ToUserMessage(Exception exception) => exception switch
    {
        // Never show internal exception details to the user.
        UpdateSecurityException =>
            "The update was refused because its authenticity or target could not be verified.",
        HttpRequestException =>
            "The update server could not be reached. Your installed version was left unchanged.",
        _ => "The update could not be completed. Your installed version was left unchanged.",
    };
}
