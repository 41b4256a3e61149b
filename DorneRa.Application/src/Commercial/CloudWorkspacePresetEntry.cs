/*
 * Cloud workspace-preset record keyed by a string id, with a deletion flag and an optional Preset
 * JSON.
 */
using System;
using System.Text.Json;

namespace DorneRa.Application.Commercial;

public sealed record CloudWorkspacePresetEntry(
    string Id,
    string Name,
    long Revision,
    DateTimeOffset UpdatedAt,
    bool Deleted,
    JsonElement? Preset);
