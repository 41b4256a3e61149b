/*
 * Holds a versioned cloud copy of settings as a raw JSON document with its revision, server time
 * and ETag. It also defines an exception that carries the current revision when an update
 * conflicts.
 */
using System;
using System.Text.Json;

namespace DorneRa.Application.Commercial;

public sealed record CloudSettingsSnapshot
{
    public const int CurrentSchemaVersion = 1;

    public required int SchemaVersion { get; init; }
    public required long Revision { get; init; }
    public required JsonElement Document { get; init; }
    public DateTimeOffset? UpdatedAtUtc { get; init; }
    public required DateTimeOffset ServerTimeUtc { get; init; }
    public required string ETag { get; init; }
}

public sealed class CloudSettingsConflictException(long currentRevision)
    : Exception("Cloud settings changed on another installation.")
{
    public long CurrentRevision { get; } = currentRevision;
}
