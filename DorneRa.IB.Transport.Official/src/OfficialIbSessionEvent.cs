/*
 * An immutable record of one session event, set through init-only properties; members left unset
 * default to null, false or an empty string.
 */
using System;
using DorneRa.Domain;

namespace DorneRa.IB.Transport.Official;

/// <summary>
/// Official session event.
/// </summary>
public sealed record OfficialIbSessionEvent
{
    public string ConnectionEpoch { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to the UTC time at which the record is built, unless the creator supplies its own
    /// value.
    /// </summary>
    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;
    public int? ServerVersion { get; init; }
    public string? ServerTime { get; init; }
    public bool IsServerTimeResponse { get; init; }
    public string? ManagedAccounts { get; init; }
    public bool? RealAccountApiWritesEnabled { get; init; }
    public int? NextValidOrderId { get; init; }
    public bool ConnectionClosed { get; init; }
    public bool IsLocalDisconnect { get; init; }
    public CapturePauseInfo? CapturePause { get; init; }
    public string StatusMessage { get; init; } = string.Empty;
}
