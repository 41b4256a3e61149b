/*
 * Uploads local market recordings and queued recovery bundles to a cloud backend, and answers
 * history reads from the local journal and from the cloud. StartAsync loads the durable cursor
 * state and seeds in-memory coverage from the confirmed-coverage log, the pending bundles and the
 * remembered empty windows. It then starts RunAsync, which repeatedly calls SynchronizeOnceAsync:
 * pending bundles go first, then each dated journal file page by page, and each page's cursor is
 * saved before the next page is read. _gate keeps sync passes, storage requests, the shutdown
 * upload and archive cleanup from overlapping. ReadLocalAsync and RestoreAsync push bars through
 * the restore callback and return coverage with incomplete five-second slots cut out.
 */
using System.Text.Json;
using DorneRa.Application.Abstractions;
using DorneRa.Application.MarketEvents;
using DorneRa.Application.Services;
using DorneRa.Domain;

namespace DorneRa.Commercial;

/// <summary>Uploads local recordings in order and serializes historical session reads.</summary>
public sealed class MarketCloudSync(
    MarketCloudClient client,
    IInstallationCredentialStore credentials,
    IMarketCloudJournal journal,
    string directory,
    Func<IReadOnlyList<ReplayEvent>, CancellationToken, Task> restore,
    Func<int> intervalSeconds,
    Func<bool> keepArchives,
    Func<int>? retentionDays = null) : ISessionMarketCloud, IAsyncDisposable
{
    /// <summary>
    /// Cancelled by StopForShutdownAsync or DisposeAsync to end the background loop.
    /// RequestStorageUploadAsync also checks it to refuse requests once shutdown has begun.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// _gate admits one holder at a time. _wake starts at zero with a maximum of one, so several
    /// wake requests before the loop waits collapse into a single early wake-up.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1), _wake = new(0, 1);
    private readonly object _coverageGate = new();
    /// <summary>
    /// Coverage for every instrument, mixing cloud-confirmed, pending, remembered-empty and
    /// bar-derived intervals. It is read and written only under _coverageGate.
    /// </summary>
    private readonly List<MarketCoverage> _localCoverage = [];
    private readonly SemaphoreSlim _localGate = new(1, 1);
    /// <summary>
    /// Persisted to market-restored-empty.json and changed only under _localGate, so the list and
    /// its file stay in step.
    /// </summary>
    private readonly List<MarketCoverage> _rememberedEmpty = [];
    /// <summary>
    /// Deduplicates entries in the confirmed-coverage log by value, so a coverage interval is
    /// appended at most once per run.
    /// </summary>
    private readonly HashSet<MarketCoverage> _confirmedCoverage = [];
    /// <summary>
    /// For each conId, the bar last sent to the UI for each timestamp. ReadLocalAsync uses it to
    /// send only deltas, and RestoreAsync reads it as local evidence; both access it under
    /// _localGate.
    /// </summary>
    private readonly Dictionary<int, Dictionary<DateTimeOffset, RealtimeBarSnapshot>> _restoredLocal = [];
    /// <summary>
    /// Null until StartAsync finishes, and every upload path returns early or throws while it is
    /// null. Copies made with "with" share the same Cursors dictionary, so cursors written by
    /// ConfirmPageAsync reach the state that SaveState writes.
    /// </summary>
    private State? _state;
    private Task? _pump;
    /// <summary>
    /// Set once a journal page is confirmed. RunAsync combines it with _confirmedPages to choose
    /// the short two-second wait.
    /// </summary>
    private bool _backlog;
    private int _confirmedPages;
    /// <summary>
    /// File name of the latest storage request. It is carried in every activity snapshot.
    /// </summary>
    private string? _priorityFile;
    /// <summary>
    /// Replaced as a whole and accessed with Volatile, so a reader on another thread always sees
    /// one complete snapshot.
    /// </summary>
    private MarketSyncActivity _activity = new(MarketSyncPhase.Waiting, null, null, null);
    /// <summary>
    /// When the saved state carries a different format, StartAsync drops all stream cursors and
    /// closing batches and resets pending bundles.
    /// </summary>
    private const int CurrentJournalFormat = 7;
    /// <summary>
    /// Rows per recovery upload request. For example, 4500 rows become three requests of 2000, 2000
    /// and 500 rows.
    /// </summary>
    private const int RecoveryChunk = 2000;

    /// <summary>Maximum time allowed for shutdown capture, upload and confirmation.</summary>
    public TimeSpan ShutdownBudget { get; init; } = TimeSpan.FromMilliseconds(1500);

    /// <summary>Reuse bars already loaded in the shared UI session before cloud or IB recovery.</summary>
    public Func<ResolvedInstrument, DateTimeOffset, DateTimeOffset, IReadOnlyList<RealtimeBarSnapshot>>? ReadLoadedSessionBars { get; init; }

    /// <summary>
    /// Raised through Publish with readable status text. An exception thrown by a handler is
    /// swallowed and does not stop the other handlers.
    /// </summary>
    public event Action<string>? StatusChanged;
    public MarketSyncActivity Activity => Volatile.Read(ref _activity);
    public event Action<MarketSyncActivity>? ActivityChanged;

    /// <summary>
    /// Builds a snapshot that includes the current priority file, publishes it, then calls each
    /// handler separately so that one failing handler cannot block the rest.
    /// </summary>
    private void ReportActivity(MarketSyncPhase phase, string? file = null, long? sequence = null)
    {
        var next = new MarketSyncActivity(phase, file, sequence, _priorityFile);
        Volatile.Write(ref _activity, next);
        if (ActivityChanged is { } changed)
            foreach (Action<MarketSyncActivity> handler in changed.GetInvocationList())
                try { handler(next); } catch { }
    }
    /// <summary>
    /// Holds the installation id, the per-journal cursors, the first upload date, the requested
    /// files and the journal format.
    /// </summary>
    private string StatePath => Path.Combine(directory, "market-sync.json");
    /// <summary>
    /// Holds a page prepared at shutdown, keyed by journal file name, until its cursor is
    /// confirmed.
    /// </summary>
    private string ClosingBatchPath(string name) => Path.Combine(directory, $"closing-{name}.json");
    /// <summary>
    /// Directory of queued recovery bundles. Their names start with zero-padded UTC ticks, so an
    /// ordinal sort gives queue order.
    /// </summary>
    private string Pending => Path.Combine(directory, "market-pending");
    private string RememberedEmptyPath => Path.Combine(directory, "market-restored-empty.json");
    /// <summary>
    /// Append-only log with one JSON coverage entry per line.
    /// </summary>
    private string CoverageLogPath => Path.Combine(directory, "market-coverage.jsonl");

    /// <summary>Coverage known to be observed locally, including empty weekends/holidays.</summary>
    public IReadOnlyList<MarketCoverage> LocalCoverage(int conId)
    {
        lock (_coverageGate)
        {
            var result = new List<MarketCoverage>();
            foreach (var item in _localCoverage.Where(c => c.ConId == conId).OrderBy(c => c.From))
            {
                // The test uses >=, so touching intervals merge as well as overlapping ones.
                if (result.Count > 0 && result[^1].To >= item.From && result[^1].Stream == item.Stream
                    && result[^1].Empty == item.Empty && result[^1].Evidence == item.Evidence)
                    result[^1] = result[^1] with { To = result[^1].To > item.To
                        ? result[^1].To : item.To, Empty = result[^1].Empty && item.Empty };
                else result.Add(item);
            }
            _localCoverage.RemoveAll(c => c.ConId == conId);
            _localCoverage.AddRange(result);
            return result;
        }
    }

    /// <summary>Queue a recovery bundle and remember its empty coverage immediately for local use.</summary>
    public async Task QueueRecoveryAsync(ResolvedInstrument instrument, IReadOnlyList<ReplayEvent> events,
        MarketCoverage coverage, CancellationToken token)
    {
        // StartAsync must already have run, because it creates the Pending directory and the
        // cursor state.
        if (_state is null) throw new InvalidOperationException("Market cloud was not initialized.");
        // The cloud rows are encoded now and stored in the bundle, so later upload passes send
        // exactly the same rows. A new SourceId per call lets retries of one bundle reuse that id.
        var uploadEvents = UploadRows(instrument, events);
        var bundle = new RecoveryBundle(Guid.NewGuid(), instrument, [.. events], coverage);
        // The file is written atomically before the coverage is added in memory, so a crash never
        // leaves in-memory coverage without its bundle file.
        await AtomicWrite(Path.Combine(Pending, $"{DateTime.UtcNow.Ticks:D19}-{bundle.SourceId:N}.json"), bundle with { UploadEvents = uploadEvents }, token);
        // The coverage is visible to local reads at once, before the background upload has sent
        // it.
        lock (_coverageGate) _localCoverage.Add(coverage);
    }

    /// <summary>Remember complete empty windows so they survive a restart.</summary>
    public async Task RememberEmptyAsync(IReadOnlyList<MarketCoverage> coverage, CancellationToken token)
    {
        // Empty input returns without touching the remembered list or its file.
        if (coverage.Count == 0) return;
        await _localGate.WaitAsync(token);
        try
        {
            lock (_coverageGate) _localCoverage.AddRange(coverage);
            // Keep remembered empty windows for three days.
            var oldest = DateTimeOffset.UtcNow.AddDays(-3);
            // Entries are pruned by their end time relative to now, before the new windows are
            // appended.
            _rememberedEmpty.RemoveAll(c => c.To < oldest);
            _rememberedEmpty.AddRange(coverage);
            // The whole list is rewritten on each call, and the atomic write keeps the last good
            // file if a write fails.
            await AtomicWrite(RememberedEmptyPath, _rememberedEmpty, token);
        }
        finally { _localGate.Release(); }
    }
    /// <summary>Read one instrument's local IB market-status halts from the shared journal.</summary>
    public Task<IReadOnlyList<TradingHaltInterval>> ReadHaltsAsync(ResolvedInstrument instrument,
        DateTimeOffset from, DateTimeOffset to, CancellationToken token)
        => journal.ReadSessionHaltsAsync(instrument.ConId, from, to, token, instrument.StableKey);

    /// <summary>Read the shared local history and delta-send only changed recovery rows to the loaded UI first.</summary>
    public async Task<IReadOnlyList<MarketCoverage>> ReadLocalAsync(ResolvedInstrument instrument,
        DateTimeOffset from, DateTimeOffset to, CancellationToken token, IProgress<SessionMarketProgress>? progress = null)
    {
        // Shares _localGate with RememberEmptyAsync and with RestoreAsync's read of
        // _restoredLocal.
        await _localGate.WaitAsync(token);
        try
        {
            // A loaded UI window already contains the local bars; do not reread SQLite for it.
            var shared = ReadLoadedSessionBars?.Invoke(instrument, from, to);
            // Keeps only eligible bars and keys them by timestamp, so each five-second slot has
            // one entry.
            var localMap = shared is null
                ? (await journal.ReadSessionBarsAsync(instrument.ConId, from, to, token, instrument.StableKey))
                    .Where(e => e.Bar is not null && TradePricePolicy.IsEligible(e.Bar))
                    .ToDictionary(e => e.Bar!.TimestampUtc)
                : null;
            var pendingCoverage = new List<MarketCoverage>();
            // Pending bundles that overlap [from,to) add their coverage even when shared UI bars
            // are used. Their bars are merged only when the journal was read.
            if (Directory.Exists(Pending))
                foreach (var file in Directory.GetFiles(Pending, "*.json"))
                {
                    RecoveryBundle bundle;
                    // A bundle deleted by a concurrent upload after the directory listing is
                    // skipped rather than failing the read.
                    try { bundle = await ReadBundle(file, token); }
                    catch (FileNotFoundException) { continue; } // another thread finished upload and confirmed it first
                    // The overlap test is half-open, so a bundle ending exactly at from, or
                    // starting exactly at to, is ignored.
                    if (bundle.Instrument.ConId != instrument.ConId || bundle.Coverage.To <= from || bundle.Coverage.From >= to) continue;
                    // Keep queued windows visible before the background upload drains them to the server.
                    pendingCoverage.Add(bundle.Coverage);
                    if (localMap is null) continue;
                    foreach (var e in bundle.Events.Where(e => e.Bar is not null && TradePricePolicy.IsEligible(e.Bar)
                        && e.Bar.TimestampUtc >= from && e.Bar.TimestampUtc < to))
                        if (!localMap.TryGetValue(e.Bar!.TimestampUtc, out var existing) || MarketBarQuality.ShouldReplace(existing.Bar!, e.Bar!))
                            localMap[e.Bar!.TimestampUtc] = e;
                }
            if (localMap is not null)
            {
                // Keep a bounded record of what this UI session restored. Only changed, missing
                // or better rows are sent again.
                if (!_restoredLocal.TryGetValue(instrument.ConId, out var seen))
                    _restoredLocal[instrument.ConId] = seen = [];
                // Entries older than two days before to are dropped to bound memory. For example,
                // with to at Friday 16:00, keys before Wednesday 16:00 are removed.
                var retentionStart = to.AddDays(-2);
                foreach (var stale in seen.Keys.Where(t => t < retentionStart).ToArray()) seen.Remove(stale);
                // Only bars that are new or differ from the bar last sent are kept, compared by
                // value, then ordered by time.
                var ordered = localMap.Values.Where(e => !seen.TryGetValue(e.Bar!.TimestampUtc, out var prior)
                    || prior != e.Bar).OrderBy(e => e.Bar!.TimestampUtc).ToArray();
                // Sends up to 500 rows per restore call. seen is updated only after a chunk is
                // delivered, so after a cancellation or failure a later read resends only the
                // undelivered chunks.
                foreach (var chunk in ordered.Chunk(500))
                {
                    token.ThrowIfCancellationRequested();
                    // SQLite journals are shared by every instrument; bind each row to the selected
                    // chart stream before sending the delta to the UI.
                    await restore([.. chunk.Select(e => Rebind(e, instrument.StableKey) with
                    {
                        SourceRecordingId = "LOCAL_CACHE"
                    })], token);
                    foreach (var item in chunk) seen[item.Bar!.TimestampUtc] = item.Bar!;
                }
            }
            // The bars returned for coverage are the UI's bars when available, otherwise the
            // merged journal and bundle bars.
            var bars = shared ?? localMap!.Values.Select(e => e.Bar!).ToArray();
            var coverage = SessionRecoveryPlanner.CoverageFromBars(instrument.ConId, to, bars);
            lock (_coverageGate)
            {
                // Empty stored windows that overlap the request are added, because bars alone
                // cannot show a window was covered but held nothing.
                coverage.AddRange(_localCoverage.Where(c => c.ConId == instrument.ConId && c.Empty
                    && c.From < to && c.To > from));
                // Non-empty coverage is replaced by what the bars show now; empty coverage is retained.
                _localCoverage.RemoveAll(c => c.ConId == instrument.ConId && !c.Empty);
                _localCoverage.AddRange(coverage.Where(c => !c.Empty));
            }
            // Pending empty windows enter only the returned list; QueueRecoveryAsync or StartAsync
            // already stored them.
            coverage.AddRange(pendingCoverage.Where(c => c.Empty));
            progress?.Report(new SessionMarketProgress("Local", bars.Count,
                $"Local cache · {bars.Count:N0} bars available.", null));
            // Timestamps of incomplete bars are sorted, because UncoverPartialSlots
            // binary-searches them.
            var partial = bars.Where(b => !MarketBarQuality.IsComplete(b))
                .Select(b => b.TimestampUtc).Order().ToArray();
            // Incomplete bars are not counted as covered.
            return [.. UncoverPartialSlots(coverage.Distinct(), partial)];
        }
        finally { _localGate.Release(); }
    }

    /// <summary>Historical replay also consumes the cloud coverage embedded in the cached journals.</summary>
    public Task<IReadOnlyList<MarketCoverage>> RestoreAsync(ResolvedInstrument instrument,
        DateTimeOffset from, DateTimeOffset to, CancellationToken token) =>
        RestoreAsync(instrument, from, to, token, null);

    /// <summary>
    /// Pages through the cloud history using the backend cursor. Bars reach restore page by page,
    /// and coverage is built once every page has arrived.
    /// </summary>
    public async Task<IReadOnlyList<MarketCoverage>> RestoreAsync(ResolvedInstrument instrument,
        DateTimeOffset from, DateTimeOffset to, CancellationToken token,
        IProgress<SessionMarketProgress>? progress)
    {
        // Reads the complete historical window page by page.
        var query = $"/api/v2/market-events/session-bars?conId={instrument.ConId}" +
            $"&from={Uri.EscapeDataString(from.ToUniversalTime().ToString("O"))}" +
            $"&to={Uri.EscapeDataString(to.ToUniversalTime().ToString("O"))}";
        MarketCoverage[] coverage = [];
        var received = new Dictionary<DateTimeOffset, RealtimeBarSnapshot>();
        DateTimeOffset? reached = null;
        string? cursor = null;
        do
        {
            token.ThrowIfCancellationRequested();
            var response = await client.SendAsync(cursor is null ? query
                : $"{query}&cursor={Uri.EscapeDataString(cursor)}", null, token);
            // Coverage is read only from the first page; later pages only add events.
            if (cursor is null)
                coverage = response.GetProperty("coverage").Deserialize<MarketCoverage[]>(MarketCloudClient.Json) ?? [];
            // Rows with a "row" property are decoded through the event codec and rebound to this
            // instrument. Other rows are parsed as collector bars.
            var events = response.GetProperty("events").EnumerateArray()
                .Select(row => row.TryGetProperty("row", out _) ? Rebind(StreamEvent(row), instrument.StableKey)
                    : CollectorBar(row, instrument))
                .Where(e => e.Bar is not null && TradePricePolicy.IsEligible(e.Bar) && e.Bar.TimestampUtc >= from && e.Bar.TimestampUtc < to)
                .GroupBy(e => e.Bar!.TimestampUtc).Select(group => group.Aggregate((best, next) =>
                    MarketBarQuality.ShouldReplace(best.Bar!, next.Bar!) ? next : best))
                .Where(e => !received.TryGetValue(e.Bar!.TimestampUtc, out var previous) || (previous != e.Bar! &&
                    MarketBarQuality.ShouldReplace(previous, e.Bar!))).ToArray();
            await restore(events, token);
            foreach (var item in events)
            {
                received[item.Bar!.TimestampUtc] = item.Bar!;
                // reached tracks the latest bar timestamp so that progress can show how far the
                // stream has reached.
                if (reached is null || item.Bar.TimestampUtc > reached.Value) reached = item.Bar.TimestampUtc;
            }
            progress?.Report(new SessionMarketProgress("Cloud", received.Count,
                $"Cloud · {from:HH:mm:ss}–{to:HH:mm:ss} UTC · {received.Count:N0} bars received.",
                reached));
            var next = response.GetProperty("nextCursor");
            var nextValue = next.ValueKind == JsonValueKind.Null ? null : next.GetString();
            // An empty cursor, a cursor over 4096 characters or a repeated cursor throws, so a
            // backend that never advances cannot keep this loop running forever.
            if (nextValue is not null && (nextValue.Length == 0 || nextValue.Length > 4096 || nextValue == cursor))
                throw new InvalidDataException("The backend returned a non-advancing history cursor.");
            cursor = nextValue;
        }
        while (cursor is not null);
        // Keeps this instrument's BARS coverage that overlaps the window and is either empty or of
        // COLLECTOR origin, then clips it to the window. For example, [09:00,12:00) with window
        // [10:00,11:00) becomes [10:00,11:00).
        var restoredCoverage = coverage.Where(c => c.ConId == instrument.ConId && c.Stream == "BARS"
            && c.From < to && c.To > from && (c.Empty || c.Origin == "COLLECTOR"))
            .Select(c => c with { From = c.From < from ? from : c.From, To = c.To > to ? to : c.To })
            // Each complete bar received covers its own five-second slot.
            .Concat(received.Values.Where(MarketBarQuality.IsComplete).Select(b => b.TimestampUtc)
                .Select(t => new MarketCoverage(instrument.ConId, "BARS", t,
                    t.AddSeconds(5) < to ? t.AddSeconds(5) : to, false))).ToArray();
        // Combine bars restored locally with cloud bars, keeping the better bar for each second.
        var evidence = new Dictionary<DateTimeOffset, RealtimeBarSnapshot>();
        // The gate is held only while copying this instrument's locally sent bars into evidence.
        await _localGate.WaitAsync(token);
        try
        {
            if (_restoredLocal.TryGetValue(instrument.ConId, out var local))
                foreach (var item in local.Where(p => p.Key >= from && p.Key < to)) evidence[item.Key] = item.Value;
        }
        finally { _localGate.Release(); }
        // A cloud bar replaces the local bar only when MarketBarQuality judges it better.
        foreach (var item in received)
            if (!evidence.TryGetValue(item.Key, out var previous) || MarketBarQuality.ShouldReplace(previous, item.Value))
                evidence[item.Key] = item.Value;
        // A slot counts as partial only when the best known bar, local or cloud, is incomplete.
        var partial = evidence.Where(p => !MarketBarQuality.IsComplete(p.Value))
            .Select(p => p.Key).Order().ToArray();
        return [.. UncoverPartialSlots(restoredCoverage, partial)];
    }

    /// <summary>
    /// Yields each interval with the five-second slot of every partial timestamp cut out. partial
    /// must be sorted ascending. For example, [10:00:00,10:01:00) with a partial bar at 10:00:20
    /// yields [10:00:00,10:00:20) and [10:00:25,10:01:00). The method is lazy, so callers must
    /// enumerate it before the inputs change.
    /// </summary>
    private static IEnumerable<MarketCoverage> UncoverPartialSlots(
        IEnumerable<MarketCoverage> coverage, DateTimeOffset[] partial)
    {
        foreach (var interval in coverage)
        {
            var cursor = interval.From;
            // The search starts five seconds before From, so a slot that begins before the
            // interval but overlaps its start is still found. For example, with From at 10:00:02
            // and a partial bar at 10:00:00, the cursor moves to 10:00:05.
            var index = Array.BinarySearch(partial, interval.From.AddSeconds(-5));
            if (index < 0) index = ~index;
            for (; index < partial.Length && partial[index] < interval.To; index++)
            {
                var item = partial[index];
                // A slot that ends at or before the cursor lies wholly before the uncovered
                // remainder and is skipped.
                if (item.AddSeconds(5) <= cursor) continue;
                // The gap between the cursor and this slot's start is still covered and is
                // yielded.
                if (item > cursor) yield return interval with { From = cursor, To = item };
                if (item.AddSeconds(5) > cursor) cursor = item.AddSeconds(5);
            }
            // The remainder after the last slot is yielded. An interval that lies entirely inside
            // partial slots yields nothing.
            if (cursor < interval.To) yield return interval with { From = cursor };
        }
    }

    /// <summary>
    /// Parses a collector row whose timestamp is a string of Unix seconds and whose prices are
    /// decimal strings. Volume passes through decimal.ToInt64, which truncates fractions and throws
    /// on overflow. The bar is marked as context and available now.
    /// </summary>
    internal static ReplayEvent CollectorBar(JsonElement row, ResolvedInstrument instrument) => new()
    {
        Kind = ReplayEventKind.RealtimeBar, InstrumentKey = instrument.StableKey, IsContext = true,
        AvailableAtUtc = DateTimeOffset.UtcNow,
        Bar = new()
        {
            InstrumentKey = instrument.StableKey,
            TimestampUtc = DateTimeOffset.FromUnixTimeSeconds(long.Parse(row.GetProperty("timestamp").GetString()!,
                System.Globalization.CultureInfo.InvariantCulture)),
            Open = Decimal(row, "open"), High = Decimal(row, "high"), Low = Decimal(row, "low"), Close = Decimal(row, "close"),
            Wap = Decimal(row, "wap"), Volume = decimal.ToInt64(Decimal(row, "volume")),
            TradeCount = row.GetProperty("tradeCount").GetInt32()
        }
    };

    /// <summary>
    /// The "row" property is reparsed as a JsonObject for the codec. Any other JSON kind throws
    /// InvalidDataException.
    /// </summary>
    internal static ReplayEvent StreamEvent(JsonElement item) =>
        MarketEventRowCodec.FromRow(System.Text.Json.Nodes.JsonNode.Parse(item.GetProperty("row").GetRawText())
            as System.Text.Json.Nodes.JsonObject ?? throw new InvalidDataException("Invalid cloud market row."));
    /// <summary>
    /// The property must be a JSON string, and it is parsed with the invariant culture whatever the
    /// machine's locale.
    /// </summary>
    private static decimal Decimal(JsonElement row, string name) =>
        decimal.Parse(row.GetProperty(name).GetString()!, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Keeps only market-family events and numbers them from 1 in order. For example, a quote, a
    /// non-market event and a bar become sequences 1 and 2.
    /// </summary>
    private static MarketCloudEvent[] UploadRows(ResolvedInstrument instrument, IReadOnlyList<ReplayEvent> events) =>
        [.. events.Where(e => MarketEventRowCodec.IsMarketFamily(e.Kind)).Select((e, i) => ToCloud(instrument, e, i + 1))];

    /// <summary>
    /// Encodes the event with origin IB_HISTORICAL, reads the family back from the encoded row, and
    /// sends the row JSON with the codec's wire options.
    /// </summary>
    public static MarketCloudEvent ToCloud(ResolvedInstrument instrument, ReplayEvent item, long sequence)
    {
        var row = MarketEventRowCodec.ToRow(item, sequence, instrument.ConId, "IB_HISTORICAL");
        return new(sequence, instrument.ConId, row["family"]!.GetValue<string>(),
            MarketEventRowCodec.MarketTime(item), row.ToJsonString(MarketEventRowCodec.WireOptions));
    }

    /// <summary>
    /// The instrument key is set on the event and on its quote, bar and trade. The event is marked
    /// as context and its Ingress is cleared.
    /// </summary>
    private static ReplayEvent Rebind(ReplayEvent item, string key) => item with
    {
        InstrumentKey = key, IsContext = true, Ingress = null,
        Quote = item.Quote is null ? null : item.Quote with { InstrumentKey = key },
        Bar = item.Bar is null ? null : item.Bar with { InstrumentKey = key },
        Trade = item.Trade is null ? null : item.Trade with { InstrumentKey = key }
    };

    /// <summary>
    /// After is the confirmed cursor sequence that the saved page follows.
    /// </summary>
    private sealed record ClosingBatch(long After, MarketCloudPage Page);

    /// <summary>Upload one journal page, halving it while the backend reports it as too large.</summary>
    private async Task<MarketCloudPage> UploadJournalPageAsync(string file, Cursor? cursor, MarketCloudPage page, CancellationToken token)
    {
        // A page with no market rows (an empty day file, or only skipped rows) has nothing to send;
        // it is confirmed as read.
        if (page.Events.Count == 0) return page;
        // On each too-large response the page keeps its first half, and LastSequence moves to the
        // last row kept, so the cursor never passes unsent rows. For example, rows 101 to 2100
        // become 101 to 1100 with key journal:101:1100. A single-row page that is too large is
        // rethrown by the filter. Rows cut off are read again on the next pass.
        while (true)
        {
            try
            {
                // The key is built from the first and last sequences, so a resent page carries the
                // same key.
                await client.UploadAsync(page.SourceId, $"journal:{page.Events[0].Sequence}:{page.LastSequence}",
                    page.Events, [], token, verifyConflict: true);
                return page;
            }
            catch (MarketBatchTooLargeException) when (page.Events.Count > 1)
            {
                var events = page.Events.Take(page.Events.Count / 2).ToArray();
                page = page with { LastSequence = events[^1].Sequence, Events = events };
            }
        }
    }

    /// <summary>
    /// Returns the next journal page after the cursor. When a closing batch exists, it returns that
    /// batch unchanged instead, so the upload repeats the key the shutdown upload used.
    /// </summary>
    private async Task<MarketCloudPage> ReadJournalPageAsync(string file, Cursor? cursor, CancellationToken token)
    {
        // A pending closing batch is resent unchanged, provided the journal still holds the same rows
        // after the same cursor.
        var batchPath = ClosingBatchPath(Path.GetFileName(file));
        if (!File.Exists(batchPath))
            return await journal.ReadUploadPageAsync(file, cursor?.Sequence ?? 0, token);
        var pending = JsonSerializer.Deserialize<ClosingBatch>(await File.ReadAllTextAsync(batchPath, token), MarketCloudClient.Json)
            ?? throw new InvalidDataException("Invalid closing market batch.");
        // A batch behind the cursor was already confirmed, so the file is removed and reading
        // continues from the journal.
        if (pending.After < (cursor?.Sequence ?? 0))
        {
            File.Delete(batchPath);
            return await journal.ReadUploadPageAsync(file, cursor?.Sequence ?? 0, token);
        }
        var journalPage = await journal.ReadUploadPageAsync(file, pending.After, token);
        // The batch is reused only if it follows exactly the current cursor, the source id
        // matches, and the journal still holds the batch's rows as its leading rows. Otherwise
        // this throws and leaves the file in place.
        if (pending.After != (cursor?.Sequence ?? 0) || journalPage.SourceId != pending.Page.SourceId
            || journalPage.LastSequence < pending.Page.LastSequence || !pending.Page.Events.SequenceEqual(journalPage.Events.Take(pending.Page.Events.Count)))
            throw new InvalidDataException("The market recording changed; the closing batch was retained.");
        return pending.Page;
    }

    /// <summary>Atomically record and deliver one already-sent confirmation barrier.</summary>
    private async Task ConfirmPageAsync(State state, string name, Cursor? previous, MarketCloudPage page, CancellationToken token)
    {
        // This writes into the dictionary that _state shares, so SaveState persists the new
        // cursor.
        state.Cursors[name] = new(page.SourceId, page.LastSequence);
        try { await SaveState(token); }
        catch
        {
            // If the cursor could not be saved, restore the previous one so the page is resent.
            if (previous is null) state.Cursors.Remove(name);
            else state.Cursors[name] = previous;
            throw;
        }
        // The closing batch is removed only after the cursor is saved. Until then, a restart
        // resends the batch rather than losing the page.
        File.Delete(ClosingBatchPath(name));
    }

    /// <summary>
    /// Stops the loop and waits for it, then uploads at most one page of today's journal within
    /// ShutdownBudget. It returns Deferred when local capture was not saved or on any failure, and
    /// NoBatch when there is nothing to send. _stop is disposed on every path.
    /// </summary>
    public async Task<MarketClosingUpload> StopForShutdownAsync(bool localCaptureSaved)
    {
        await _stop.CancelAsync();
        if (_pump is not null) await _pump;
        try
        {
            if (_state is not { } state) return MarketClosingUpload.NoBatch;
            if (!localCaptureSaved) return MarketClosingUpload.Deferred;
            // A single deadline covers the gate wait, the credential check, the page read, the
            // batch write, the upload and the confirmation.
            using var deadline = new CancellationTokenSource(ShutdownBudget);
            var token = deadline.Token;
            await _gate.WaitAsync(token);
            try
            {
                // Only today's journal is uploaded at shutdown; older data stays with the ordinary loop.
                var todayName = DateTime.UtcNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + ".sqlite";
                var file = journal.Files().FirstOrDefault(path => Path.GetFileName(path) == todayName);
                if (file is null) return MarketClosingUpload.NoBatch;
                var installation = await credentials.LoadAsync(token);
                // If the stored installation no longer matches the state, the upload is refused,
                // so cursors never advance for a different installation.
                if (installation?.InstallationId != state.InstallationId)
                    throw new InvalidOperationException("The market installation changed; upload stopped.");
                var cursor = state.Cursors.GetValueOrDefault(todayName);
                var page = await ReadJournalPageAsync(file, cursor, token);
                if (cursor is not null && cursor.SourceId != page.SourceId)
                    throw new InvalidDataException("The market recording changed identity; upload stopped to preserve its cursor.");
                if (page.Events.Count == 0)
                    return MarketClosingUpload.NoBatch;
                var confirmedSequence = cursor?.Sequence ?? 0;
                // The batch is persisted before the upload, so a timeout leaves a page that
                // ReadJournalPageAsync resends unchanged on the next run.
                await AtomicWrite(ClosingBatchPath(todayName), new ClosingBatch(confirmedSequence, page), token);
                // verifyConflict is false here, unlike the loop, because the shutdown budget bounds
                // the call.
                await client.UploadAsync(page.SourceId, $"journal:{page.Events[0].Sequence}:{page.LastSequence}",
                    page.Events, [], token, verifyConflict: false);
                await ConfirmPageAsync(state, todayName, cursor, page, token);
                return MarketClosingUpload.Confirmed;
            }
            finally { _gate.Release(); }
        }
        catch (Exception ex)
        {
            Publish($"Market sync pending: {ex.Message} Unconfirmed local data is retained.");
            return MarketClosingUpload.Deferred;
        }
        finally { _stop.Dispose(); }
    }

    /// <summary>
    /// Marks one daily journal for upload even if it is older than FirstDate, makes it the priority
    /// file, and wakes the loop.
    /// </summary>
    public async Task RequestStorageUploadAsync(string name, CancellationToken token = default)
    {
        if (_stop.IsCancellationRequested)
            throw new InvalidOperationException("La synchronisation s’arrête ; l’envoi pourra être demandé après redémarrage.");
        // A bare filename is required; path separators must never describe storage input.
        if (Path.GetFileName(name) != name || !DateOnly.TryParseExact(Path.GetFileNameWithoutExtension(name),
            "yyyy-MM-dd", out _) || !name.EndsWith(".sqlite", StringComparison.Ordinal))
            throw new InvalidDataException("Choisir un journal quotidien existant.");
        await _gate.WaitAsync(token);
        try
        {
            // Stop is checked again after the gate, because shutdown may begin while this call is
            // waiting.
            if (_stop.IsCancellationRequested)
                throw new InvalidOperationException("La synchronisation s’arrête.");
            var state = _state ?? throw new InvalidOperationException("La synchronisation cloud n’est pas initialisée.");
            if (!journal.Files().Any(file => Path.GetFileName(file) == name)) throw new FileNotFoundException("Journal absent.");
            // Any earlier entry for the name is removed and the name appended, so the list has no
            // duplicates and its last item is the newest request, which StartAsync restores as the
            // priority.
            var requests = (state.RequestedFiles ?? [])
                .Where(file => file != name).Append(name).ToList();
            _state = state with { RequestedFiles = requests };
            _priorityFile = name;
            await SaveState(token);
            // Re-reports the current phase so listeners see the new priority file.
            ReportActivity(Activity.Phase, Activity.File, Activity.ConfirmedSequence);
            Publish($"Market sync: requested {name}. The live session retains priority.");
        }
        finally { _gate.Release(); }
        // Wake the loop so the requested file is picked up without waiting for the next poll.
        try { _wake.Release(); } catch (SemaphoreFullException) { }
    }

    /// <summary>Load or create the durable cursor state, seed local coverage and start the upload loop.</summary>
    public async Task StartAsync(CancellationToken token = default, bool background = true)
    {
        // A second call after a successful start does nothing.
        if (_state is not null) return;
        Directory.CreateDirectory(directory);
        Directory.CreateDirectory(Pending);
        // Missing credentials stop startup, because the state is bound to an installation id.
        var installation = await credentials.LoadAsync(token)
            ?? throw new InvalidOperationException("Market sync requires activation.");
        // A new state starts uploads at yesterday's UTC date, so older journals are sent only when
        // requested.
        var state = File.Exists(StatePath)
            ? JsonSerializer.Deserialize<State>(await File.ReadAllTextAsync(StatePath, token), MarketCloudClient.Json)
            : new State(installation.InstallationId, [], DateOnly.FromDateTime(DateTime.UtcNow).AddDays(-1), [],
                null, CurrentJournalFormat);
        // A state file from another installation stops startup rather than uploading its data
        // under this installation.
        if (state is null || state.InstallationId != installation.InstallationId)
            throw new InvalidDataException("The market cache belongs to a different installation; its data will not be uploaded.");
        // On a format change, closing batches are deleted, and pending bundles keep their events
        // but lose their encoded rows and progress. Cursors and requests are cleared, so journals
        // from FirstDate onward are sent again.
        if (state.JournalFormat != CurrentJournalFormat)
        {
            // A new journal format never continues old stream cursors or closing batches.
            foreach (var marker in Directory.GetFiles(directory, "closing-*.json"))
                File.Delete(marker);
            foreach (var staleFile in Directory.GetFiles(Pending, "*.json"))
            {
                var item = await ReadBundle(staleFile, token);
                // Pending bundles are re-encoded from their events on the next upload.
                item = item with { UploadEvents = null, NextChunk = 0 };
                await AtomicWrite(staleFile, item, token);
            }
            state = state with { Cursors = [], RequestedFiles = null, JournalFormat = CurrentJournalFormat };
        }
        // Coverage kept in older state files is moved into the log, then emptied from the state so
        // it is not saved twice.
        var cloudCoverage = await LoadConfirmedCoverageAsync(state.Coverage, token);
        _state = state with { Coverage = [] };
        _priorityFile = state.RequestedFiles?.LastOrDefault();
        // Confirmed coverage, pending bundle coverage and remembered empty windows are all seeded
        // before any read can ask for coverage.
        lock (_coverageGate) _localCoverage.AddRange(cloudCoverage);
        // Recover undelivered bundles left by an interrupted client or failed cloud upload.
        foreach (var file in Directory.GetFiles(Pending, "*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            var bundle = await ReadBundle(file, token);
            lock (_coverageGate) _localCoverage.Add(bundle.Coverage);
        }
        if (File.Exists(RememberedEmptyPath))
        {
            _rememberedEmpty.AddRange(JsonSerializer.Deserialize<MarketCoverage[]>(
                await File.ReadAllTextAsync(RememberedEmptyPath, token), MarketCloudClient.Json) ?? []);
            lock (_coverageGate) _localCoverage.AddRange(_rememberedEmpty);
        }
        // The state is saved before the loop starts, so a new or migrated state is on disk first.
        await SaveState(token);
        // With background false, no loop runs and the caller drives SynchronizeOnceAsync.
        if (background) _pump = Task.Run(RunAsync);
    }

    /// <summary>
    /// One pass under _gate. It checks the installation, sends pending recovery bundles, then
    /// visits dated journals from FirstDate onward plus requested ones, in ordinal and therefore
    /// chronological order.
    /// </summary>
    public async Task SynchronizeOnceAsync(CancellationToken token = default)
    {
        await _gate.WaitAsync(token);
        try
        {
            if (_state is not { } state) return;
            // Checked on every pass, so a credential change stops uploads before any cursor moves.
            var current = await credentials.LoadAsync(token);
            if (current?.InstallationId != state.InstallationId)
                throw new InvalidOperationException("The market installation changed; upload stopped.");
            await UploadRecoveriesAsync(token);
            foreach (var file in journal.Files().Where(file =>
                DateOnly.TryParseExact(Path.GetFileNameWithoutExtension(file), "yyyy-MM-dd", out var date) &&
                (date >= state.FirstDate || (state.RequestedFiles is not null && state.RequestedFiles!.Contains(Path.GetFileName(file), StringComparer.Ordinal)))).OrderBy(f => f, StringComparer.Ordinal))
            {
                var name = Path.GetFileName(file);
                var previous = state.Cursors.GetValueOrDefault(name);
                MarketCloudPage page;
                ReportActivity(MarketSyncPhase.Preparing, name, previous?.Sequence ?? 0);
                // Read errors are rethrown with the file name and the next row number (at least
                // 1). RunAsync shows that location in its status.
                try { page = await ReadJournalPageAsync(file, previous, token); }
                catch (Exception ex)
                {
                    var row = Math.Max(1, (previous?.Sequence ?? 0) + 1);
                    ex.Data["MarketRecording"] = $"{name}, row {row}";
                    throw new InvalidDataException($"Market recording {name}, row {row}: {ex.Message}", ex);
                }
                // A different source id behind an existing cursor throws, keeping the cursor
                // rather than applying it to another recording.
                if (previous is not null && previous.SourceId != page.SourceId)
                    throw new InvalidDataException("The market recording changed identity; upload stopped to preserve its cursor.");
                // Upload at most three pages per file in one pass; the next pass resumes.
                var pages = 0;
                var firstSequence = previous?.Sequence ?? 0;
                // The loop runs while the cursor is behind the page's last sequence, or while no
                // cursor exists yet. The postfix pages++ allows three uploads per file in a pass.
                // An empty page whose LastSequence is ahead is still confirmed, advancing the
                // cursor over skipped rows.
                while ((previous?.SourceId != page.SourceId || (previous?.Sequence ?? 0) < page.LastSequence) && pages++ < 3)
                {
                    ReportActivity(MarketSyncPhase.Sending, name, page.LastSequence);
                    page = await UploadJournalPageAsync(file, previous, page, token);
                    await ConfirmPageAsync(state, name, previous, page, token);
                    previous = state.Cursors[name];
                    _confirmedPages++; _backlog = true;
                    var totalRows = page.LastSequence - firstSequence;
                    var sentRows = page.LastSequence - firstSequence;
                    // The continuing note is shown when the confirmed page held at least 2000
                    // rows.
                    Publish($"Market sync: {name} · {sentRows:N0}/{totalRows:N0} rows confirmed{(page.Events.Count >= 2000 ? ", continuing…" : ".")}");
                    try { page = await ReadJournalPageAsync(file, previous, token); }
                    catch (Exception ex)
                    {
                        var row = page.LastSequence + 1;
                        ex.Data["MarketRecording"] = $"{name}, row {row}";
                        throw new InvalidDataException($"Market recording {name}, row {row}: {ex.Message}", ex);
                    }
                }
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Send the queued recovery bundles in order, RecoveryChunk rows a request, the coverage with
    /// the last one. The bundle records each confirmed chunk, and is deleted once its coverage is
    /// in the confirmed log.
    /// </summary>
    private async Task UploadRecoveriesAsync(CancellationToken token)
    {
        // Bundles are sent in ordinal name order, which is queue order because of the tick prefix.
        foreach (var file in Directory.GetFiles(Pending, "*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            var bundle = await ReadBundle(file, token);
            // A bundle reset by a journal format change is re-encoded from its events.
            var rows = bundle.UploadEvents ?? UploadRows(bundle.Instrument, bundle.Events);
            // This is a ceiling division with a minimum of one, so a bundle with no rows still
            // sends one request carrying its coverage. For example, with NextChunk 1 and 4500
            // rows, sending resumes with rows 2000 to 3999.
            var chunks = Math.Max(1, (rows.Length + RecoveryChunk - 1) / RecoveryChunk);
            for (var chunk = bundle.NextChunk; chunk < chunks; chunk++)
            {
                var events = rows.Skip(chunk * RecoveryChunk).Take(RecoveryChunk).ToArray();
                ReportActivity(MarketSyncPhase.Sending, Path.GetFileName(file), events.LastOrDefault()?.Sequence);
                // The key recovery:{chunk} under the bundle's SourceId stays the same on retries.
                // Coverage travels only with the last chunk.
                await client.UploadAsync(bundle.SourceId, $"recovery:{chunk}", events,
                    chunk == chunks - 1 ? [bundle.Coverage] : [], token);
                bundle = bundle with { NextChunk = chunk + 1, UploadEvents = rows };
                // Progress is saved after each chunk except the last, so a restart resumes at the
                // next unsent chunk. The last chunk is resent with the same key if a crash comes
                // before the delete.
                if (chunk < chunks - 1) await AtomicWrite(file, bundle, token);
            }
            // The coverage is logged before the bundle is deleted, so after a crash in between the
            // coverage survives in the log.
            if (_confirmedCoverage.Add(bundle.Coverage)) await AppendConfirmedCoverageAsync(bundle.Coverage, token);
            File.Delete(file);
        }
    }

    /// <summary>
    /// Repeats sync passes until stop is requested. Errors are published and the loop retries.
    /// After a successful pass, cleanup runs at most once an hour with the longer budget.
    /// </summary>
    private async Task RunAsync()
    {
        var nextCleanup = DateTimeOffset.MinValue;
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                bool success = false;
                try { await SynchronizeOnceAsync(_stop.Token); success = true; }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested) { return; }
                catch (Exception ex) { Publish($"Market sync pending: {(ex.Data["MarketRecording"] is string where ? where + " · " : "")}{ex.Message}"); }
                if (success && DateTimeOffset.UtcNow >= nextCleanup)
                {
                    nextCleanup = DateTimeOffset.UtcNow.AddHours(1);
                    await CleanupConfirmedArchivesAsync(requireSealedCapture: true, _stop.Token);
                }
                // Use a short cadence while a backlog exists, otherwise the configured interval.
                await _wake.WaitAsync(TimeSpan.FromSeconds((success || _confirmedPages > 0) && _backlog
                    ? 2 : Math.Clamp(intervalSeconds(), 10, 300)), _stop.Token);
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
    }

    private void Publish(string value)
    {
        if (StatusChanged is { } changed)
            foreach (Action<string> handler in changed.GetInvocationList())
                try { handler(value); } catch { }
    }

    /// <summary>
    /// Writes the whole current state atomically.
    /// </summary>
    private Task SaveState(CancellationToken token) => AtomicWrite(StatePath, _state, token);
    /// <summary>Load the local acknowledgement journal, and migrate state-blob coverage once.</summary>
    private async Task<IReadOnlyList<MarketCoverage>> LoadConfirmedCoverageAsync(
        IReadOnlyList<MarketCoverage> legacy, CancellationToken token)
    {
        var confirmed = new List<MarketCoverage>();
        // Rewrite the log when legacy coverage is migrated or the log holds a damaged or unterminated line.
        var rewrite = legacy is { Count: > 0 };
        if (File.Exists(CoverageLogPath))
        {
            var text = await File.ReadAllTextAsync(CoverageLogPath, token);
            // A file that does not end in a newline is rewritten. A trailing fragment that fails
            // to parse is dropped, and the rewrite ends every line with a newline so later appends
            // start on a fresh line.
            rewrite |= text.Length > 0 && text[^1] != '\n';
            foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                MarketCoverage? item = null;
                try { item = JsonSerializer.Deserialize<MarketCoverage>(line, MarketCloudClient.Json); }
                catch (JsonException) { /* skip part-written bytes */ }
                // An unparsable or null line is skipped and forces a rewrite of the log with only
                // the good entries.
                if (item is null) rewrite = true;
                else if (_confirmedCoverage.Add(item)) confirmed.Add(item);
            }
        }
        foreach (var item in legacy ?? [])
        {
            if (_confirmedCoverage.Add(item)) confirmed.Add(item);
        }
        if (rewrite)
        {
            // A unique temporary name keeps concurrent writers from replacing each other's file.
            var temporary = CoverageLogPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await File.WriteAllLinesAsync(temporary, confirmed.Select(item =>
                    JsonSerializer.Serialize(item, MarketCloudClient.Json)), token);
                // The log is replaced with a single move, so readers never see a half-written
                // file.
                File.Move(temporary, CoverageLogPath, overwrite: true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        return confirmed;
    }
    /// <summary>
    /// Appends one entry and its newline in a single write and flushes it, while allowing
    /// concurrent readers.
    /// </summary>
    private async Task AppendConfirmedCoverageAsync(MarketCoverage coverage, CancellationToken token)
    {
        var line = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(coverage, MarketCloudClient.Json) + "\n");
        await using var stream = new FileStream(CoverageLogPath, FileMode.Append, FileAccess.Write, FileShare.Read);
        await stream.WriteAsync(line, token);
        await stream.FlushAsync(token);
    }

    /// <summary>
    /// A file holding JSON null throws InvalidDataException. A missing file throws
    /// FileNotFoundException, which ReadLocalAsync skips.
    /// </summary>
    private static async Task<RecoveryBundle> ReadBundle(string file, CancellationToken token) =>
        JsonSerializer.Deserialize<RecoveryBundle>(await File.ReadAllTextAsync(file, token), MarketCloudClient.Json)
        ?? throw new InvalidDataException("Invalid pending recovery.");

    /// <summary>
    /// Writes to a uniquely named temporary file beside the target and then moves it over the
    /// target, so readers see the old or the new content and never a partial file. The temporary
    /// file is removed on failure.
    /// </summary>
    private static async Task AtomicWrite<T>(string file, T data, CancellationToken token)
    {
        var temporary = $"{file}.{Guid.NewGuid():N}.tmp";
        try
        {
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(data, MarketCloudClient.Json), token);
            File.Move(temporary, file, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Stops the loop, then runs a final pass limited to eight seconds and a short close-path
    /// cleanup. Failures are published, not thrown.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (!_stop.IsCancellationRequested) await _stop.CancelAsync();
        if (_pump is not null) await _pump;
        if (_state is not null)
        {
            // Final bounded synchronization pass before normal close.
            using var final = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            try { await SynchronizeOnceAsync(final.Token); }
            catch (Exception ex) { Publish($"Market sync pending: {ex.Message} Unconfirmed local data is retained."); }
            // Reclaim local retention only through already-confirmed cursors.
            await CleanupConfirmedArchivesAsync(false, CancellationToken.None);
        }
        _stop.Dispose();
    }

    /// <summary>
    /// Purges confirmed rows from old journals. It skips the whole run if sync never started,
    /// archives must be kept, or bundles are still pending.
    /// </summary>
    private async Task CleanupConfirmedArchivesAsync(bool requireSealedCapture, CancellationToken token)
    {
        if (_state is not { } state || keepArchives()) return;
        using var cleanup = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            // The close path allows only a short cleanup; the background loop allows longer.
            cleanup.CancelAfter(TimeSpan.FromSeconds(requireSealedCapture ? 60 : 3));
            await _gate.WaitAsync(cleanup.Token);
            try
            {
                // Nothing is purged while recovery bundles are still pending.
                if (Directory.EnumerateFiles(Pending, "*.json").Any()) return;
                var today = DateOnly.FromDateTime(DateTime.UtcNow);
                // The default retention is 7 days, so only files dated before today minus 7 days
                // are candidates.
                var cutoff = today.AddDays(-LocalRetentionDays());
                var candidates = new List<string>();
                foreach (var file in journal.Files())
                {
                    // A file also needs a confirmed cursor, and its raw data must not already be
                    // removed.
                    if (!DateOnly.TryParseExact(Path.GetFileNameWithoutExtension(file), "yyyy-MM-dd", out var date)
                        || date >= cutoff || !state.Cursors.ContainsKey(Path.GetFileName(file)))
                        continue;
                    if (!await journal.IsRawRemovedAsync(file, cleanup.Token)) candidates.Add(file);
                }
                if (candidates.Count == 0) return;
                // Files whose source the storage service reports as removed are skipped.
                var removed = await new CloudStorageClient(client).RemovedSourcesAsync(cleanup.Token);
                foreach (var file in candidates)
                {
                    var name = Path.GetFileName(file);
                    var cursor = state.Cursors[name];
                    if (removed.Contains(cursor.SourceId)) continue;
                    // The loop path uses the sealed variant, and the close path uses the plain
                    // one. Both purge only up to the confirmed cursor sequence.
                    var purged = requireSealedCapture
                        ? await journal.PurgeSealedConfirmedAsync(file, cursor.SourceId, cursor.Sequence, cleanup.Token)
                        : await journal.PurgeConfirmedAsync(file, cursor.SourceId, cursor.Sequence, cleanup.Token);
                    if (purged)
                    {
                        // A purged file no longer needs its closing batch.
                        File.Delete(ClosingBatchPath(name));
                        // On the close path purge at most one day per round.
                        if (!requireSealedCapture) break;
                    }
                }
            }
            finally { _gate.Release(); }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex) { Publish($"Market cleanup deferred: {ex.Message}"); }
    }

    /// <summary>
    /// The callback may return any value; it is clamped to 1–365 days, and 7 is used when no
    /// callback is given.
    /// </summary>
    private int LocalRetentionDays() => Math.Clamp(retentionDays?.Invoke() ?? 7, 1, 365);

    /// <summary>
    /// Returns 0 for the file named by the latest storage request and 1 for any other file.
    /// </summary>
    private int Priority(string file) => Path.GetFileName(file) == _priorityFile ? 0 : 1;

    /// <summary>One pending recovery carried by an offline-safe bundle.</summary>
    private sealed record RecoveryBundle(Guid SourceId, ResolvedInstrument Instrument, ReplayEvent[] Events,
        MarketCoverage Coverage, int NextChunk = 0, MarketCloudEvent[]? UploadEvents = null);

    /// <summary>Source identity plus a monotonic sequence cursor.</summary>
    private sealed record Cursor(Guid SourceId, long Sequence);

    /// <summary>Client-owned cursor state; an absent day is not a completed empty window.</summary>
    private sealed record State(Guid InstallationId, Dictionary<string, Cursor> Cursors,
        DateOnly FirstDate, List<MarketCoverage> Coverage, List<string>? RequestedFiles = null,
        int? JournalFormat = null);
}
