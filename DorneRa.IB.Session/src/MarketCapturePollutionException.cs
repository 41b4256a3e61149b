namespace DorneRa.IB.Session;

/// <summary>
/// The market recording could not be drained because captured data is polluted; the reconnect
/// loop treats it as final and stops with the session Faulted.
/// </summary>
public sealed class MarketCapturePollutionException(string message) : Exception(message);
