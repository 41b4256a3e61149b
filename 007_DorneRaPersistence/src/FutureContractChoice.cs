namespace DorneRa.Persistence;

using DorneRa.Domain;

/// <summary>A reviewed resolved-contract request per retained legacy row. No broker request is made.</summary>
public sealed record LegacyFutureContractRequest(string SourceSha256, LegacyContractPresetRow Source, ResolvedInstrument Seed);

/// <summary>A user-reviewed contract identity; it is evidence, never an order or a future subscription.</summary>
public sealed record LegacyFutureContractChoice(string SourceSha256, int Row, LegacyFutureChoiceMethod Method, ResolvedInstrument Instrument, DateTimeOffset ChosenAtUtc);
