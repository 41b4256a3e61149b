namespace DorneRa.Application.Services;

/// <summary>
/// The amounts last entered in the manual order ticket of one account: quantity, and the stop and
/// target amounts of the bracket, in the account currency.
/// </summary>
public sealed record LegacyManualOrderAmounts
{
    public decimal Quantity { get; init; }
    public decimal StopAmount { get; init; }
    public decimal TargetAmount { get; init; }
}
