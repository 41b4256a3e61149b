using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using DorneRa.Application;
using DorneRa.Domain;
using Microsoft.Data.Sqlite;

namespace DorneRa.Persistence;

/// <summary>
/// Diagnostic record for the buffered market-data archive. It carries queue counts, elapsed time,
/// and type names rather than payloads.
/// </summary>
public sealed record BufferedMarketDataArchiveTrace(
    DateTimeOffset TimestampUtc,
    string EventName,
    BrokerDiagnosticSeverity Severity,
    string Message,
    long QueueDepth,
    int? BatchSize,
    long EnqueuedCount,
    long DroppedCount,
    long FlushCount,
    double? ElapsedMs,
    string? DroppedItemKind,
    string? ExceptionType);
