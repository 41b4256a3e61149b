/*
 * Holds plain data for intraday realtime bar backfill: a UTC window paired with a time zone id,
 * and a decision record.
 */
using DorneRa.Domain;
using System.Text.Json;

namespace DorneRa.Application.Services;

public readonly record struct IntradayRealtimeBarBackfillWindow(
    DateTimeOffset StartUtc,
    DateTimeOffset EndUtc,
    string TimeZoneId);

/// <summary>
/// Only carries values; nothing here derives or cross-checks the counts, archived bounds or
/// IsComplete.
/// </summary>
public sealed record IntradayRealtimeBarBackfillDecision(
    HistoricalRealtimeBarBackfillRequest Request,
    int ExistingCount,
    int ExpectedCount,
    int MissingCount,
    int AllowedMissingCount,
    DateTimeOffset? FirstArchivedUtc,
    DateTimeOffset? LastArchivedUtc,
    DateTimeOffset EffectiveStartUtc,
    DateTimeOffset EffectiveEndUtc,
    bool IsComplete,
    string Reason);
