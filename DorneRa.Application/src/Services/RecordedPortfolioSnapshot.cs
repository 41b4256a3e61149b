using DorneRa.Domain;

namespace DorneRa.Application.Services;

/// <summary>The account view rebuilt from one recorded portfolio journal.</summary>
public sealed record RecordedPortfolioSnapshot(string Journal, PortfolioSnapshot Portfolio);

/// <summary>A replayed portfolio event with its replay sequence and the journal it came from.</summary>
public sealed record RecordedPortfolioJournalEntry(long Sequence, string Journal, PortfolioEvent Event);
