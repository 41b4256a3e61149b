/*
 * Four workspace item kinds; an unset value defaults to TwsPanel.
 */
namespace DorneRa.Domain;

public enum WorkspaceItemKind
{
    TwsPanel,
    DashboardCard,
    EventsPanel,
    PositionsPanel
}
