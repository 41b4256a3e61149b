/*
 * Immutable description of a bracket order request, with an entry limit, stop and target prices,
 * an optional trailing amount and an expiry; Strategy defaults to "Manual".
 */
namespace DorneRa.Domain;

public sealed record BracketDraft
{
    public string Account { get; init; } = "";
    public ResolvedInstrument Instrument { get; init; } = new();
    public OrderDirection Direction { get; init; }
    public decimal Quantity { get; init; }
    public decimal EntryLimit { get; init; }
    public decimal StopPrice { get; init; }
    public decimal TargetPrice { get; init; }
    public decimal? TrailingAmount { get; init; }
    public DateTimeOffset GoodTillUtc { get; init; }
    public string Strategy { get; init; } = "Manual";
}
