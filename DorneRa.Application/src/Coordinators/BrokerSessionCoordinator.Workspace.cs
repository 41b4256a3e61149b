using DorneRa.Application.Services;
using DorneRa.Domain;

namespace DorneRa.Application.Coordinators;

/// <summary>
/// The history and futures-chain requests the workspace service and its rollover make through
/// the coordinator.
/// </summary>
public sealed partial class BrokerSessionCoordinator
{
    /// <summary>
    /// Set by the workspace service: loads the shared session bars of an instrument for a range and
    /// returns true when the runtime then holds them.
    /// </summary>
    public Func<ResolvedInstrument, DateTimeOffset, DateTimeOffset, CancellationToken, Task<bool>>? SessionBarsLoaded { get; set; }

    /// <summary>
    /// Requests one realtime-bar backfill; the bars are archived, applied to the runtime and
    /// observed in time order before the summary is returned.
    /// </summary>
    public async Task<HistoricalRealtimeBarBackfillResult> BackfillHistoricalRealtimeBarsAsync(
        ResolvedInstrument instrument,
        HistoricalRealtimeBarBackfillRequest request,
        CancellationToken cancellationToken = default)
    {
        var bars = (await _sessionClient.BackfillHistoricalRealtimeBarsAsync(instrument, request, cancellationToken))
            .OrderBy(bar => bar.TimestampUtc)
            .ToArray();
        foreach (var bar in bars)
        {
            await ArchiveMarketDataAsync(
                () => _marketDataArchive!.AppendHistoricalRealtimeBarAsync(bar, cancellationToken),
                bar.InstrumentKey,
                request.Reason,
                cancellationToken);
        }
        _runtimeCoordinator.ApplyHistoricalRealtimeBars(bars);
        ObserveHistoricalBars(bars);
        if (bars.Length > 0)
            await RecordDataCapabilityAsync(bars[^1].InstrumentKey, BrokerFeedKind.Bars, bars[^1].TimestampUtc, cancellationToken, true);
        var message = $"{ResolveInstrumentLabel(instrument)}: {request.Reason} returned {bars.Length} bar(s) of {request.BarSize}.";
        await _diagnostics.RecordAsync(new IBrokerDiagnosticsEvent
        {
            TimestampUtc = DateTimeOffset.UtcNow,
            Severity = bars.Length == 0 ? BrokerDiagnosticSeverity.Warning : BrokerDiagnosticSeverity.Info,
            Kind = BrokerDiagnosticKind.Request,
            Source = "historical-backfill",
            InstrumentKey = instrument.StableKey,
            Message = message
        }, cancellationToken);
        return new HistoricalRealtimeBarBackfillResult
        {
            InstrumentKey = instrument.StableKey,
            BarCount = bars.Length,
            FirstTimestampUtc = bars.FirstOrDefault()?.TimestampUtc,
            LastTimestampUtc = bars.LastOrDefault()?.TimestampUtc,
            Bars = bars,
            Message = message
        };
    }

    /// <summary>
    /// Acquires the retained intraday history on one request lane: contract after contract, one
    /// page per timeframe ending now, spaced by the historical pacing delay and never retried. A
    /// failed page is kept as a failed timeframe; only cancellation by the caller stops the walk.
    /// Results are keyed by stable key.
    /// </summary>
    public async Task<Dictionary<string, InstrumentHistoricalBarResult>> AcquirePaginatedIntradayHistoricalBarsAsync(
        IReadOnlyList<ResolvedInstrument> instruments,
        TimeSpan rangeSize,
        IReadOnlyList<string> timeframes,
        CancellationToken cancellationToken)
    {
        var results = new Dictionary<string, InstrumentHistoricalBarResult>(StringComparer.Ordinal);
        var end = DateTimeOffset.UtcNow;
        foreach (var instrument in instruments.DistinctBy(instrument => instrument.StableKey))
        {
            var frames = new List<HistoricalTimeframeResult>();
            var bars = new List<HistoricalBarSnapshot>();
            foreach (var barSize in timeframes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var request = new HistoricalRealtimeBarBackfillRequest
                {
                    InstrumentKey = instrument.StableKey,
                    EndTimestampUtc = end,
                    Duration = rangeSize,
                    BarSize = barSize,
                    Reason = "intraday-retained-history"
                };
                try
                {
                    var page = await _sessionClient.BackfillHistoricalRealtimeBarsAsync(instrument, request, cancellationToken);
                    var historical = page.Select(bar => QuoteWorkspaceService.ToHistoricalBar(bar, request)).ToArray();
                    foreach (var bar in historical)
                    {
                        await ArchiveMarketDataAsync(
                            () => _marketDataArchive!.AppendHistoricalBarAsync(bar, cancellationToken),
                            bar.InstrumentKey,
                            request.Reason,
                            cancellationToken);
                    }
                    bars.AddRange(historical);
                    frames.Add(new HistoricalTimeframeResult(
                        barSize,
                        true,
                        historical.Length > 0 ? HistoricalDataRequestStatus.Received : HistoricalDataRequestStatus.NoData,
                        historical.Length,
                        $"{barSize}: {historical.Length} bar(s)"));
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
                catch (Exception exception)
                {
                    frames.Add(new HistoricalTimeframeResult(barSize, false, HistoricalDataRequestStatus.Failed, 0, $"{barSize}: {exception.Message}"));
                }
                finally
                {
                    await DelayHistoricalRepairRequestAsync(cancellationToken);
                }
            }
            results[instrument.StableKey] = new InstrumentHistoricalBarResult
            {
                InstrumentKey = instrument.StableKey,
                Success = frames.Any(frame => frame.Success),
                Timeframes = frames,
                Bars = bars,
                Message = $"{ResolveInstrumentLabel(instrument)} retained history: {string.Join("; ", frames.Select(frame => frame.Message))}."
            };
        }
        return results;
    }

    /// <summary>
    /// The nearest dated contracts of a future's chain, by expiry, from the current month on. The
    /// seed drops the contract's own identity so IB lists the whole chain.
    /// </summary>
    public async Task<IReadOnlyList<ResolvedInstrument>> GetProximalFuturesContractsAsync(
        ResolvedInstrument instrument,
        int count,
        CancellationToken cancellationToken = default)
    {
        var seed = instrument with
        {
            ConId = 0,
            SecurityType = "FUT",
            LocalSymbol = string.Empty,
            LastTradeDateOrContractMonth = string.Empty,
            ContractMonth = string.Empty,
            RealExpirationDate = string.Empty
        };
        var month = DateTimeOffset.UtcNow.ToString("yyyyMM", System.Globalization.CultureInfo.InvariantCulture);
        return (await _sessionClient.FindFutureChainAsync(seed, cancellationToken))
            .Where(contract => contract.ConId > 0
                && contract.LastTradeDateOrContractMonth.Length >= 6
                && string.CompareOrdinal(contract.LastTradeDateOrContractMonth[..6], month) >= 0)
            .OrderBy(contract => contract.LastTradeDateOrContractMonth, StringComparer.Ordinal)
            .Take(count)
            .ToArray();
    }

    /// <summary>
    /// An instrument no longer displayed drops its previous-close inputs, so a later return starts
    /// its close checks from fresh quotes. Regaining interest needs nothing until quotes arrive.
    /// </summary>
    public void SetDisplayInterest(string instrumentKey, bool interested)
    {
        if (!interested)
            _previousCloseInputs.TryRemove(instrumentKey, out _);
    }
}
