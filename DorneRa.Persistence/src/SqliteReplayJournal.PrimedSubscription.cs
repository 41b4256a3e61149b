/*
 * Replays a bounded set of committed history parts as one stream ordered by availability time,
 * then continues with the events of a live subscription. ReadAllAsync wraps the merge and keeps
 * the first exception that is not a requested cancellation, so Failure reports it before falling
 * back to the live subscription's own failure. The merge keeps one reader per part and disposes
 * them all before the live stream starts.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;
using Microsoft.Data.Sqlite;

namespace DorneRa.Persistence;

public sealed partial class SqliteReplayJournal :
    IReplayArchive, ICommittedMarketSource, IPrimedCommittedMarketSource, IReplayRecordingAppender
{
    private sealed record CaptureSegment(string Id, string RecordingIdentity);

    /// <summary>
    /// The committed history parts read in availability order, then the live subscription that was
    /// registered under the writer lock right after that history was bounded.
    /// </summary>
    private sealed partial class PrimedSubscription(
        SqliteReplayJournal owner, Subscription live, CommittedMarketHistoryBoundary history) : IPrimedCommittedMarketSubscription
    {
        private Exception? _failure;

        public Exception? Failure => Volatile.Read(ref _failure) ?? live.Failure;

        public CommittedMarketHistoryBoundary History => history;

        public ValueTask DisposeAsync() => live.DisposeAsync();

        public async IAsyncEnumerable<CommittedMarketEvent> ReadAllAsync([EnumeratorCancellation] CancellationToken token = default)
        {
            await using var sequence = ReadSequenceAsync(token).GetAsyncEnumerator(token);
            while (true)
            {
                bool hasSequence;
                // A cancellation the caller asked for is rethrown without being recorded as a
                // failure.
                try { hasSequence = await sequence.MoveNextAsync(); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (Exception exception)
                {
                    // Only the first exception is stored; later ones leave it unchanged.
                    Interlocked.CompareExchange(ref _failure, exception, null);
                    throw;
                }
                if (!hasSequence) break;
                yield return sequence.Current;
            }
        }

        private async IAsyncEnumerable<CommittedMarketEvent> ReadSequenceAsync([EnumeratorCancellation] CancellationToken token)
        {
            var enumerators = new List<IAsyncEnumerator<ReplayEvent>>();
            // The priority is the event time with the part index as tie-breaker, so if parts 0 and
            // 2 both hold an event at the same time, part 0's event is yielded first.
            var pending = new PriorityQueue<int, (DateTimeOffset Time, int Segment)>();
            try
            {
                for (var segment = 0; segment < history.Parts.Count; segment++)
                {
                    token.ThrowIfCancellationRequested();
                    if (Failure is { } setFailure) throw setFailure;

                    var descriptor = await owner.InspectHistoryPartAsync(history.Parts[segment], token);
                    var enumerator = owner.ReadAsync(descriptor, token).GetAsyncEnumerator(token);
                    enumerators.Add(enumerator);
                    // A part with no events is never queued, so it adds nothing to the merge.
                    if (await enumerator.MoveNextAsync()) pending.Enqueue(segment, (enumerator.Current.AvailableAtUtc, segment));
                }

                // Each pass yields one event, then advances only the reader it came from and
                // requeues that part at its next time.
                while (pending.TryDequeue(out var selected, out _))
                {
                    token.ThrowIfCancellationRequested();
                    if (Failure is { } setFailure) throw setFailure;

                    var enumerator = enumerators[selected];
                    yield return new(history.Parts[selected].RecordingPath, enumerator.Current);
                    if (await enumerator.MoveNextAsync()) pending.Enqueue(selected, (enumerator.Current.AvailableAtUtc, selected));
                }
            }
            finally
            {
                // Runs on normal end, failure, cancellation or early disposal, so no part reader
                // stays open.
                foreach (var enumerator in enumerators) await enumerator.DisposeAsync();
            }

            await foreach (var committed in live.ReadAllAsync(token))
            {
                yield return committed;
            }
            // Checked again after the live stream ends, so a failure recorded meanwhile still
            // surfaces.
            if (Failure is { } failure2) throw failure2;
        }
    }
}
