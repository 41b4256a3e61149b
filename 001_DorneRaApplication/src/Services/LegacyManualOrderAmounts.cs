namespace DorneRa.Application.Services;

/// <summary>
/// The amounts last entered in the manual order ticket of one account, kept per instrument key as
/// the earlier desk stored them, so the ticket opens with them again.
/// </summary>
public sealed record LegacyManualOrderAmounts
{
    public IReadOnlyDictionary<string, decimal> ByInstrument { get; init; } = new Dictionary<string, decimal>();
}
