using DorneRa.Persistence;

namespace DorneRa.Host;

/// <summary>
/// The broker and workspace area: the trading desk's store under the data root; its
/// commands are in <see cref="BrokerCommands"/>.
/// </summary>
public sealed partial class Workstation
{
    private JsonTradingDeskStore? _tradingDesk;

    /// <summary>The trading desk's presentation (sort, filters, columns).</summary>
    public JsonTradingDeskStore TradingDesk => _tradingDesk ??= new(Path.Combine(DataRoot, "trading-desk.json"));

    partial void RegisterBrokerCommands(CommandShell shell) => new BrokerCommands(this).Register(shell);
}
