// Entry of the HTTP stand-in: the vendor API (licensing refused, account cloud kept in memory), the
// update feed and the Cboe delayed-data CSV files, on 127.0.0.1 over HTTPS. README.md beside this
// file lists every endpoint with its method, path, query, body and answers.
//   dotnet run --project stubs/HttpStandIn -- [--port 5443] [--data DIR]
namespace HttpStandIn;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        var port = 5443;
        var data = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorneRa.HttpStandIn");
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--port" when i + 1 < args.Length && int.TryParse(args[i + 1], out var value) && value is >= 0 and <= 65535:
                    port = value;
                    i++;
                    break;
                case "--data" when i + 1 < args.Length:
                    data = args[++i];
                    break;
                default:
                    Console.Error.WriteLine("usage: HttpStandIn [--port N] [--data DIR]");
                    return 2;
            }
        }

        await using var server = await HttpStandInServer.StartAsync(data, port);
        Console.WriteLine($"HTTP stand-in listening on {server.BaseUri}");
        Console.WriteLine($"Certificate (SSL_CERT_FILE): {server.CertificatePath}");
        Console.WriteLine($"Update feed: {Path.Combine(server.DataDirectory, "updates")} at {new Uri(server.BaseUri, "updates/")}");
        Console.WriteLine($"Cboe files: {Path.Combine(server.DataDirectory, "cboe")} at {new Uri(server.BaseUri, HttpStandInServer.CboePath.TrimStart('/') + "/")}");
        await server.WaitForShutdownAsync();
        return 0;
    }
}
