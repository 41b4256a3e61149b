// Stand-in for EReader and EReaderSignal of Interactive Brokers' C# client library. Start() reads
// the socket on a background thread and queues each line, signalling; processMsgs(), called on
// the caller's own thread, decodes the queued lines and calls the EWrapper there.
using System.Collections.Concurrent;

namespace IBApi;

public interface EReaderSignal
{
    void issueSignal();
    void waitForSignal();
}

public class EReaderMonitorSignal : EReaderSignal
{
    private readonly object _gate = new();
    private bool _signalled;

    public void issueSignal()
    {
        lock (_gate)
        {
            _signalled = true;
            Monitor.PulseAll(_gate);
        }
    }

    public void waitForSignal()
    {
        lock (_gate)
        {
            while (!_signalled)
                Monitor.Wait(_gate);
            _signalled = false;
        }
    }
}

public class EReader(EClientSocket clientSocket, EReaderSignal signal)
{
    // A null entry marks the end of the connection.
    private readonly ConcurrentQueue<string?> _queue = new();

    public void Start() => new Thread(ReadLoop) { IsBackground = true, Name = "IBApi EReader" }.Start();

    private void ReadLoop()
    {
        try
        {
            // A read failure ends this loop without calling EWrapper.error, unlike the library's
            // EReader, which passes the exception to error while still connected. Here the end of
            // a connection shows up only as connectionClosed.
            while (clientSocket.Reader?.ReadLine() is { } line)
            {
                _queue.Enqueue(line);
                signal.issueSignal();
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
        }
        finally
        {
            _queue.Enqueue(null);
            signal.issueSignal();
        }
    }

    /// <summary>Dispatches every queued message; the last one of a connection is connectionClosed,
    /// after which <see cref="EClientSocket.IsConnected"/> is false.</summary>
    public void processMsgs()
    {
        var w = clientSocket.Wrapper;
        while (_queue.TryDequeue(out var line))
        {
            if (line is null)
            {
                // Here connectionClosed is raised only from processMsgs, on the thread that drains
                // the queue, and only after MarkClosed. The library's eDisconnect calls
                // connectionClosed itself.
                clientSocket.MarkClosed();
                w.connectionClosed();
                continue;
            }

            try
            {
                Dispatch(w, Wire.Decode(line));
            }
            catch (Exception exception)
            {
                w.error(exception);
            }
        }
    }

    private static void Dispatch(EWrapper w, Args a)
    {
        switch (a.Name)
        {
            case "connectAck": w.connectAck(); break;
            case "nextValidId": w.nextValidId(a.I(0)); break;
            case "managedAccounts": w.managedAccounts(a.S(0)); break;
            case "currentTime": w.currentTime(a.L(0)); break;
            case "error": w.error(a.I(0), a.I(1), a.S(2)); break;
            case "tickPrice": w.tickPrice(a.I(0), a.I(1), a.D(2), a.T<TickAttrib>(3)); break;
            case "tickSize": w.tickSize(a.I(0), a.I(1), a.M(2)); break;
            case "tickString": w.tickString(a.I(0), a.I(1), a.S(2)); break;
            case "tickGeneric": w.tickGeneric(a.I(0), a.I(1), a.D(2)); break;
            case "realtimeBar": w.realtimeBar(a.I(0), a.L(1), a.D(2), a.D(3), a.D(4), a.D(5), a.M(6), a.M(7), a.I(8)); break;
            case "tickByTickAllLast": w.tickByTickAllLast(a.I(0), a.I(1), a.L(2), a.D(3), a.M(4), a.T<TickAttribLast>(5), a.S(6), a.S(7)); break;
            case "updateMktDepth": w.updateMktDepth(a.I(0), a.I(1), a.I(2), a.I(3), a.D(4), a.M(5)); break;
            case "updateMktDepthL2": w.updateMktDepthL2(a.I(0), a.I(1), a.S(2), a.I(3), a.I(4), a.D(5), a.M(6), a.B(7)); break;
            case "symbolSamples": w.symbolSamples(a.I(0), a.Array<ContractDescription>(1)); break;
            case "contractDetails": w.contractDetails(a.I(0), a.T<ContractDetails>(1)); break;
            case "contractDetailsEnd": w.contractDetailsEnd(a.I(0)); break;
            case "marketRule": w.marketRule(a.I(0), a.Array<PriceIncrement>(1)); break;
            case "historicalData": w.historicalData(a.I(0), a.T<Bar>(1)); break;
            case "historicalDataEnd": w.historicalDataEnd(a.I(0), a.S(1), a.S(2)); break;
            case "historicalTicks": w.historicalTicks(a.I(0), a.Array<HistoricalTick>(1), a.B(2)); break;
            case "historicalTicksBidAsk": w.historicalTicksBidAsk(a.I(0), a.Array<HistoricalTickBidAsk>(1), a.B(2)); break;
            case "historicalTicksLast": w.historicalTicksLast(a.I(0), a.Array<HistoricalTickLast>(1), a.B(2)); break;
            case "openOrder": w.openOrder(a.I(0), a.T<Contract>(1), a.T<Order>(2), a.T<OrderState>(3)); break;
            case "openOrderEnd": w.openOrderEnd(); break;
            case "orderStatus": w.orderStatus(a.I(0), a.S(1), a.M(2), a.M(3), a.D(4), a.L(5), a.I(6), a.D(7), a.I(8), a.S(9), a.D(10)); break;
            case "completedOrder": w.completedOrder(a.T<Contract>(0), a.T<Order>(1), a.T<OrderState>(2)); break;
            case "completedOrdersEnd": w.completedOrdersEnd(); break;
            case "execDetails": w.execDetails(a.I(0), a.T<Contract>(1), a.T<Execution>(2)); break;
            case "execDetailsEnd": w.execDetailsEnd(a.I(0)); break;
            case "commissionReport": w.commissionReport(a.T<CommissionReport>(0)); break;
            case "position": w.position(a.S(0), a.T<Contract>(1), a.M(2), a.D(3)); break;
            case "positionEnd": w.positionEnd(); break;
            case "updateAccountValue": w.updateAccountValue(a.S(0), a.S(1), a.S(2), a.S(3)); break;
            case "updatePortfolio": w.updatePortfolio(a.T<Contract>(0), a.M(1), a.D(2), a.D(3), a.D(4), a.D(5), a.D(6), a.S(7)); break;
            case "updateAccountTime": w.updateAccountTime(a.S(0)); break;
            case "accountDownloadEnd": w.accountDownloadEnd(a.S(0)); break;
            case "pnl": w.pnl(a.I(0), a.D(1), a.D(2), a.D(3)); break;
            case "pnlSingle": w.pnlSingle(a.I(0), a.M(1), a.D(2), a.D(3), a.D(4), a.D(5)); break;
            default: throw new InvalidDataException($"Unknown message '{a.Name}' from TWS.");
        }
    }
}
