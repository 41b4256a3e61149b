using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DorneRa.Application.Abstractions;

/// <summary>One contiguous ascending raw-journal batch.</summary>
public sealed record MarketCloudPage(
    Guid SourceId,
    long LastSequence,
    IReadOnlyList<MarketCloudEvent> Events);

/// <summary>
/// Cursor is optional and stays null when a stage has no position to report.
/// </summary>
public sealed record SessionMarketProgress(
    string Stage,
    long Bars,
    string Message,
    DateTimeOffset? Cursor = null);

/// <summary>Journal of the processed envelope, without outbox/state ownership.</summary>
public interface IMarketCloudJournal
{
    /// <summary>
    /// Upload pages are capped at this many events.
    /// </summary>
    public const int UploadPageSize = 5000;
    /// <summary>
    /// A second page cap in bytes: 4 * 1024 * 1024 = 4,194,304, i.e. 4 MiB.
    /// </summary>
    public const int UploadPageBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Default number of days journal data is kept locally.
    /// </summary>
    public const int LocalRetentionDays = 7;
    /// <summary>
    /// Upper bound for the local retention setting, one year of days.
    /// </summary>
    public const int MaxLocalRetentionDays = 365;
    string[] Files();
    /// <summary>
    /// Reads the next batch of the journal at path with sequences after the given one;
    /// MarketCloudPage.LastSequence is the value to pass on the following call.
    /// </summary>
    Task<MarketCloudPage> ReadUploadPageAsync(string path, long after, CancellationToken token);

    /// <summary>
    /// Every committed IB bar in the immutable local Market Cloud, across raw and
    /// sealed segments. Unlike upload pages this scan does not depend on a cursor that
    /// may already have purged its beginning: durable session replay uses the actual
    /// committed bars, then downloads only the date gap still absent. Implementations
    /// without the physical archive return nothing and the exact IB download path
    /// supplies the data.
    /// </summary>
    Task<IReadOnlyList<DorneRa.Domain.ReplayEvent>> ReadBarsAsync(
        int conId, DateTimeOffset from, DateTimeOffset to, CancellationToken token) =>
        Task.FromResult<IReadOnlyList<DorneRa.Domain.ReplayEvent>>([]);

    /// <summary>
    /// The default ignores instrumentKey and returns whatever ReadBarsAsync gives, which is empty
    /// unless an implementation overrides it.
    /// </summary>
    public Task<IReadOnlyList<DorneRa.Domain.ReplayEvent>> ReadSessionBarsAsync(
        int conId,
        DateTimeOffset from,
        DateTimeOffset to,
        CancellationToken token,
        string? instrumentKey = null) =>
        ReadBarsAsync(conId, from, to, token);

    /// <summary>
    /// Complete IB trading-halt/resume intervals committed to the same local Market
    /// Cloud as session history. The cloud is the only reconnect/replay writer for
    /// this domain: UI restore may read it, but never writes a second local store.
    /// </summary>
    public Task<IReadOnlyList<DorneRa.Domain.TradingHaltInterval>> ReadSessionHaltsAsync(
        int conId,
        DateTimeOffset from,
        DateTimeOffset to,
        CancellationToken token,
        string? instrumentKey = null) =>
        Task.FromResult<IReadOnlyList<DorneRa.Domain.TradingHaltInterval>>([]);
    /// <summary>
    /// The default reports false and removes nothing, so an implementation without a physical
    /// archive never loses journal data through a purge call.
    /// </summary>
    Task<bool> PurgeConfirmedAsync(string path, Guid sourceId, long sequence, CancellationToken token)
        => Task.FromResult(false);
    /// <summary>
    /// Same default as the raw purge: false, nothing removed.
    /// </summary>
    Task<bool> PurgeSealedConfirmedAsync(string path, Guid sourceId, long sequence, CancellationToken token)
        => Task.FromResult(false);
    /// <summary>
    /// The default false means the raw journal is never treated as already removed.
    /// </summary>
    Task<bool> IsRawRemovedAsync(string path, CancellationToken token) => Task.FromResult(false);
}

/// <summary>
/// The single reconnect/replay path: restored bars arrive as ordinary historical
/// events, are immediately durable and returned together with the exact committed
/// span they prove. Nothing may open a second private range store first.
/// </summary>
public interface ISessionMarketCloud
{
    /// <summary>
    /// Per the interface summary, restored bars are durable when this returns, and the coverage
    /// describes the committed span they prove.
    /// </summary>
    Task<IReadOnlyList<MarketCoverage>> RestoreAsync(
        DorneRa.Domain.ResolvedInstrument instrument,
        DateTimeOffset from,
        DateTimeOffset to,
        CancellationToken token);
    /// <summary>
    /// Accepts events together with the coverage they are meant to prove for one instrument.
    /// </summary>
    Task QueueRecoveryAsync(
        DorneRa.Domain.ResolvedInstrument instrument,
        IReadOnlyList<DorneRa.Domain.ReplayEvent> events,
        MarketCoverage coverage,
        CancellationToken token);
    /// <summary>
    /// Synchronous, unlike ReadLocalAsync, whose default simply wraps this result and ignores the
    /// requested span and progress.
    /// </summary>
    IReadOnlyList<MarketCoverage> LocalCoverage(int conId);

    /// <summary>Durable IB halt/resume intervals for one instrument and local span.</summary>
    public Task<IReadOnlyList<DorneRa.Domain.TradingHaltInterval>> ReadHaltsAsync(
        DorneRa.Domain.ResolvedInstrument instrument, DateTimeOffset from, DateTimeOffset to, CancellationToken token) =>
        Task.FromResult<IReadOnlyList<DorneRa.Domain.TradingHaltInterval>>([]);

    /// <summary>
    /// Local archive only: blocking I/O stays off the UI thread, IB is not contacted,
    /// and progress may report immutable batches before the whole read completes.
    /// </summary>
    public Task<IReadOnlyList<MarketCoverage>> ReadLocalAsync(
        DorneRa.Domain.ResolvedInstrument instrument,
        DateTimeOffset from,
        DateTimeOffset to,
        CancellationToken token,
        IProgress<SessionMarketProgress>? progress = null) =>
        Task.FromResult(LocalCoverage(instrument.ConId));

    /// <summary>
    /// The default drops the progress reporter, so callers passing one get no reports unless an
    /// implementation overrides this overload.
    /// </summary>
    public Task<IReadOnlyList<MarketCoverage>> RestoreAsync(
        DorneRa.Domain.ResolvedInstrument instrument,
        DateTimeOffset from,
        DateTimeOffset to,
        CancellationToken token,
        IProgress<SessionMarketProgress>? progress) =>
        RestoreAsync(instrument, from, to, token);
    /// <summary>
    /// The default does nothing, so empty coverage is not remembered unless an implementation
    /// overrides this.
    /// </summary>
    public Task RememberEmptyAsync(
        IReadOnlyList<MarketCoverage> coverage,
        CancellationToken token) => Task.CompletedTask;
}

/// <summary>
/// Immutable, verified and UTC Market Cloud range restoration. Implementations must
/// fully pass envelope, file, and block verification before replaying a decoded block.
/// Replay order is physical append order: strict irregular spacing is preserved, while
/// a timestamp that moves backwards from the previous envelope is rejected. Opening,
/// manifest parsing, or the first block must not load the historical range into memory.
/// </summary>
public interface IMarketDataArchiveReader
{
    /// <summary>
    /// Each reader is scoped to one market date and instrument key; the optional UTC bounds narrow
    /// it further and null leaves that side open.
    /// </summary>
    IAsyncEnumerable<DorneRa.Domain.QuoteTick> ReadQuotesAsync(
        DateOnly marketDate,
        string instrumentKey,
        DateTimeOffset? fromUtc = null,
        DateTimeOffset? toUtc = null,
        CancellationToken cancellationToken = default);

    IAsyncEnumerable<DorneRa.Domain.RealtimeBarSnapshot> ReadRealtimeBarsAsync(
        DateOnly marketDate,
        string instrumentKey,
        DateTimeOffset? fromUtc = null,
        DateTimeOffset? toUtc = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A null barSize places no bar-size restriction on the read.
    /// </summary>
    IAsyncEnumerable<DorneRa.Domain.HistoricalBarSnapshot> ReadHistoricalBarsAsync(
        DateOnly marketDate,
        string instrumentKey,
        string? barSize = null,
        DateTimeOffset? fromUtc = null,
        DateTimeOffset? toUtc = null,
        CancellationToken cancellationToken = default);

    IAsyncEnumerable<DorneRa.Domain.DailyBarSnapshot> ReadDailyBarsAsync(
        DateOnly marketDate,
        string instrumentKey,
        DateTimeOffset? fromUtc = null,
        DateTimeOffset? toUtc = null,
        CancellationToken cancellationToken = default);

    IAsyncEnumerable<DorneRa.Domain.TradePrint> ReadTradePrintsAsync(
        DateOnly marketDate,
        string instrumentKey,
        DateTimeOffset? fromUtc = null,
        DateTimeOffset? toUtc = null,
        CancellationToken cancellationToken = default);

    IAsyncEnumerable<DorneRa.Domain.MarketDepthSnapshot> ReadMarketDepthAsync(
        DateOnly marketDate,
        string instrumentKey,
        DateTimeOffset? fromUtc = null,
        DateTimeOffset? toUtc = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Hold immutable decoded journal blocks alive during one atomic multi-domain load.
    /// Runs or recovery may queue new verified segments meanwhile, but the function
    /// that opens this scope must not purge those negative-cache hints until every
    /// reader has finished. Implementations without shared block state can no-op.
    /// </summary>
    public IDisposable HoldDecodedJournalBlocks() => NoHold.Instance;

    /// <summary>
    /// Read a bounded global daily range for only the selected instruments. The global
    /// output sequence totally orders candles without making an unrelated watchlist,
    /// or instrument_N, the page boundary.
    /// </summary>
    public async IAsyncEnumerable<DorneRa.Domain.DailyBarSnapshot> ReadDailyBarsForInstrumentsAsync(
        DateOnly marketDate,
        IReadOnlyCollection<string> instrumentKeys,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default)
    {
        // Keys are read one after another in the collection's enumeration order, so all bars of
        // one instrument come before the next; an empty collection yields nothing, and a duplicate
        // key yields its bars twice.
        foreach (var key in instrumentKeys)
        {
            // Only the date and key are forwarded, so every bar of that market date is returned
            // without a UTC window.
            await foreach (var bar in ReadDailyBarsAsync(
                marketDate, key, cancellationToken: cancellationToken))
                yield return bar;
        }
    }

    /// <summary>
    /// Download recovery events may be durable before the historical collection task
    /// proves completion. This optional local read path exists only for restore-on-open:
    /// reconnect/gap detection must not consult it and must not suppress exact replay.
    /// </summary>
    public IAsyncEnumerable<DorneRa.Domain.RealtimeBarSnapshot> ReadRestoredRealtimeBarsAsync(
        DateOnly utcDate,
        string instrumentKey,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        CancellationToken cancellationToken = default) =>
        System.Linq.AsyncEnumerable.Empty<DorneRa.Domain.RealtimeBarSnapshot>();

    /// <summary>
    /// Shared no-op handle returned when an implementation keeps no decoded blocks; disposing it
    /// any number of times has no effect.
    /// </summary>
    private sealed class NoHold : IDisposable
    {
        /// <summary>
        /// A single shared instance is enough because the handle holds no state.
        /// </summary>
        public static readonly NoHold Instance = new();
        public void Dispose() { }
    }
}
