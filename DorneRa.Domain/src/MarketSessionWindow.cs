/*
 * Record pairing a session date with its UTC start and end instants.
 */
namespace DorneRa.Domain;

public sealed record MarketSessionWindow(
    DateOnly SessionDate,
    DateTimeOffset StartUtc,
    DateTimeOffset EndUtc
);
