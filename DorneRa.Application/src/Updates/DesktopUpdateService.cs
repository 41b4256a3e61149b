/*
 * Contracts for desktop self-update, with release channels and statuses. An update service exposes
 * its current snapshot and a stream of snapshots. It checks and downloads with integer progress
 * reports, and applies an update and restarts. A startup store reads, writes and clears the record
 * of an update attempt.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using DorneRa.Application.Abstractions;

namespace DorneRa.Application.Updates;

public enum DesktopUpdateChannel
{
    Stable,
    Beta,
}

public enum DesktopUpdateStatus
{
    Disabled,
    Idle,
    NotInstalled,
    Checking,
    UpToDate,
    Available,
    Downloading,
    ReadyToApply,
    Applying,
    Failed,
}

public interface IDesktopUpdateService
{
    DesktopUpdateSnapshot Snapshot { get; }
    IAsyncEnumerable<DesktopUpdateSnapshot> ReadUpdatesAsync(CancellationToken cancellationToken = default);
    Task<DesktopUpdateSnapshot> CheckAsync(CancellationToken cancellationToken = default);
    Task<DesktopUpdateSnapshot> DownloadAsync(IProgress<int>? progress = null, CancellationToken cancellationToken = default);
    DesktopUpdateSnapshot ApplyAndRestart(DesktopUpdateApplyRequest request);
}

public interface IStartupUpdateAttemptStore
{
    StartupUpdateAttempt? Read();
    void Write(StartupUpdateAttempt attempt);
    void Clear();
}
