using DorneRa.Host;
using TwsStandIn;

namespace DorneRa.Tests.Host;

/// <summary>
/// The start's two classes as a test begins behind the licence gate: a Workstation under a fresh
/// data root and its command shell, with the TWS stand-in started in-process on a free port.
/// </summary>
public sealed class HostFixture : IAsyncDisposable
{
    private readonly StringWriter _output = new();
    private readonly HostSettings _settings;
    // Background work (audio cues, the session scheduler) prints too: writes and reads share a lock.
    private readonly TextWriter _synced;

    private HostFixture(string dataRoot, TwsStandInServer? tws, HostSettings settings, HttpClient? http)
    {
        DataRoot = dataRoot;
        Tws = tws;
        _settings = settings;
        _synced = TextWriter.Synchronized(_output);
        Workstation = new Workstation(dataRoot, settings, _synced, http: http);
        Shell = new CommandShell(_synced);
        Workstation.RegisterCommands(Shell);
    }

    public string DataRoot { get; }
    public TwsStandInServer? Tws { get; }
    public Workstation Workstation { get; private set; }
    public CommandShell Shell { get; private set; }

    public static HostFixture Start(bool withTws = true, string? dataRoot = null, HostSettings? settings = null, HttpClient? http = null)
    {
        dataRoot ??= Path.Combine(Path.GetTempPath(), "dornera-test-" + Guid.NewGuid().ToString("N"));
        TwsStandInServer? tws = null;
        settings ??= new HostSettings();
        if (withTws)
        {
            tws = new TwsStandInServer(seed: 1, alwaysOpen: true, instrumentFile: null);
            settings = settings with { TwsPort = tws.Start(0) };
        }
        return new HostFixture(dataRoot, tws, settings, http);
    }

    /// <summary>Ends the Workstation and starts a new one on the same data root, as a restart does.</summary>
    public async Task RestartAsync()
    {
        await Workstation.DisposeAsync();
        Workstation = new Workstation(DataRoot, _settings, _synced);
        Shell = new CommandShell(_synced);
        Workstation.RegisterCommands(Shell);
    }

    /// <summary>Everything printed so far, by commands and by background work.</summary>
    public string Printed { get { lock (_synced) return _output.ToString(); } }

    /// <summary>Runs one command line and returns what it printed.</summary>
    public async Task<string> RunAsync(string line)
    {
        int start;
        lock (_synced) start = _output.GetStringBuilder().Length;
        await Shell.RunAsync(line);
        lock (_synced) return _output.GetStringBuilder().ToString(start, _output.GetStringBuilder().Length - start);
    }

    /// <summary>Runs a command until its output satisfies the condition or the time runs out.</summary>
    public async Task<string> RunUntilAsync(string line, Func<string, bool> done, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        string text;
        do
        {
            text = await RunAsync(line);
            if (done(text)) return text;
            await Task.Delay(250);
        }
        while (DateTime.UtcNow < deadline);
        return text;
    }

    public async ValueTask DisposeAsync()
    {
        await Workstation.DisposeAsync();
        if (Tws is not null) await Tws.DisposeAsync();
        try { Directory.Delete(DataRoot, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
