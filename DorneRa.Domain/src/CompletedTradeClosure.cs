namespace DorneRa.Domain;

/// <summary>
/// A round trip that ended: the account, the instrument and its net profit after costs. The id is
/// what a notification store claims, so one closure is announced once.
/// </summary>
public sealed record CompletedTradeClosure(
    string Id,
    string Account,
    ResolvedInstrument Instrument,
    decimal NetProfit,
    DateTimeOffset ClosedAtUtc);
