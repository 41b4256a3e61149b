// Stand-in for EClientSocket of Interactive Brokers' C# client library: connects to the TWS
// stand-in (stubs/TwsStandIn) and sends each request as one JSON line. Replies come back through
// EReader. Client-side errors (502 cannot connect, 504 not connected) are raised at once on the
// calling thread.
using System.Net.Sockets;
using System.Text;

namespace IBApi;

public class EClientSocket(EWrapper wrapper, EReaderSignal eReaderSignal)
{
    private readonly object _sendGate = new();
    private TcpClient? _tcp;
    private StreamWriter? _writer;
    private volatile bool _connected;

    public EWrapper Wrapper { get; } = wrapper;
    internal EReaderSignal Signal { get; } = eReaderSignal;
    internal StreamReader? Reader { get; private set; }
    public int ServerVersion { get; private set; }
    /// <summary>TWS time at connection, "yyyyMMdd HH:mm:ss UTC".</summary>
    public string ServerTime { get; private set; } = "";
    public int ClientId { get; private set; }

    public bool IsConnected() => _connected;

    /// <summary>Connects and reads the handshake (server version and time). Callbacks such as
    /// nextValidId, managedAccounts or error 326 (client id in use) then arrive through EReader.</summary>
    public void eConnect(string host, int port, int clientId)
    {
        if (_connected)
        {
            Wrapper.error(-1, 501, "Already connected.");
            return;
        }

        var tcp = new TcpClient { NoDelay = true };
        try
        {
            tcp.Connect(host, port);
            var stream = tcp.GetStream();
            var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            var reader = new StreamReader(stream, new UTF8Encoding(false));
            writer.WriteLine(Wire.Encode("hello", clientId));
            stream.ReadTimeout = 5000;
            var reply = Wire.Decode(reader.ReadLine() ?? throw new IOException("Connection closed during the handshake."));
            stream.ReadTimeout = Timeout.Infinite;
            (ServerVersion, ServerTime, ClientId) = (reply.I(0), reply.S(1), clientId);
            (_tcp, _writer, Reader) = (tcp, writer, reader);
            _connected = true;
        }
        catch (Exception exception)
        {
            tcp.Dispose();
            Wrapper.error(-1, 502, $"Couldn't connect to TWS on {host}:{port}: {exception.Message}");
        }
    }

    /// <summary>Closes the socket; the reader then queues connectionClosed.</summary>
    public void eDisconnect()
    {
        _connected = false;
        _tcp?.Dispose();
    }

    internal void MarkClosed()
    {
        _connected = false;
        _tcp?.Dispose();
    }

    public void reqIds(int numIds) => Send("reqIds", numIds);
    public void reqCurrentTime() => Send("reqCurrentTime");
    public void reqManagedAccts() => Send("reqManagedAccts");
    /// <summary>Accepted for compatibility: the stand-in always serves live data (1).</summary>
    public void reqMarketDataType(int marketDataType) => Send("reqMarketDataType", marketDataType);

    public void reqMatchingSymbols(int reqId, string pattern) => Send("reqMatchingSymbols", reqId, pattern);
    public void reqContractDetails(int reqId, Contract contract) => Send("reqContractDetails", reqId, contract);
    public void reqMarketRule(int marketRuleId) => Send("reqMarketRule", marketRuleId);

    public void reqMktData(int tickerId, Contract contract, string genericTickList, bool snapshot, bool regulatorySnapshot, List<TagValue>? mktDataOptions)
        => Send("reqMktData", tickerId, contract, genericTickList, snapshot, regulatorySnapshot);
    public void cancelMktData(int tickerId) => Send("cancelMktData", tickerId);
    public void reqRealTimeBars(int tickerId, Contract contract, int barSize, string whatToShow, bool useRTH, List<TagValue>? realTimeBarsOptions)
        => Send("reqRealTimeBars", tickerId, contract, barSize, whatToShow, useRTH);
    public void cancelRealTimeBars(int tickerId) => Send("cancelRealTimeBars", tickerId);
    /// <summary>tickType "Last" or "AllLast".</summary>
    public void reqTickByTickData(int reqId, Contract contract, string tickType, int numberOfTicks, bool ignoreSize)
        => Send("reqTickByTickData", reqId, contract, tickType, numberOfTicks, ignoreSize);
    public void cancelTickByTickData(int reqId) => Send("cancelTickByTickData", reqId);
    public void reqMktDepth(int tickerId, Contract contract, int numRows, bool isSmartDepth, List<TagValue>? mktDepthOptions)
        => Send("reqMktDepth", tickerId, contract, numRows, isSmartDepth);
    public void cancelMktDepth(int tickerId, bool isSmartDepth) => Send("cancelMktDepth", tickerId, isSmartDepth);

    /// <summary>endDateTime "yyyyMMdd HH:mm:ss zone", "yyyyMMdd-HH:mm:ss" (UTC) or "" for now; durationStr
    /// "N S|D|W|M|Y"; barSizeSetting "N secs|mins|hours", "1 day"; whatToShow TRADES, MIDPOINT, BID, ASK;
    /// formatDate 1 (local text) or 2 (epoch seconds). keepUpToDate is not supported.</summary>
    public void reqHistoricalData(int tickerId, Contract contract, string endDateTime, string durationStr, string barSizeSetting, string whatToShow, int useRTH, int formatDate, bool keepUpToDate, List<TagValue>? chartOptions)
        => Send("reqHistoricalData", tickerId, contract, endDateTime, durationStr, barSizeSetting, whatToShow, useRTH, formatDate);
    public void cancelHistoricalData(int reqId) => Send("cancelHistoricalData", reqId);
    /// <summary>One of startDateTime / endDateTime (same forms as reqHistoricalData); whatToShow
    /// TRADES, BID_ASK or MIDPOINT; at most 1000 ticks.</summary>
    public void reqHistoricalTicks(int reqId, Contract contract, string startDateTime, string endDateTime, int numberOfTicks, string whatToShow, int useRth, bool ignoreSize, List<TagValue>? miscOptions)
        => Send("reqHistoricalTicks", reqId, contract, startDateTime, endDateTime, numberOfTicks, whatToShow, useRth, ignoreSize);

    /// <summary>Places a new order, or modifies the working order that already has this id.</summary>
    public void placeOrder(int id, Contract contract, Order order) => Send("placeOrder", id, contract, order);
    public void cancelOrder(int orderId, string manualOrderCancelTime) => Send("cancelOrder", orderId, manualOrderCancelTime);
    public void reqOpenOrders() => Send("reqOpenOrders");
    public void reqAllOpenOrders() => Send("reqAllOpenOrders");
    public void reqCompletedOrders(bool apiOnly) => Send("reqCompletedOrders", apiOnly);
    public void reqExecutions(int reqId, ExecutionFilter filter) => Send("reqExecutions", reqId, filter);

    public void reqPositions() => Send("reqPositions");
    public void cancelPositions() => Send("cancelPositions");
    public void reqAccountUpdates(bool subscribe, string acctCode) => Send("reqAccountUpdates", subscribe, acctCode);
    public void reqPnL(int reqId, string account, string modelCode) => Send("reqPnL", reqId, account, modelCode);
    public void cancelPnL(int reqId) => Send("cancelPnL", reqId);
    public void reqPnLSingle(int reqId, string account, string modelCode, int conId) => Send("reqPnLSingle", reqId, account, modelCode, conId);
    public void cancelPnLSingle(int reqId) => Send("cancelPnLSingle", reqId);

    private void Send(string name, params object?[] args)
    {
        if (!_connected || _writer is null)
        {
            Wrapper.error(-1, 504, "Not connected");
            return;
        }

        try
        {
            lock (_sendGate)
                _writer.WriteLine(Wire.Encode(name, args));
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
            Wrapper.error(exception);
        }
    }
}
