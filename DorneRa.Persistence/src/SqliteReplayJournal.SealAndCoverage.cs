/*
 * Closes each open capture segment by appending a Completed capture event to its recording file,
 * then hands the committed result to live subscribers; it also inspects an archive's coverage.
 * Sealing holds the writer gate for the whole pass and reopens each segment file directly. For
 * each file it checks the identity and that the file is not empty, then stages one event at the
 * next sequence number. The end time is never earlier than the file's last event and is strictly
 * after the journal's last published time.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using DorneRa.Domain;
using DorneRa.Persistence.MarketStore;
using Microsoft.Data.Sqlite;
using System.Linq;
using System.Data.Common;
using System.Text.Json;
using DorneRa.Application.Abstractions;
using DorneRa.Application.Services;

namespace DorneRa.Persistence;

public sealed partial class SqliteReplayJournal : IReplayArchive, ICommittedMarketSource, IPrimedCommittedMarketSource, IReplayRecordingAppender
{
    public async Task SealCapturesAsync(CancellationToken token)
    {
        // With lifecycle tracking off, sealing returns at once without taking the writer gate.
        if (!_trackCaptureLifecycle)
        {
            return;
        }

        await _writer.WaitAsync(token);
        try
        {
            // Set before any file is touched, and it stays set even if a later segment throws.
            _captureSealed = true;

            var capturedAt = DateTimeOffset.UtcNow;
            // A snapshot lets entries be removed from _captureSegments inside the loop.
            var segments = _captureSegments.ToArray();
            foreach (var (path, segment) in segments)
            {
                token.ThrowIfCancellationRequested();
                // With pooling off, disposing the connection closes the file rather than keeping
                // it in a pool.
                var builder = new SqliteConnectionStringBuilder
                {
                    DataSource = path,
                    Mode = SqliteOpenMode.ReadWrite,
                    Pooling = false
                };

                await using var connection = new SqliteConnection(builder.ToString());
                await connection.OpenAsync(token);
                await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(token);

                await RequireFormatAsync(connection, transaction, token);
                var identity = await ReadIdentityAsync(connection, transaction, token);
                // A mismatch aborts the whole pass, so any later segments stay unsealed.
                if (identity != segment.RecordingIdentity)
                {
                    throw new InvalidDataException("The recording file was replaced before capture closure.");
                }

                var blocks = new ReplayBlockStore(connection, transaction);
                var lastTime = await blocks.LastAvailableAsync(token);
                // An empty file has no last time to bound the end time, so it is rejected.
                if (lastTime is not { } fallbackTime)
                {
                    throw new InvalidDataException("The active recording was emptied.");
                }

                var commit = new PendingCommit(await blocks.MaxSequenceAsync(token) + 1);
                // Example: capturedAt 10:00:05 and last event 10:00:07 give 10:00:07; if
                // _lastAvailableUtc is also 10:00:07, it becomes 10:00:07 plus one tick.
                var endedAt = capturedAt > fallbackTime ? capturedAt : fallbackTime;
                if (_lastAvailableUtc >= endedAt)
                {
                    endedAt = _lastAvailableUtc.AddTicks(1);
                }

                bool hasSubscribers;
                lock (_subscriptionsGate)
                {
                    hasSubscribers = _subscriptions.Count > 0;
                }

                // Stage gets whether anyone is listening; only a non-null result is published.
                var closed = commit.Stage(new ReplayEvent
                {
                    AvailableAtUtc = endedAt,
                    Kind = ReplayEventKind.Capture,
                    Capture = new RecordingCaptureEvent(
                        segment.Id,
                        RecordingCapturePhase.Completed,
                        capturedAt)
                }, hasSubscribers);

                await blocks.AppendAsync(commit.Events, token);
                await transaction.CommitAsync(token);

                // The bookkeeping changes only after the commit succeeds, so a failed commit
                // leaves the segment tracked.
                _captureSegments.Remove(path);
                _lastAvailableUtc = endedAt;
                if (closed is not null)
                {
                    lock (_subscriptionsGate)
                    {
                        foreach (var subscription in _subscriptions.ToArray())
                        {
                            // A false from Publish drops that subscription; iterating a copy
                            // allows removal mid-loop.
                            if (!subscription.Publish(new CommittedMarketEvent(
                                    Path.GetFullPath(path),
                                    closed)))
                            {
                                _subscriptions.Remove(subscription);
                            }
                        }
                    }
                }
            }
        }
        finally
        {
            _writer.Release();
        }
    }

    public async Task<(ReplayArchiveDescriptor Archive, ReplayCoverageReport Coverage)> InspectCoverageAsync(
        string path,
        IReadOnlyList<ReplayInstrument> definitions,
        Action<IReadOnlyList<ReplayCoverageAnalyzer.InstrumentProgress>>? progress,
        CancellationToken token,
        long? lastSequence = null)
    {
        // The archive scan calls builder.Observe, and Complete builds the report only after the
        // scan returns.
        var builder = new ReplayCoverageAnalyzer.Builder(definitions, progress);
        var archive = await InspectCoreAsync(path, builder.Observe, token, lastSequence);
        return (archive, builder.Complete());
    }
}
