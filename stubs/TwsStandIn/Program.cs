// Stand-in for TWS / IB Gateway, console start: dotnet run --project stubs/TwsStandIn -- [--port 7496] [--seed 1] [--always-open]
using TwsStandIn;

var port = 7496;
var seed = 1;
var alwaysOpen = false;
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port" when i + 1 < args.Length: port = int.Parse(args[++i]); break;
        case "--seed" when i + 1 < args.Length: seed = int.Parse(args[++i]); break;
        case "--always-open": alwaysOpen = true; break;
        default:
            Console.Error.WriteLine("usage: TwsStandIn [--port 7496] [--seed 1] [--always-open]");
            return 2;
    }
}

await using var server = new TwsStandInServer(seed, alwaysOpen);
var bound = server.Start(port);
Console.WriteLine($"TWS stand-in listening on 127.0.0.1:{bound}, account {server.Account}, seed {seed}{(alwaysOpen ? ", always open" : "")}. Ctrl+C stops.");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.TrySetResult();
};
AppDomain.CurrentDomain.ProcessExit += (_, _) => stopped.TrySetResult();
await stopped.Task;
return 0;
