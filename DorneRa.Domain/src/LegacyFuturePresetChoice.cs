namespace DorneRa.Domain;

/// <summary>
/// Durable typed audit for a historic futures broker lookup that emitted educational
/// parameters. Keeping this beside the lookup canonically binds chosen ContractMonth
/// and Exchange to the exact request and response instead of processor timezone state.
/// </summary>
public sealed record LegacyFuturePresetChoice(
    string Method,
    string SourceLookupKey,
    string SourceExpiry,
    string SourceExchange,
    string ChosenExpiry,
    string ChosenExchange,
    string ChosenMultiplier,
    int ConId,
    DateTimeOffset ChosenAtUtc
);
