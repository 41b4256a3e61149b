using System.Text;
using DorneRa.Application.Abstractions;
using DorneRa.Domain;

namespace DorneRa.Persistence;

/// <summary>
/// Plain-text mirror of the broker diagnostics: one tab-separated line per event in a daily
/// <c>yyyy-MM-dd.log</c> file (machine-local date, like the runtime trace), readable without tools.
/// </summary>
public sealed class TextFileDiagnosticsStore(string rootPath) : IDiagnosticsStore
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async ValueTask AppendAsync(IBrokerDiagnosticsEvent entry, CancellationToken cancellationToken = default)
    {
        // Tabs and line breaks inside a field would split the line, so they become spaces.
        static string Field(object? value) => (value?.ToString() ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        var line = string.Join('\t', entry.TimestampUtc.ToString("O"), Field(entry.Severity), Field(entry.Kind), Field(entry.Source),
            Field(entry.RequestId), Field(entry.InstrumentKey), Field(entry.ErrorCode), Field(entry.Message), Field(entry.Payload)) + Environment.NewLine;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(rootPath);
            await File.AppendAllTextAsync(Path.Combine(rootPath, $"{entry.TimestampUtc.ToLocalTime():yyyy-MM-dd}.log"), line, Encoding.UTF8, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>The text mirror is write-only; recent entries are read from the primary store.</summary>
    public ValueTask<IReadOnlyList<IBrokerDiagnosticsEvent>> LoadRecentAsync(int take, CancellationToken cancellationToken = default)
        => ValueTask.FromResult<IReadOnlyList<IBrokerDiagnosticsEvent>>(Array.Empty<IBrokerDiagnosticsEvent>());
}
