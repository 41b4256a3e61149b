namespace DorneRa.Domain;

/// <summary>
/// Outcome of one historical data request, or of a retained history load made of several.
/// </summary>
public enum HistoricalDataRequestStatus
{
    Received,
    NoData,
    Failed,
}
