/*
 * Declares a private enum inside the session client that names four market feed kinds: quote,
 * realtime bar, trade and depth.
 */
using DorneRa.Application.Abstractions;
using DorneRa.Domain;

namespace DorneRa.IB.Session;

public sealed partial class OfficialBrokerSessionClient : IBrokerSessionClient, IAsyncDisposable, IBrokerPortfolioClient,
    IBrokerTradingClient, IBrokerOrderClient, IOrderedBrokerMarketClient, IMarketCaptureHealthProvider
{
    private enum FeedKind
    {
        Quote,
        RealtimeBar,
        Trade,
        Depth,
    }
}
