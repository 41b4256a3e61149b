/*
 * Stores completed backtest runs as one folder per run under a root directory, each holding the
 * full result JSON and a small summary JSON that carries the result's SHA-256 hex digest. Saving
 * writes both files into a hidden pending folder and renames it into place, so a listing only sees
 * a run once both files exist. Listing reads just the summaries, checks each against its folder
 * name and schema rules, and turns failures into messages instead of throwing. Reading a result
 * first rehashes the file and compares it with the summary's digest before handing the stream
 * back.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DorneRa.Domain;
using DorneRa.Application.Abstractions;
using DorneRa.Application.Services;

namespace DorneRa.Persistence;

public sealed class BacktestRunLibrary
{
    // A compact summary is an index, not a trade-level result store. Refuse
    // oversized summaries so one corrupted/malicious entry cannot let a
    // library listing exhaust memory.
    private const long MaximumSummaryBytes = 4L * 1024 * 1024;
    private readonly string _directory;
    public BacktestRunLibrary(string directory) => _directory = directory;

    public async Task<BacktestRunSummary> SaveAsync(BacktestRunDocument run, CancellationToken cancellationToken = default)
    {
        // Summarize once up front so an unsupported run fails before any
        // durable bytes are published.
        _ = BacktestRunComparison.Summarize(run, "");
        Directory.CreateDirectory(_directory);
        // The folder name is the run id as 32 hex digits with no hyphens, the exact form ListAsync
        // parses back and compares with the summary's RunId.
        var destination = Path.Combine(_directory, run.RunId.ToString("N"));
        // A fresh GUID per save keeps concurrent saves from sharing a staging folder, and the
        // leading dot makes ListAsync skip it.
        var pending = Path.Combine(_directory, $".pending-{Guid.NewGuid():N}");
        Directory.CreateDirectory(pending);
        try
        {
            var resultPath = Path.Combine(pending, "result.json");
            await using (var output = new FileStream(resultPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
            {
                await JsonSerializer.SerializeAsync(output, run, BacktestRunComparison.JsonOptions, cancellationToken);
                await output.FlushAsync(cancellationToken);
                // Forcing the bytes to disk before the rename keeps a published folder from
                // pointing at result data that was never written.
                output.Flush(flushToDisk: true);
            }
            string hash;
            // The digest is taken from the file as written, after the writer is closed, so it
            // covers the same bytes OpenVerifiedResultAsync hashes later.
            await using (var input = File.OpenRead(resultPath))
            {
                var digest = await SHA256.HashDataAsync(input, cancellationToken);
                hash = Convert.ToHexString(digest);
            }
            var summary = BacktestRunComparison.Summarize(run, hash);
            await using (var output = new FileStream(Path.Combine(pending, "summary.json"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 16 * 1024, useAsync: true))
            {
                await JsonSerializer.SerializeAsync(output, summary, BacktestRunComparison.JsonOptions, cancellationToken);
                // Checked after serializing but before publishing; throwing here lets the finally
                // block delete the staging folder, so ListAsync never meets an oversized summary
                // saved by this method.
                if (output.Length > MaximumSummaryBytes) throw new InvalidDataException("Run summary exceeds 4 MiB and cannot be published in the library.");
                await output.FlushAsync(cancellationToken);
                output.Flush(flushToDisk: true);
            }
            cancellationToken.ThrowIfCancellationRequested();
            // If a folder for this run id already exists, Directory.Move throws an IOException and
            // the finally block discards the staged copy, leaving the existing run untouched.
            Directory.Move(pending, destination);
            return summary;
        }
        finally { if (Directory.Exists(pending)) Directory.Delete(pending, recursive: true); }
    }

    public async Task<(IReadOnlyList<BacktestRunSummary> Runs, IReadOnlyList<string> Issues)> ListAsync(CancellationToken cancellationToken = default)
    {
        var runs = new List<BacktestRunSummary>();
        var issues = new List<string>();
        if (!Directory.Exists(_directory)) return (runs, issues);
        foreach (var folder in Directory.EnumerateDirectories(_directory))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Names that are not 32-hex GUIDs, including staging folders, are skipped silently
            // rather than reported as issues.
            if (!Guid.TryParseExact(Path.GetFileName(folder), "N", out var folderRunId)) continue;
            try
            {
                var path = Path.Combine(folder, "summary.json");
                // Checking the size before opening avoids reading an oversized file; a missing
                // summary makes FileInfo.Length throw FileNotFoundException, which is caught below
                // as an IOException.
                if (new FileInfo(path).Length > MaximumSummaryBytes) throw new InvalidDataException("Run summary exceeds 4 MiB.");
                await using var input = File.OpenRead(path);
                var summary = await JsonSerializer.DeserializeAsync<BacktestRunSummary>(input, BacktestRunComparison.JsonOptions, cancellationToken);
                // The version must also match what SummarySchema derives from the configuration,
                // and a 64-character digest is the hex form of a 32-byte SHA-256 hash.
                if (summary is null || summary.SchemaVersion is not (1 or 2 or 3) ||
                    summary.Configuration is null ||
                    summary.SchemaVersion != BacktestRunComparison.SummarySchema(summary.Configuration) ||
                    summary.RunId != folderRunId || summary.Study?.Phase != BacktestStudyPhase.Completed ||
                    summary.ResultSha256?.Length != 64 || summary.Warnings is null ||
                    string.IsNullOrWhiteSpace(summary.ProductVersion) ||
                    string.IsNullOrWhiteSpace(summary.InputIdentity) ||
                    !File.Exists(Path.Combine(folder, "result.json")))
                    throw new InvalidDataException("Incomplete or unsupported run index.");
                if (summary.SchemaVersion == 3 &&
                    summary.SignalRuleVersion != (summary.Configuration.Strategy == BacktestStrategy.Combined
                        ? "ftf-autotrade-shared-account-v2"
                        : "autotrade-simulated-account-selection-v2"))
                    throw new InvalidDataException("AutoTrade v2 index has an incompatible signal method.");
                runs.Add(BacktestRunComparison.ResolveHistoricalLiquidity(summary));
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException or NotSupportedException)
            { issues.Add($"Run {folderRunId:N} could not be loaded: {ex.Message}"); }
        }
        // Newest runs come first; RunId breaks ties so equal timestamps list in the same order
        // every time.
        return (runs.OrderByDescending(run => run.CreatedAtUtc).ThenBy(run => run.RunId).ToArray(), issues);
    }

    public async Task<Stream> OpenVerifiedResultAsync(BacktestRunSummary summary, CancellationToken cancellationToken = default)
    {
        // The same stream is hashed and then rewound, so the caller reads exactly the bytes that
        // were checked; FileShare.Read blocks writers while it is open.
        var input = new FileStream(Path.Combine(_directory, summary.RunId.ToString("N"), "result.json"), FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
        try
        {
            var digest = await SHA256.HashDataAsync(input, cancellationToken);
            // Convert.ToHexString yields uppercase and the comparison is ordinal, so the stored
            // digest must be uppercase, as SaveAsync writes it.
            if (Convert.ToHexString(digest) != summary.ResultSha256) throw new InvalidDataException("Saved result changed or is incomplete; its fingerprint does not match the run index.");
            input.Position = 0;
            return input;
        }
        catch { await input.DisposeAsync(); throw; }
    }

    public async Task<BacktestConfiguration> ReadConfigurationAsync(BacktestRunSummary summary, CancellationToken cancellationToken = default)
    {
        await using var input = await OpenVerifiedResultAsync(summary, cancellationToken);
        var saved = await JsonSerializer.DeserializeAsync<BacktestRunDocument>(input, BacktestRunComparison.JsonOptions, cancellationToken) ?? throw new InvalidDataException("Missing saved backtest result.");
        if (saved.RunId != summary.RunId) throw new InvalidDataException("Saved result and selected run identity differ.");
        // The configuration is rebuilt from the verified result file, not taken from the summary.
        var configuration = BacktestRunComparison.Summarize(saved, summary.ResultSha256).Configuration;
        // The instance is discarded; only whether construction throws matters, so a configuration
        // it rejects never reaches the caller.
        _ = new FutureTrendBacktest(configuration, null);
        return configuration;
    }
}
