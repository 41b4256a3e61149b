namespace DorneRa.Host;

/// <summary>
/// Runs one typed command a line: the first word names the command, the rest are its arguments.
/// Each command parses, calls the service behind it and prints what it returns.
/// </summary>
public sealed class CommandShell
{
    private readonly TextWriter _output;
    private readonly SortedDictionary<string, (string Help, Func<string[], Task> Run)> _commands = new(StringComparer.OrdinalIgnoreCase);

    public CommandShell(TextWriter output)
    {
        _output = output;
        Add("help", "help: list the commands", _ => { foreach (var command in _commands.Values) _output.WriteLine(command.Help); return Task.CompletedTask; });
    }

    public void Add(string name, string help, Func<string[], Task> run) => _commands[name] = (help, run);

    /// <summary>Runs one line; returns false when the line asks to quit.</summary>
    public async Task<bool> RunAsync(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0) return true;
        if (words[0].Equals("quit", StringComparison.OrdinalIgnoreCase)) return false;
        if (!_commands.TryGetValue(words[0], out var command))
        {
            _output.WriteLine($"Unknown command `{words[0]}`. Type `help` for the commands.");
            return true;
        }
        try { await command.Run(words[1..]); }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            _output.WriteLine($"{words[0]} failed: {failure.Message}");
        }
        return true;
    }
}
