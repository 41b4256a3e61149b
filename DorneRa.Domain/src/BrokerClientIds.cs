namespace DorneRa.Domain;

/// <summary>
/// IBKR client ids are a non-zero 32-bit connection partition. TWS and Gateway
/// reject a second concurrent connection using the same value while maintaining
/// their globally shared order-id counter. DorneRa deliberately uses a small
/// positive convention and never assumes a native assigned id exists.
/// </summary>
public static class BrokerClientIds
{
    public const int AutomaticMinimum = 1;
    public const int AutomaticMaximum = 100;
    public const int MaximumAutomaticAttempts = 10;

    public static bool IsAutomatic(int clientId) =>
        clientId is >= AutomaticMinimum and <= AutomaticMaximum;

    /// <summary>
    /// Next excludes its upper bound, so the +1 lets 100 be drawn.
    /// </summary>
    public static int Draw(Random? random = null) =>
        (random ?? Random.Shared).Next(AutomaticMinimum, AutomaticMaximum + 1);

    /// <summary>
    /// Wraps: 99 gives 100, while 100 or any value outside 1 to 100 gives 1.
    /// </summary>
    public static int Next(int clientId) =>
        clientId is >= AutomaticMinimum and < AutomaticMaximum ? clientId + 1 : AutomaticMinimum;
}
