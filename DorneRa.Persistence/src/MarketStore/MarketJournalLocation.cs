namespace DorneRa.Persistence.MarketStore;

/// <summary>Where the market-data archive lives inside its data root.</summary>
public static class MarketJournalLocation
{
    /// <summary>
    /// A directory name relative to the data root, not a full path.
    /// </summary>
    public const string DirectoryName = "market";
}
