using DorneRa.Application.Coordinators;
using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>
/// Shows a history retrieval on the instrument while the scope is open and clears it on dispose,
/// so a failed or cancelled retrieval never stays displayed.
/// </summary>
public sealed class HistoryRetrievalScope : IDisposable
{
    private const string Operation = "transactions";
    private readonly InstrumentRuntimeCoordinator _runtime;
    private readonly string _instrumentKey;

    public HistoryRetrievalScope(InstrumentRuntimeCoordinator runtime, string instrumentKey)
    {
        _runtime = runtime;
        _instrumentKey = instrumentKey;
        _runtime.SetHistoryRetrieval(instrumentKey, Operation, new HistoryRetrievalActivity(Stage: "Retrieving"));
    }

    public void Dispose() => _runtime.SetHistoryRetrieval(_instrumentKey, Operation, null);
}
