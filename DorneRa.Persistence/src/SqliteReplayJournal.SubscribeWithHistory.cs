using DorneRa.Application.Abstractions;
using DorneRa.Domain;
using DorneRa.Persistence.MarketStore;
using Microsoft.Data.Sqlite;

namespace DorneRa.Persistence;

public sealed partial class SqliteReplayJournal : IReplayArchive, ICommittedMarketSource, IPrimedCommittedMarketSource, IReplayRecordingAppender
{
    /// <summary>Registers a live subscription together with the committed history it continues after.</summary>
    public async Task<IPrimedCommittedMarketSubscription> SubscribeWithHistoryAsync(
        DateOnly fromUtcDate,
        int capacity = 10_000,
        CancellationToken token = default)
    {
        // Capacity must be between 1 and 100,000 inclusive.
        if (capacity < 1 || capacity > 100_000)
            throw new ArgumentOutOfRangeException(nameof(capacity));

        await _writer.WaitAsync(token);
        try
        {
            // Registering while the writer is held lets the first poll start directly after
            // this recording's complete seed instead of after a concurrent live append.
            var history = new List<CommittedMarketHistoryPart>();
            if (Directory.Exists(_directory))
            {
                foreach (var path in Directory.GetFiles(_directory, "*.sqlite").Order(StringComparer.Ordinal))
                {
                    token.ThrowIfCancellationRequested();
                    if (!DateOnly.TryParseExact(Path.GetFileNameWithoutExtension(path), "yyyy-MM-dd",
                            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var fileDate))
                        continue;
                    // Files are named by their archive-day date and read in ordinal path order. Any name that is
                    // not yyyy-MM-dd, or a date before the requested start, is ignored.
                    if (fileDate < fromUtcDate) continue;
                    var connection = await OpenReadOnlyAsync(path, token);
                    try
                    {
                        // The snapshot read and its captured history maximum stay together under this journal writer lock.
                        using var transaction = connection.BeginTransaction(deferred: true);
                        await RequireFormatAsync(connection, transaction, token);
                        // Files whose raw data was removed by retention are skipped rather than
                        // treated as gaps.
                        if (await MarketJournalRetention.IsRawRemovedAsync(connection, transaction, token))
                            continue;
                        var (rows, firstSequence, lastSequence) = await new ReplayBlockStore(connection, transaction).BoundsAsync(token);
                        // A file with no committed rows adds nothing to the history.
                        if (rows == 0) continue;
                        // The commits must form one contiguous range that starts at sequence 1, so
                        // the last sequence equals the row count: 5 rows require sequences 1..5.
                        // Anything else fails the whole subscription rather than registering a gap.
                        if (lastSequence != rows + firstSequence - 1 || firstSequence != 1)
                            throw new InvalidDataException("The selected market history has missing source sequences.");
                        history.Add(new CommittedMarketHistoryPart(Path.GetFullPath(path), rows, lastSequence));
                    }
                    finally { await connection.DisposeAsync(); }
                }
            }
            var boundary = new CommittedMarketHistoryBoundary(fromUtcDate, history.ToArray());
            var subscription = new Subscription(this, capacity);
            // The stopped check and the add share one lock, so a subscriber can never be added
            // after the streams have completed.
            lock (_subscriptionsGate)
            {
                if (_streamsCompleted) throw new InvalidOperationException("The committed market producer has stopped.");
                _subscriptions.Add(subscription);
            }
            return new PrimedSubscription(this, subscription, boundary);
        }
        finally { _writer.Release(); }
    }

    private async IAsyncEnumerable<ReplayEvent> ReadCoreAsync(
        ReplayArchiveDescriptor archive,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken,
        bool verifyPrefix = true)
    {
        await using var connection = await OpenReadOnlyAsync(archive.Path, cancellationToken);
        // A deferred transaction pins one committed snapshot across bounded block reads.
        // The trailing-boundary scan is therefore atomic with event reads and cannot see a
        // newly appended tail as the selected prefix.
        using var transaction = connection.BeginTransaction(deferred: true);
        if (verifyPrefix)
        {
            var (startUtc, endUtc, eventCount, sourceFingerprint, mergeIdentity, captureSummary, _) =
                await ScanPrefixAsync(
                    connection, transaction, archive.LastSequence, cancellationToken, null);

            // A null descriptor summary or merge identity skips that comparison. All other fields
            // must match the freshly scanned prefix exactly.
            if (archive.CaptureSummary is not null && archive.CaptureSummary != captureSummary
                || archive.MergeIdentity is not null && archive.MergeIdentity != mergeIdentity
                || sourceFingerprint != archive.SourceFingerprint
                || eventCount != archive.EventCount
                || startUtc != archive.StartUtc
                || endUtc != archive.EndUtc)
            {
                throw new InvalidDataException(
                    "The recorded market prefix changed. Reopen the file before replaying it.");
            }
        }

        var capture = new RecordingCaptureTracker();
        var sources = new Dictionary<string, long>(StringComparer.Ordinal);
        var blocks = new ReplayBlockStore(connection, transaction);
        // Reads stop at the descriptor's last sequence, so rows appended later are not replayed.
        await foreach (var replay in blocks.ReadAsync(0, archive.LastSequence, cancellationToken))
        {
            // This is checked before tracking, so unknown kinds never reach the capture tracker or
            // the ingress checks.
            if (!Enum.IsDefined(replay.Kind))
                throw new InvalidDataException("Unknown recording event type.");
            capture.Observe(replay);
            if (replay.Ingress is { } stamp)
            {
                // Only live market events may carry ingress stamps. Context events and other kinds
                // that carry one are rejected.
                if (replay.IsContext || replay.Kind
                    is not (ReplayEventKind.Quote or ReplayEventKind.RealtimeBar
                    or ReplayEventKind.TradePrint or ReplayEventKind.MarketDepth))
                {
                    throw new InvalidDataException(
                        "Ingress metadata does not belong to a live market event.");
                }
                // The expected kind is taken from the first non-null payload in the order quote,
                // bar, trade, depth. If none is set, depth is assumed.
                var expectedKind = replay.Quote is not null
                    ? ReplayEventKind.Quote
                    : replay.Bar is not null
                        ? ReplayEventKind.RealtimeBar
                        : replay.Trade is not null
                            ? ReplayEventKind.TradePrint
                            : ReplayEventKind.MarketDepth;
                if (replay.Kind != expectedKind)
                    throw new InvalidDataException("Ingress payload does not match its event kind.");
                // Validation failures are rethrown as data errors so that callers see one
                // exception type for a corrupt recording.
                try
                {
                    new BrokerMarketEvent(stamp)
                    {
                        Quote = replay.Quote,
                        Bar = replay.Bar,
                        Trade = replay.Trade,
                        Depth = replay.Depth,
                    }.Validate();
                }
                catch (ArgumentException exception)
                {
                    throw new InvalidDataException("Invalid market ingress metadata.", exception);
                }
                // Sequences are tracked per stream id, so different streams may repeat numbers.
                // Within one stream each sequence must be strictly greater than the last one seen,
                // which rejects both duplicates and reordering.
                if (sources.TryGetValue(stamp.StreamId, out var previous)
                    && stamp.Sequence <= previous)
                {
                    throw new InvalidDataException(
                        "Market ingress sequence is duplicated or out of order within its stream.");
                }
                sources[stamp.StreamId] = stamp.Sequence;
            }
            yield return replay;
        }
    }
}
