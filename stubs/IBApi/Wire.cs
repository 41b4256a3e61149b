// Stand-in for the wire encoding of Interactive Brokers' client library: this stand-in's own
// protocol, one JSON object per line, {"m":"name","a":[arguments...]}, both ways over loopback TCP.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IBApi;

/// <summary>
/// A real TWS or IB Gateway frames each message as a four-byte length followed by null-terminated
/// text fields, so a client using this JSON line encoding cannot talk to either of them.
/// </summary>
internal static class Wire
{
    internal static readonly JsonSerializerOptions Json = new()
    {
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    internal static string Encode(string name, params object?[] args)
        => JsonSerializer.Serialize(new Message { M = name, A = args }, Json);

    internal static Args Decode(string line)
    {
        using var document = JsonDocument.Parse(line);
        var root = document.RootElement;
        return new Args(
            root.GetProperty("m").GetString() ?? "",
            [.. root.GetProperty("a").EnumerateArray().Select(item => item.Clone())]);
    }

    private sealed class Message
    {
        [JsonPropertyName("m")] public string M { get; init; } = "";
        [JsonPropertyName("a")] public object?[] A { get; init; } = [];
    }
}

/// <summary>The positional arguments of one message.</summary>
internal sealed record Args(string Name, JsonElement[] Items)
{
    public int I(int index) => Items[index].GetInt32();
    public long L(int index) => Items[index].GetInt64();
    public double D(int index) => Items[index].ValueKind == JsonValueKind.String
        ? JsonSerializer.Deserialize<double>(Items[index], Wire.Json)
        : Items[index].GetDouble();
    public decimal M(int index) => Items[index].GetDecimal();
    public bool B(int index) => Items[index].GetBoolean();
    public string S(int index) => Items[index].ValueKind == JsonValueKind.Null ? "" : Items[index].GetString() ?? "";
    public T T<T>(int index) where T : new()
        => Items.Length > index ? Items[index].Deserialize<T>(Wire.Json) ?? new T() : new T();
    public T[] Array<T>(int index) => Items[index].Deserialize<T[]>(Wire.Json) ?? [];
}
