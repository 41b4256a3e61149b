/*
 * Merges recovered market events for one instrument into an existing replay recording file,
 * rewriting the file's whole event store inside one transaction. Under the shared writer lock it
 * opens the file and runs RequireFormatAsync and EnsureIdentityAsync. It then reads every stored
 * event and can drop this instrument's stored data. Incoming events are filtered, ordered and
 * de-duplicated by RecoveryEventKey. The target's stored Instrument events are moved to the
 * earliest market time, and a definition is added when none remains. All events are then resorted,
 * renumbered from 1 and written back in batches before commit.
 */
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;
using Microsoft.Data.Sqlite;

namespace DorneRa.Persistence;

public sealed partial class SqliteReplayJournal : IReplayArchive, ICommittedMarketSource, IPrimedCommittedMarketSource, IReplayRecordingAppender
{
    /// <summary>
    /// The result reports how many candidates were appended or skipped as duplicates, and whether a
    /// definition event had to be created.
    /// </summary>
    public async Task<ReplayRecordingAppendResult> AppendRecoveredAsync(
        string recordingPath,
        ReplayInstrument definition,
        IReadOnlyList<ReplayEvent> events,
        bool replaceExistingInstrumentData = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recordingPath);
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(events);

        // If cancellation fires while waiting, WaitAsync throws before the try block, so Release
        // is only reached once the lock is actually held.
        await _writer.WaitAsync(cancellationToken);
        try
        {
            var fullPath = Path.GetFullPath(recordingPath);
            if (!File.Exists(fullPath))
            {
                throw new FileNotFoundException("The selected replay recording no longer exists.", fullPath);
            }

            // With pooling off, disposing the connection closes the file instead of keeping it
            // open in a pool.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = fullPath,
                Pooling = false
            };
            await using var connection = new SqliteConnection(builder.ToString());
            await connection.OpenAsync(cancellationToken);
            using (var pragma = connection.CreateCommand())
            {
                // Another connection's lock is waited on for up to 5000 ms before a busy error,
                // and the file is switched to WAL journaling.
                pragma.CommandText = "PRAGMA busy_timeout=5000; PRAGMA journal_mode=WAL;";
                await pragma.ExecuteNonQueryAsync(cancellationToken);
            }
            // The delete and the full rewrite below share this transaction, so any exception
            // before CommitAsync leaves the stored events as they were.
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
            await RequireFormatAsync(connection, transaction, cancellationToken);
            await EnsureIdentityAsync(connection, transaction, cancellationToken);
            var store = new MarketStore.ReplayBlockStore(connection, transaction);
            var targetEvents = new List<(ReplayEvent Event, DateTimeOffset Available, long OriginalSequence)>();
            // The entire stored range is read into memory, with times normalised to UTC and each
            // event's stored sequence kept as the last tie-breaker.
            await foreach (var replayEvent in store.ReadAsync(0, long.MaxValue, cancellationToken))
            {
                var available = replayEvent.AvailableAtUtc.ToUniversalTime();
                targetEvents.Add((replayEvent with { AvailableAtUtc = available }, available, replayEvent.Sequence));
            }

            var targetKey = definition.Instrument.StableKey;
            // Replacing drops every stored event for this key, including its Instrument events;
            // key comparisons here ignore case.
            var retainedTargetEvents = replaceExistingInstrumentData
                ? targetEvents.Where(entry => !string.Equals(entry.Event.InstrumentKey, targetKey, StringComparison.OrdinalIgnoreCase)).ToList()
                : targetEvents.ToList();
            // hasTargetDefinition is set only by a kept event whose Definition carries this
            // instrument's key. It controls whether a definition is added later.
            var hasTargetDefinition = retainedTargetEvents.Any(entry => string.Equals(entry.Event.Definition?.Instrument.StableKey, targetKey, StringComparison.OrdinalIgnoreCase));
            // Keys come from kept non-instrument events of all instruments, so a candidate that
            // matches any stored event is treated as a duplicate.
            var definedKeys = retainedTargetEvents
                .Where(entry => entry.Event.Kind != ReplayEventKind.Instrument)
                .Select(entry => RecoveryEventKey(entry.Event))
                .ToHashSet(StringComparer.Ordinal);
            // Only quote, depth, trade and bar events for this instrument are merged. Other
            // kinds in the input are ignored, and they count as neither appended nor skipped.
            var candidateEvents = events
                .Where(item => string.Equals(item.InstrumentKey, targetKey, StringComparison.OrdinalIgnoreCase))
                .Where(item => item.Kind is ReplayEventKind.Quote or ReplayEventKind.MarketDepth or ReplayEventKind.TradePrint or ReplayEventKind.RealtimeBar or ReplayEventKind.HistoricalBar)
                .Select(item => (Event: item, Available: RecoveryAvailability(item)))
                .OrderBy(item => item.Available)
                .ThenBy(item => item.Event.Kind)
                .ThenBy(item => MarketTimestamp(item.Event))
                .ThenBy(item => item.Event.Sequence)
                .ToArray();

            var appendedCandidateEvents = 0;
            var skippedCandidateEvents = 0;
            var targetCandidateEvents = new List<(ReplayEvent Event, DateTimeOffset Available, long ArchiveSequence)>();
            foreach (var source in candidateEvents)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // HashSet.Add returns false for a key already present, so the earliest candidate
                // in sorted order wins and later repeats, including repeats within the input
                // itself, are counted as skipped.
                if (!definedKeys.Add(RecoveryEventKey(source.Event)))
                {
                    skippedCandidateEvents++;
                    continue;
                }

                // Archive sequences count up to long.MaxValue, so on a full ordering tie an
                // appended event sorts after every stored event. Among appended events, candidate
                // order is kept.
                targetCandidateEvents.Add((source.Event with { AvailableAtUtc = source.Available.ToUniversalTime() }, source.Available.ToUniversalTime(), long.MaxValue - candidateEvents.Length + targetCandidateEvents.Count));
                appendedCandidateEvents++;
            }

            // Example: the earliest stored quote for this key is at 10:05 and the earliest
            // appended event is at 09:58, so the stored definition moves to 09:58 and stays ahead
            // of the recovered data.
            if (targetCandidateEvents.Count > 0)
            {
                var backdatedStart = targetCandidateEvents.Min(item => item.Available);
                var targetStart = retainedTargetEvents.Count == 0
                    ? backdatedStart
                    : retainedTargetEvents
                        .Where(entry => entry.Event.Kind != ReplayEventKind.Instrument && string.Equals(entry.Event.InstrumentKey, targetKey, StringComparison.OrdinalIgnoreCase))
                        .Select(entry => entry.Available)
                        .Append(backdatedStart)
                        .Min();
                retainedTargetEvents = retainedTargetEvents
                    .Select(entry => entry.Event.Kind == ReplayEventKind.Instrument && string.Equals(entry.Event.InstrumentKey, targetKey, StringComparison.OrdinalIgnoreCase)
                        ? (entry.Event with { AvailableAtUtc = targetStart }, targetStart, entry.OriginalSequence)
                        : entry)
                    .ToList();
            }

            bool synthesizedDefinition = false;
            if (!hasTargetDefinition)
            {
                // A new definition takes the earliest appended time, else the earliest kept event
                // of any instrument, else the current time.
                var firstMarket = targetCandidateEvents.Count > 0
                    ? targetCandidateEvents.Min(item => item.Available)
                    : retainedTargetEvents.Count > 0
                        ? retainedTargetEvents.Min(item => item.Available)
                        : DateTimeOffset.UtcNow;
                retainedTargetEvents.Add((new ReplayEvent
                {
                    AvailableAtUtc = firstMarket,
                    Kind = ReplayEventKind.Instrument,
                    InstrumentKey = targetKey,
                    Definition = definition
                }, firstMarket, long.MinValue));
                synthesizedDefinition = true;
            }

            // The last key is the stored sequence, long.MinValue for a created definition, or the
            // near-long.MaxValue sequence given to appended events.
            var orderedTargetEvents = retainedTargetEvents.Concat(targetCandidateEvents)
                .OrderBy(entry => ReplayOrderingTime(entry))
                .ThenBy(entry => ReplayKindRank(entry.Item1.Kind))
                .ThenBy(entry => MarketTimestamp(entry.Item1))
                .ThenBy(entry => entry.Item3)
                .ToArray();

            // Everything is deleted and rewritten rather than inserted in place, because the new
            // events can fall between stored ones.
            await store.DeleteAllAsync(cancellationToken);
            long sequence = 0;
            var batch = new List<ReplayEvent>(RecoveryCommitSize);
            foreach (var entry in orderedTargetEvents)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Sequences restart at 1 in the final order, so the rewritten store is numbered
                // without gaps.
                var replayEvent = entry.Item1 with
                {
                    Sequence = ++sequence,
                    AvailableAtUtc = entry.Item2
                };
                // Each event is serialized only to measure it; an event over 4000000 bytes aborts
                // the whole merge, and the uncommitted transaction discards the partial rewrite.
                var serializedLength = JsonSerializer.SerializeToUtf8Bytes(replayEvent).Length;
                if (serializedLength > 4000000)
                {
                    throw new InvalidDataException("Recording event exceeds the supported size.");
                }
                batch.Add(replayEvent);
                // A batch is flushed each time it reaches RecoveryCommitSize events; the call
                // after the loop writes the remainder, which may be an empty list.
                if (batch.Count == RecoveryCommitSize)
                {
                    await store.AppendAsync(batch, cancellationToken);
                    batch.Clear();
                }
            }
            await store.AppendAsync(batch, cancellationToken);

            await transaction.CommitAsync(cancellationToken);
            // Only candidates of the accepted kinds for this instrument are counted here.
            return new ReplayRecordingAppendResult(appendedCandidateEvents, skippedCandidateEvents, synthesizedDefinition);
        }
        finally
        {
            _writer.Release();
        }
    }
}
