namespace DorneRa.Commercial;

/// <summary>Raised when a compressed market batch exceeds the transferable size.</summary>
public sealed class MarketBatchTooLargeException(int events)
    : InvalidOperationException($"The market batch of {events} events exceeds {MarketCloudClient.MaxCompressedBatchBytes} compressed bytes.");
