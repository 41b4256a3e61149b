// Stand-in for the EWrapper callback interface of Interactive Brokers' C# client library. Every
// member has an empty default body, so an implementer writes only the callbacks it needs.
namespace IBApi;

/// <summary>
/// Unlike the library's EWrapper, which declares these members without bodies, this interface lets
/// a class skip callbacks. Such a class compiles against this stub but not against the library,
/// where it must implement every member or derive from a class that does.
/// </summary>
public interface EWrapper
{
    void connectAck() { }
    void connectionClosed() { }
    void nextValidId(int orderId) { }
    void managedAccounts(string accountsList) { }
    void currentTime(long time) { }
    /// <summary>id is the request or order id, -1 for connection-wide messages.</summary>
    void error(int id, int errorCode, string errorMsg) { }
    /// <summary>A failure inside the client library (socket or decoding).</summary>
    void error(Exception e) { }

    void tickPrice(int tickerId, int field, double price, TickAttrib attribs) { }
    void tickSize(int tickerId, int field, decimal size) { }
    void tickString(int tickerId, int field, string value) { }
    void tickGeneric(int tickerId, int field, double value) { }
    void realtimeBar(int reqId, long date, double open, double high, double low, double close, decimal volume, decimal WAP, int count) { }
    void tickByTickAllLast(int reqId, int tickType, long time, double price, decimal size, TickAttribLast tickAttribLast, string exchange, string specialConditions) { }
    void updateMktDepth(int tickerId, int position, int operation, int side, double price, decimal size) { }
    void updateMktDepthL2(int tickerId, int position, string marketMaker, int operation, int side, double price, decimal size, bool isSmartDepth) { }

    void symbolSamples(int reqId, ContractDescription[] contractDescriptions) { }
    void contractDetails(int reqId, ContractDetails contractDetails) { }
    void contractDetailsEnd(int reqId) { }
    void marketRule(int marketRuleId, PriceIncrement[] priceIncrements) { }

    void historicalData(int reqId, Bar bar) { }
    void historicalDataEnd(int reqId, string start, string end) { }
    void historicalTicks(int reqId, HistoricalTick[] ticks, bool done) { }
    void historicalTicksBidAsk(int reqId, HistoricalTickBidAsk[] ticks, bool done) { }
    void historicalTicksLast(int reqId, HistoricalTickLast[] ticks, bool done) { }

    void openOrder(int orderId, Contract contract, Order order, OrderState orderState) { }
    void openOrderEnd() { }
    void orderStatus(int orderId, string status, decimal filled, decimal remaining, double avgFillPrice, long permId, int parentId, double lastFillPrice, int clientId, string whyHeld, double mktCapPrice) { }
    void completedOrder(Contract contract, Order order, OrderState orderState) { }
    void completedOrdersEnd() { }
    void execDetails(int reqId, Contract contract, Execution execution) { }
    void execDetailsEnd(int reqId) { }
    void commissionReport(CommissionReport commissionReport) { }

    void position(string account, Contract contract, decimal pos, double avgCost) { }
    void positionEnd() { }
    void updateAccountValue(string key, string value, string currency, string accountName) { }
    void updatePortfolio(Contract contract, decimal position, double marketPrice, double marketValue, double averageCost, double unrealizedPNL, double realizedPNL, string accountName) { }
    void updateAccountTime(string timestamp) { }
    void accountDownloadEnd(string account) { }
    void pnl(int reqId, double dailyPnL, double unrealizedPnL, double realizedPnL) { }
    void pnlSingle(int reqId, decimal pos, double dailyPnL, double unrealizedPnL, double realizedPnL, double value) { }
}
