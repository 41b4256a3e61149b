// Stand-in for TWS / IB Gateway: listens on 127.0.0.1, speaks the JSON-lines protocol of the IBApi
// stand-in (stubs/IBApi), and answers from the instrument table, the seeded walk and its own
// order book and account. Tests start it in-process with Start(0) and read the bound port.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using IBApi;

namespace TwsStandIn;

/// <summary>
/// Runs a TWS-like endpoint on loopback. Start binds the listener and launches two loops: an accept
/// loop that runs ServeAsync once per connection, and a clock loop. ServeAsync reads a hello line
/// first. It then either refuses a client id already in use with error 326, or registers a Session
/// and sends connectAck, the account and the next order id. Each later line is decoded and
/// dispatched by Handle, and any failure is answered with error 320 or 321 while the connection
/// stays open. Every second the clock loop steps the feeds and the broker for each second not yet
/// processed, but only for the last 11 at most. Sessions, feeds and broker are touched under one
/// lock, and a departing session is passed to their Drop methods.
/// </summary>
public sealed class TwsStandInServer : IDisposable, IAsyncDisposable
{
    public const int ServerVersion = 178;
    private readonly object _gate = new();
    private readonly List<Session> _sessions = [];
    private readonly List<Task> _connections = [];
    private readonly CancellationTokenSource _stop = new();
    private readonly InstrumentTable _table;
    private readonly Feeds _feeds;
    private readonly Broker _broker;
    private TcpListener? _listener;
    private Task _accept = Task.CompletedTask, _clock = Task.CompletedTask;

    /// <param name="seed">Seeds the walks and the paper account number.</param>
    /// <param name="alwaysOpen">Every instrument trades around the clock (hours strings say so too).</param>
    /// <param name="instrumentFile">Defaults to tws-standin-instruments.json beside the program.</param>
    public TwsStandInServer(int seed = 1, bool alwaysOpen = false, string? instrumentFile = null)
    {
        _table = new InstrumentTable(instrumentFile ?? Path.Combine(AppContext.BaseDirectory, "tws-standin-instruments.json"), seed, alwaysOpen, DateTime.UtcNow);
        _feeds = new Feeds();
        _broker = new Broker(_table, seed, () => _sessions);
    }

    /// <summary>The managed paper account, "DU" and seven digits.</summary>
    public string Account => _broker.AccountId;
    public int Port { get; private set; }

    /// <summary>Starts listening on 127.0.0.1 (port 0 picks a free one) and returns the bound port.</summary>
    public int Start(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _accept = AcceptLoopAsync(_listener);
        _clock = ClockLoopAsync();
        return Port;
    }

    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    public async ValueTask DisposeAsync()
    {
        if (_stop.IsCancellationRequested) return;
        _stop.Cancel();
        _listener?.Stop();
        Task[] pending;
        lock (_gate)
        {
            foreach (var session in _sessions) session.Tcp.Dispose();
            pending = [_accept, _clock, .. _connections];
        }

        try { await Task.WhenAll(pending).ConfigureAwait(false); } catch { /* stopping */ }
        _stop.Dispose();
    }

    internal static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false); }
            catch (Exception) when (_stop.IsCancellationRequested) { return; }
            lock (_gate)
            {
                _connections.RemoveAll(task => task.IsCompleted);
                _connections.Add(Task.Run(() => ServeAsync(tcp)));
            }
        }
    }

    private async Task ServeAsync(TcpClient tcp)
    {
        using var _ = tcp;
        tcp.NoDelay = true;
        var stream = tcp.GetStream();
        var reader = new StreamReader(stream, new UTF8Encoding(false));
        var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n" };
        Session? session = null;
        Task writing = Task.CompletedTask;
        try
        {
            var hello = Wire.Decode(await reader.ReadLineAsync(_stop.Token).ConfigureAwait(false) ?? "");
            if (hello.Name != "hello") return;
            session = new Session(tcp, hello.I(0));
            writing = session.WriteAllAsync(writer);
            session.Send("hello", ServerVersion, DateTimeOffset.UtcNow.ToString("yyyyMMdd HH:mm:ss 'UTC'"));
            lock (_gate)
            {
                if (_sessions.Any(other => other.ClientId == session.ClientId))
                {
                    session.Error(-1, 326, "Unable to connect as the client id is already in use. Retry with a unique client id.");
                    session.Complete();
                    session = null;
                }
                else
                {
                    _sessions.Add(session);
                    session.Send("connectAck");
                    session.Send("managedAccounts", _broker.AccountId);
                    session.Send("nextValidId", _broker.NextOrderId(session.ClientId));
                }
            }

            while (session is not null && await reader.ReadLineAsync(_stop.Token).ConfigureAwait(false) is { } line)
            {
                Args request;
                try { request = Wire.Decode(line); }
                catch (Exception exception) { session.Error(-1, 320, $"Error reading request: {exception.Message}"); continue; }
                try { Handle(session, request); }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    session.Error(-1, 321, $"Error validating request:-'{request.Name}' : cause - {exception.Message}");
                }
            }
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException or System.Text.Json.JsonException)
        {
        }
        finally
        {
            if (session is not null)
            {
                lock (_gate)
                {
                    _sessions.Remove(session);
                    _feeds.Drop(session);
                    _broker.Drop(session);
                }

                session.Complete();
            }

            try { await writing.ConfigureAwait(false); } catch (Exception exception) when (exception is IOException or ObjectDisposedException) { }
        }
    }

    /// <summary>Processes each second once, shortly after it starts: market data, fills, account and PnL.</summary>
    private async Task ClockLoopAsync()
    {
        var last = Now();
        while (!_stop.IsCancellationRequested)
        {
            var ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            try { await Task.Delay((int)(1000 - ms % 1000) + 20, _stop.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            var now = Now();
            lock (_gate)
            {
                for (var t = Math.Max(last + 1, now - 10); t <= now; t++)
                {
                    try
                    {
                        _feeds.Step(t);
                        _broker.Step(t);
                    }
                    catch (Exception exception)
                    {
                        Console.Error.WriteLine($"TWS stand-in: second {t} failed: {exception}");
                    }
                }
            }

            last = now;
        }
    }

    private (Instrument Instrument, string Exchange)? Resolve(Session session, int id, Contract contract)
    {
        var matches = _table.Match(contract);
        if (matches.Count == 1) return matches[0];
        session.Error(id, 200, matches.Count == 0
            ? "No security definition has been found for the request"
            : $"The contract description specified for {contract.Symbol} is ambiguous ({matches.Count} contracts).");
        return null;
    }

    private void Handle(Session s, Args a)
    {
        var now = Now();
        switch (a.Name)
        {
            case "reqIds": lock (_gate) s.Send("nextValidId", _broker.NextOrderId(s.ClientId)); return;
            case "reqCurrentTime": s.Send("currentTime", now); return;
            case "reqManagedAccts": s.Send("managedAccounts", _broker.AccountId); return;
            // The request is accepted and ignored here, unlike TWS, which applies the requested
            // market data type (live, frozen or delayed) to later data.
            case "reqMarketDataType": return;
            case "reqMatchingSymbols": s.Send("symbolSamples", a.I(0), _table.Search(a.S(1))); return;
            case "reqContractDetails":
            {
                var matches = _table.Match(a.T<Contract>(1));
                if (matches.Count == 0)
                {
                    s.Error(a.I(0), 200, "No security definition has been found for the request");
                    return;
                }

                foreach (var (instrument, exchange) in matches)
                    s.Send("contractDetails", a.I(0), instrument.Details(exchange, now));
                s.Send("contractDetailsEnd", a.I(0));
                return;
            }
            case "reqMarketRule":
                if (_table.MarketRule(a.I(0)) is { } rule) s.Send("marketRule", a.I(0), rule);
                else s.Error(-1, 321, $"Error validating request:-'reqMarketRule' : cause - unknown market rule {a.I(0)}");
                return;
            case "reqHistoricalData":
                if (Resolve(s, a.I(0), a.T<Contract>(1)) is { } bars) History.Bars(s, a, bars.Instrument, bars.Exchange, now);
                return;
            case "reqHistoricalTicks":
                if (Resolve(s, a.I(0), a.T<Contract>(1)) is { } ticks) History.Ticks(s, a, ticks.Instrument, ticks.Exchange, now);
                return;
            // Nothing is cancelled here, whereas TWS cancels the historical data request named by
            // the id.
            case "cancelHistoricalData": return;
        }

        lock (_gate)
        {
            switch (a.Name)
            {
                case "reqMktData" or "reqRealTimeBars" or "reqTickByTickData" or "reqMktDepth":
                    if (Resolve(s, a.I(0), a.T<Contract>(1)) is { } feed) _feeds.Subscribe(s, a, feed.Instrument, now);
                    return;
                case "cancelMktData" or "cancelRealTimeBars" or "cancelTickByTickData" or "cancelMktDepth":
                    _feeds.Cancel(s, a.Name.Replace("cancel", "req"), a.I(0));
                    return;
                case "placeOrder":
                    if (Resolve(s, a.I(0), a.T<Contract>(1)) is { } resolved) _broker.Place(s, a.I(0), resolved.Instrument, resolved.Exchange, a.T<Order>(2), now);
                    return;
                case "cancelOrder": _broker.Cancel(s, a.I(0), now); return;
                case "reqOpenOrders": _broker.OpenOrders(s, allClients: false); return;
                case "reqAllOpenOrders": _broker.OpenOrders(s, allClients: true); return;
                case "reqCompletedOrders": _broker.CompletedOrders(s); return;
                case "reqExecutions": _broker.Executions(s, a.I(0), a.T<ExecutionFilter>(1)); return;
                case "reqPositions": _broker.Positions(s, now); return;
                case "cancelPositions": s.Positions = false; return;
                case "reqAccountUpdates": _broker.AccountUpdates(s, a.B(0), a.S(1), now); return;
                case "reqPnL": _broker.SubscribePnl(s, a.I(0), a.S(1), null, now); return;
                case "reqPnLSingle": _broker.SubscribePnl(s, a.I(0), a.S(1), a.I(3), now); return;
                case "cancelPnL" or "cancelPnLSingle": _broker.CancelPnl(s, a.I(0)); return;
                default: s.Error(-1, 321, $"Error validating request:-'{a.Name}' : cause - unknown request"); return;
            }
        }
    }
}

/// <summary>One API connection: its client id, subscriptions flags and an ordered outgoing queue.</summary>
internal sealed class Session(TcpClient tcp, int clientId)
{
    private readonly Channel<string> _out = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });

    public TcpClient Tcp { get; } = tcp;
    public int ClientId { get; } = clientId;
    public bool Positions { get; set; }
    public bool AccountUpdates { get; set; }

    public void Send(string name, params object?[] args) => _out.Writer.TryWrite(Wire.Encode(name, args));
    public void Error(int id, int code, string message) => Send("error", id, code, message);
    public void Complete() => _out.Writer.TryComplete();

    public async Task WriteAllAsync(StreamWriter writer)
    {
        await foreach (var line in _out.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            await writer.WriteLineAsync(line).ConfigureAwait(false);
            if (!_out.Reader.TryPeek(out _)) await writer.FlushAsync().ConfigureAwait(false);
        }

        await writer.FlushAsync().ConfigureAwait(false);
    }
}
