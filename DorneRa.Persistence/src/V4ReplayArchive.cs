/*
 * Opens a recording read-only and chooses a reader by which info table it holds, checking
 * replay_info, then trading_info, then portfolio_info. A replay_info file is described by the
 * journal reader. If it also has cloud_history_info, it is validated and relabelled as cloud
 * market history, carrying the stored source identity and quality text. ReadAsync routes only by
 * the descriptor's Kind, so it expects a descriptor produced by InspectAsync.
 */
using System.Data.Common;
using System.Runtime.CompilerServices;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;
using Microsoft.Data.Sqlite;

namespace DorneRa.Persistence;

/// <summary>Dispatches replay recordings to the v4 market, trading or portfolio reader.</summary>
public sealed class V4ReplayArchive :
    IReplayArchive
{
    /// <summary>
    /// Used here only through InspectAsync with an explicit path and ReadAsync with a descriptor.
    /// </summary>
    private readonly SqliteReplayJournal _journal = new("", false);
    private readonly TradingReplayArchive _trading = new();
    private readonly PortfolioReplayArchive _portfolio = new();

    /// <summary>
    /// Recording-kind dispatch across v4 market, trading and portfolio journals. Cloud history uses v4 market rows with
    /// a separate provenance table, so this preserves the market reader while adding cloud identity and quality.
    /// </summary>
    public async Task<ReplayArchiveDescriptor> InspectAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        // Pooling is off, so disposing the connection releases the file rather than keeping it in
        // a pool.
        await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.GetFullPath(path),
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        }.ToString());
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='replay_info'";
        // replay_info is tested first, so a file that has it is read as market history even if
        // other info tables also exist.
        if ((long)(await command.ExecuteScalarAsync(cancellationToken))! > 0L)
        {
            var descriptor = await _journal.InspectAsync(path, cancellationToken);
            command.CommandText =
                "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='cloud_history_info'";
            if ((long)(await command.ExecuteScalarAsync(cancellationToken))! == 0L)
                return descriptor;
            command.CommandText =
                "SELECT source_identity,quality_message FROM cloud_history_info";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            // Exactly one provenance row is allowed: no row throws here, and a second row throws
            // below.
            if (!await reader.ReadAsync(cancellationToken))
                throw new InvalidDataException("Cloud history provenance is missing.");
            var source = reader.GetString(0);
            var quality = reader.GetString(1);
            // The source must not be blank, and the quality text must match the fixed message
            // character for character.
            if (string.IsNullOrWhiteSpace(source) ||
                quality != "Cloud market history for the selected contract and source. Downloaded through the DorneRa backend. Original capture lifecycle and global reception order are unavailable; collector bars use estimated availability. Accounts and order executions are absent. Backtests require explicit acceptance of estimated order." ||
                await reader.ReadAsync(cancellationToken))
                throw new InvalidDataException("Invalid cloud history provenance.");
            // The reader is closed before the same command object is reused for the next query.
            await reader.DisposeAsync();
            command.CommandText =
                "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='cloud_download_info'";
            if ((long)(await command.ExecuteScalarAsync(cancellationToken))! > 0L)
            {
                command.CommandText = "SELECT expected_events FROM cloud_download_info";
                var expected = Convert.ToInt64(
                    await command.ExecuteScalarAsync(cancellationToken),
                    System.Globalization.CultureInfo.InvariantCulture);
                // expected_events must be between 1 and 5,000,000, and the journal's count must be
                // exactly one more. For example, 1000 expected needs EventCount 1001, and anything
                // else is treated as an incomplete download.
                if (expected is < 1 or > 5000000 ||
                    descriptor.EventCount != expected + 1)
                    throw new InvalidDataException(
                        "The cloud download is incomplete. Resume it in Records before verification or backtesting.");
            }
            // A missing capture summary leaves the quality text followed by a trailing space.
            return descriptor with
            {
                Kind = ReplayRecordingKind.CloudMarket,
                HasReceptionOrder = false,
                SourceRecordingId = source,
                QualityMessage = quality + " " + descriptor.CaptureSummary?.QualityMessage
            };
        }
        command.CommandText =
            "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='trading_info'";
        if ((long)(await command.ExecuteScalarAsync(cancellationToken))! > 0L)
            return await _trading.InspectAsync(path, cancellationToken);
        command.CommandText =
            "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='portfolio_info'";
        if ((long)(await command.ExecuteScalarAsync(cancellationToken))! > 0L)
            return await _portfolio.InspectAsync(path, cancellationToken);
        // None of the four info tables was found.
        throw new InvalidDataException(
            "Select an DorneRa market journal, cloud recording, trading or portfolio journal.");
    }

    /// <summary>Dispatches a validated descriptor to exactly one immutable v4 reader.</summary>
    public async IAsyncEnumerable<ReplayEvent> ReadAsync(
        ReplayArchiveDescriptor archive,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Any Kind other than Trading or Portfolio, including market and cloud market, goes to the
        // journal reader.
        var source = archive.Kind == ReplayRecordingKind.Trading
            ? _trading.ReadAsync(archive, cancellationToken)
            : archive.Kind == ReplayRecordingKind.Portfolio
                ? _portfolio.ReadAsync(archive, cancellationToken)
                : _journal.ReadAsync(archive, cancellationToken);
        // The token is passed to the inner enumerator as well as this one.
        await foreach (var item in source.WithCancellation(cancellationToken))
            yield return item;
    }
}
