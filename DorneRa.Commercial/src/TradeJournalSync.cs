/*
 * Uploads broker execution and commission events from a local trading journal to an HTTPS endpoint
 * in batches, keeping a sequence checkpoint on disk so delivery resumes where it stopped.
 * StartAsync loads or creates that checkpoint and can launch a background loop that calls
 * SynchronizeOnceAsync every ten seconds. Each pass reads journal rows after the checkpoint,
 * filters them and converts them with ToUpload, then posts them. It advances and saves the
 * checkpoint only after the reply lists exactly the sent event ids. StopAsync cancels the loop,
 * waits for it to end, and can run one final pass limited to five seconds.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;

namespace DorneRa.Commercial;

// Safety: Delivery is outbound-only and idempotent; local journals win and checkpoint only after acknowledgement.
// PostgreSQL outage is isolated from trading and can resume from the persisted checkpoint.
public sealed class TradeJournalSync : IAsyncDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so the anonymous upload
    /// objects and the Acknowledgement record map to camelCase JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly Uri _origin;
    private readonly IInstallationCredentialStore _credentials;
    private readonly ITradingStore _journal;
    private readonly string _checkpointPath;
    /// <summary>
    /// StopAsync cancels this once, and its token ends both the background loop and its delays.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Once this holds a task, later StartAsync calls return at once.
    /// </summary>
    private Task? _pump;
    /// <summary>
    /// Lets only one pass at a time read the journal, post and write the checkpoint, whether it
    /// comes from the loop, an outside caller or StopAsync.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Null until StartAsync succeeds. It is replaced as a whole, so a failed save can put the
    /// previous value back.
    /// </summary>
    private Checkpoint? _checkpoint;
    /// <summary>
    /// Zero until the first StopAsync sets it to one atomically.
    /// </summary>
    private int _stopped;

    public TradeJournalSync(HttpClient http, Uri origin, IInstallationCredentialStore credentials, ITradingStore journal, string checkpointPath)
    {
        _http = http; _origin = origin; _credentials = credentials; _journal = journal; _checkpointPath = checkpointPath; Status = "Trade sync is starting.";
    }

    public string Status { get; private set; }
    public event Action<string>? StatusChanged;

    /// <summary>
    /// Throws if the installation is not activated, or if the checkpoint file can't be parsed, has
    /// a negative sequence or names another installation. With runBackground false, the caller must
    /// drive SynchronizeOnceAsync itself.
    /// </summary>
    public async Task StartAsync(CancellationToken token = default, bool runBackground = true)
    {
        if (_pump is not null) return;
        InstallationCredentialState credential = await RequireCredential(token);
        if (File.Exists(_checkpointPath))
        {
            string raw = await File.ReadAllTextAsync(_checkpointPath, token);
            _checkpoint = JsonSerializer.Deserialize<Checkpoint>(raw, Json) ?? throw new InvalidDataException("The trade sync checkpoint is invalid.");
            if (_checkpoint.InstallationId != credential.InstallationId || _checkpoint.Sequence < 0)
                throw new InvalidDataException("The local trade journal belongs to a different installation. Its trades will not be sent to another account.");
        }
        else
        {
            // Intent: Historical rows predate this sync contract; only later real/observed rows are eligible.
            long sequence = 0;
            // Walks the whole journal and keeps the last row's sequence. If the last row is 42,
            // the checkpoint starts at 42 and no existing row is uploaded; an empty journal gives
            // 0.
            await foreach (TradingJournalEntry row in _journal.ReadAfterAsync(0, token)) sequence = row.Sequence;
            _checkpoint = new(credential.InstallationId, sequence);
            // Saved before any upload, so after a restart, rows added later are not mistaken for
            // history.
            await SaveCheckpoint(token);
        }
        SetStatus("Trade sync ready. PostgreSQL receives observed real executions and commissions.");
        // The loop runs on the thread pool, so StartAsync returns without waiting for the first
        // pass.
        if (runBackground) _pump = Task.Run(RunAsync);
    }

    public async Task SynchronizeOnceAsync(CancellationToken token = default)
    {
        // If the token is cancelled while waiting here, the call throws and the checkpoint stays
        // as it was.
        await _gate.WaitAsync(token);
        try { await SynchronizeCoreAsync(token); }
        finally { _gate.Release(); }
    }

    private async Task SynchronizeCoreAsync(CancellationToken token)
    {
        Checkpoint checkpoint = _checkpoint ?? throw new InvalidOperationException("Initialize trade sync before reading its outbox.");
        InstallationCredentialState credential = await RequireCredential(token);
        // The credential is loaded again on every pass, and the pass stops before reading if the
        // stored installation differs from the checkpoint.
        if (checkpoint.InstallationId != credential.InstallationId) throw new InvalidDataException("Trade sync installation changed; synchronization stopped.");
        var batch = new List<object>();
        var ids = new List<string>();
        // Tracks every inspected row, uploaded or not, so rows that are skipped still move the
        // checkpoint past them.
        long last = checkpoint.Sequence;
        int inspected = 0;
        await foreach (TradingJournalEntry entry in _journal.ReadAfterAsync(checkpoint.Sequence, token))
        {
            last = entry.Sequence;
            TradingEvent local = entry.Event;
            // Safety: Paper raw events are excluded again so the website cannot count simulation as capital.
            bool real = local.Account.Length > 0 && !local.Account.StartsWith("DU", StringComparison.OrdinalIgnoreCase);
            if (real && ((local.Kind == TradingEventKind.Execution && local.Execution is not null) || (local.Kind == TradingEventKind.Commission && local.Commission is not null)))
            {
                batch.Add(ToUpload(entry));
                ids.Add(local.Id);
            }
            // Stops at 100 eligible events or 1000 inspected rows, whichever comes first. For
            // example, 1000 rows with 3 eligible events give a batch of 3, and the checkpoint
            // moves past all 1000 rows.
            if (batch.Count == 100 || ++inspected == 1000) break;
        }
        if (batch.Count > 0)
        {
            // Checked before the bearer token is attached, so it is sent only over https to an
            // origin with no user info.
            if (_origin.Scheme != "https" || !string.IsNullOrEmpty(_origin.UserInfo)) throw new InvalidOperationException("Trade sync requires HTTPS.");
            // The leading slash replaces any path on the origin and keeps only its scheme, host
            // and port.
            using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(_origin, "/api/v1/trades"));
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential.InstallationToken);
            message.Content = JsonContent.Create(new { Schema = 1, Batch = batch }, options: Json);
            using HttpResponseMessage response = await _http.SendAsync(message, token);
            // Throwing here leaves the checkpoint unchanged, so the same rows are read and sent
            // again on the next pass.
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"Trade sync returned HTTP {(int)response.StatusCode}; local executions remain queued.");
            long? bytes = response.Content.Headers.ContentLength;
            // Rejects early when the declared length is too big. The read below enforces the limit
            // even when no length is declared.
            if (bytes is > 16 * 1024) throw new InvalidDataException("Trade acknowledgement is too large.");
            await using Stream content = await response.Content.ReadAsStreamAsync(token);
            // One byte over the limit: a 16384-byte body fits, while a longer one fills all 16385
            // bytes and fails the check below.
            byte[] buffer = new byte[16 * 1024 + 1];
            int total = 0;
            while (total < buffer.Length)
            {
                int count = await content.ReadAsync(buffer.AsMemory(total), token);
                if (count == 0) break;
                total += count;
            }
            if (total > 16 * 1024) throw new InvalidDataException("Trade acknowledgement is too large.");
            Acknowledgement? acknowledgement = JsonSerializer.Deserialize<Acknowledgement>(buffer.AsSpan(0, total), Json);
            // The ids must match exactly, in the same order. A subset, an extra id or a reordering
            // leaves the checkpoint unchanged, and the whole batch is sent again.
            if (acknowledgement is null || acknowledgement.SchemaVersion != 1 || acknowledgement.AcceptedEventIds is null || !ids.SequenceEqual(acknowledgement.AcceptedEventIds))
                throw new InvalidDataException("Trade acknowledgement did not confirm every event; the batch remains queued.");
        }
        // Advances even when the batch is empty, so runs of ineligible rows are used up without a
        // network call.
        if (last != checkpoint.Sequence)
        {
            _checkpoint = checkpoint with { Sequence = last };
            try { await SaveCheckpoint(token); }
            catch { _checkpoint = checkpoint; throw; }
        }
        SetStatus(batch.Count > 0 ? $"Trade sync: {batch.Count} observations confirmed in PostgreSQL. Last sync {DateTimeOffset.Now:HH:mm:ss}." : "Trade sync up to date. Local capture continues while offline.");
    }

    private async Task RunAsync()
    {
        try
        {
            while (!_lifetime.IsCancellationRequested)
            {
                // A failure is shown in Status and retried after the ten-second delay, at the same
                // fixed interval each time.
                try { await SynchronizeOnceAsync(_lifetime.Token); }
                catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { return; }
                catch (Exception failure) { SetStatus("Trade sync pending. " + failure.Message); }
                // Cancellation makes this delay throw, and the outer filter turns that into a
                // quiet exit.
                await Task.Delay(TimeSpan.FromSeconds(10), _lifetime.Token);
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
    }

    private void SetStatus(string status)
    {
        Status = status;
        Action<string>? handlers = StatusChanged;
        if (handlers is null) return;
        // Each subscriber is called on its own and its exceptions are dropped, so one failing
        // handler can neither skip the others nor fail the pass.
        foreach (Action<string> handler in handlers.GetInvocationList()) { try { handler(status); } catch { } }
    }

    private async Task<InstallationCredentialState> RequireCredential(CancellationToken token)
    {
        InstallationCredentialState? state = await _credentials.LoadAsync(token);
        // An empty Guid or an empty token counts as not activated.
        if (state is null || state.InstallationId == Guid.Empty || string.IsNullOrEmpty(state.InstallationToken)) throw new InvalidOperationException("Trade sync requires an activated installation.");
        return state;
    }

    private async Task SaveCheckpoint(CancellationToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_checkpointPath))!);
        string temporary = _checkpointPath + ".tmp";
        // Writes a sibling .tmp file and then moves it over the target, so an interrupted write
        // leaves the previous checkpoint file whole.
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(_checkpoint, Json), token);
        File.Move(temporary, _checkpointPath, overwrite: true);
    }

    /// <summary>
    /// Kind is "execution" for execution events and "commission" for the rest. ExecutionId comes
    /// from the execution and otherwise from the commission. Symbol prefers a non-empty
    /// LocalSymbol, and decimals and PermanentId are written as invariant-culture strings.
    /// </summary>
    public static object ToUpload(TradingJournalEntry entry)
    {
        TradingEvent local = entry.Event;
        BrokerExecution? execution = local.Execution;
        BrokerCommission? commission = local.Commission;
        return new
        {
            EventId = local.Id,
            SourceSequence = entry.Sequence,
            Account = local.Account,
            ReceivedAtUtc = local.ReceivedAtUtc,
            Kind = local.Kind == TradingEventKind.Execution ? "execution" : "commission",
            ExecutionId = execution?.ExecutionId ?? commission!.ExecutionId,
            Execution = execution is null ? null : new
            {
                execution.OrderId, execution.ClientId, PermanentId = execution.PermanentId.ToString(System.Globalization.CultureInfo.InvariantCulture), execution.Instrument.ConId,
                Symbol = execution.Instrument.LocalSymbol.Length > 0 ? execution.Instrument.LocalSymbol : execution.Instrument.Symbol,
                execution.Instrument.SecurityType, Currency = execution.Instrument.Currency, execution.Side, Quantity = Number(execution.Quantity), Price = Number(execution.Price),
                execution.BrokerTime, execution.Exchange, execution.OrderReference
            },
            Commission = commission is null ? null : new
            {
                Amount = Number(commission.Amount), commission.Currency, RealizedPnl = Number(commission.BrokerRealizedPnl)
            }
        };
    }
    /// <summary>
    /// Null stays null, and the invariant culture always uses a dot, so 1234.5 is sent as "1234.5".
    /// </summary>
    private static string? Number(decimal? value) => value?.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public ValueTask DisposeAsync() => StopAsync(uploadPending: true);
    /// <summary>
    /// With uploadPending, one last pass runs within five seconds, and a failure only updates
    /// Status.
    /// </summary>
    public async ValueTask StopAsync(bool uploadPending)
    {
        // Only the first stop runs; a later dispose finds the token source already disposed.
        if (Interlocked.Exchange(ref _stopped, 1) != 0) return;
        await _lifetime.CancelAsync();
        // Waiting here lets the loop finish its current pass and release the gate before the final
        // pass takes it.
        if (_pump is not null) await _pump;
        if (uploadPending && _checkpoint is not null)
        {
            using var final = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try { await SynchronizeOnceAsync(final.Token); }
            catch (Exception failure) { SetStatus("Trade sync pending. Local executions remain queued. " + failure.Message); }
        }
        _lifetime.Dispose();
    }

    private sealed record Checkpoint(Guid InstallationId, long Sequence);
    private sealed record Acknowledgement(int SchemaVersion, string[]? AcceptedEventIds);
}
