/*
 * Cloud strategy-profile record keyed by Guid; Deleted marks removal and Profile may be null.
 */
using System;
using System.Text.Json;

namespace DorneRa.Application.Commercial;

public sealed record CloudStrategyProfileEntry(
    Guid Id,
    string Name,
    long Revision,
    DateTimeOffset UpdatedAt,
    bool Deleted,
    JsonElement? Profile);
