#nullable enable
using DorneRa.Domain;

namespace DorneRa.Persistence;

/// <summary>One internally coherent local snapshot captured before a source copy is proven unchanged.</summary>
public sealed record LegacyCurrentSnapshot(
    DateTimeOffset CapturedUtc,
    WorkspacePreset Workspace,
    IReadOnlyList<InstrumentRuntimeState> Instruments,
    PortfolioSnapshot? Portfolio = null,
    TradeAccountingReport? Trades = null,
    TradingLedgerSnapshot? SourceLedger = null);
