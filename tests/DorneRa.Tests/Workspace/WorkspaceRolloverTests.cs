using DorneRa.Application.Abstractions;
using DorneRa.Application.Coordinators;
using DorneRa.Application.Services;
using DorneRa.Domain;
using DorneRa.IB.Session;
using DorneRa.Persistence;

namespace DorneRa.Tests.Workspace;

public sealed class WorkspaceRolloverTests
{
    // The watchlist round trip through WorkspaceCoordinator waits for the IInstrumentStateStore
    // implementation; the paths below never reach the instrument state store.
    [Fact]
    public async Task Layout_edits_save_only_at_the_current_rollover_revision()
    {
        var path = Path.Combine(Path.GetTempPath(), $"dornera-layout-{Guid.NewGuid():N}.json");
        var layoutStore = new JsonWorkspaceLayoutStore(path);
        var diagnostics = new DiagnosticsCoordinator(new CompositeDiagnosticsStore());
        var runtime = new InstrumentRuntimeCoordinator();
        var broker = new BrokerSessionCoordinator(new OfficialBrokerSessionClient(), diagnostics, runtime);
        await using var workspace = new QuoteWorkspaceService(
            new WorkspaceCoordinator(layoutStore, null!), broker, runtime, diagnostics);
        try
        {
            var dashboard = new DashboardLayoutDocument
            {
                ColumnCount = 4,
                Indicators = [new() { Id = " feed ", MetricKind = DashboardIndicatorMetricKind.FeedHealth, Column = 3, SourceInstrumentKey = "fut:ym " }]
            };

            var saved = await workspace.SaveDashboardAsync(dashboard, 0);

            Assert.Equal("feed", saved.Indicators[0].Id);
            Assert.Equal("FUT:YM", saved.Indicators[0].SourceInstrumentKey);
            Assert.Equal(new WorkspaceRolloverState(1, false), workspace.RolloverState);
            Assert.Equal(4, (await layoutStore.LoadAsync()).Dashboard.ColumnCount);

            // A stale editor is refused and nothing is written.
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                workspace.SaveDashboardAsync(dashboard with { ColumnCount = 6 }, 0));
            var renamed = (await layoutStore.LoadAsync()) with { WorkspaceName = "Stale" };
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                ((IQuoteWorkspaceService)workspace).SaveLayoutAtRolloverRevisionAsync(renamed, 0));
            // A tile outside the grid is rejected before the revision is touched.
            await Assert.ThrowsAsync<ArgumentException>(() => workspace.SaveDashboardAsync(
                dashboard with { Indicators = [dashboard.Indicators[0] with { ColumnSpan = 2 }] }, 1));

            var stored = await layoutStore.LoadAsync();
            Assert.Equal(4, stored.Dashboard.ColumnCount);
            Assert.NotEqual("Stale", stored.WorkspaceName);
            Assert.Equal(1, workspace.RolloverState.Revision);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
