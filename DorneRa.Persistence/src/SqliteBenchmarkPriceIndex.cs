using System.Globalization;
using DorneRa.Application.Abstractions;
using Microsoft.Data.Sqlite;

namespace DorneRa.Persistence;

/// <summary>
/// Benchmark closes by timestamp for one strategy observation run, kept in a SQLite file of its
/// own under the given directory so that a long replay does not hold them in memory. The first
/// price stored for a timestamp wins; disposing closes and deletes the file.
/// </summary>
public sealed class SqliteBenchmarkPriceIndex : IBenchmarkPriceIndex
{
    private readonly string _path;
    private readonly SqliteConnection _connection;

    public SqliteBenchmarkPriceIndex(string directory)
    {
        Directory.CreateDirectory(directory);
        // A fresh name per index, so concurrent runs never share a file.
        _path = Path.Combine(directory, "benchmark-" + Guid.NewGuid().ToString("N") + ".sqlite");
        _connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _path, Pooling = false }.ToString());
        _connection.Open();
        Execute("CREATE TABLE benchmark_prices(timestamp_ticks INTEGER PRIMARY KEY, price TEXT NOT NULL)");
    }

    /// <summary>Timestamps are keyed by their UTC instant, so offsets do not matter.</summary>
    public void AddFirst(DateTimeOffset timestamp, decimal price) =>
        Execute("INSERT INTO benchmark_prices(timestamp_ticks,price) VALUES($ticks,$price) ON CONFLICT DO NOTHING",
            ("$ticks", timestamp.UtcTicks), ("$price", price.ToString(CultureInfo.InvariantCulture)));

    public decimal? Find(DateTimeOffset timestamp)
    {
        using var command = SqliteStoreFile.Command(_connection,
            "SELECT price FROM benchmark_prices WHERE timestamp_ticks=$ticks", ("$ticks", timestamp.UtcTicks));
        return command.ExecuteScalar() is string price ? decimal.Parse(price, CultureInfo.InvariantCulture) : null;
    }

    public void Reset() => Execute("DELETE FROM benchmark_prices");

    public void Dispose()
    {
        _connection.Dispose();
        File.Delete(_path);
    }

    private void Execute(string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = SqliteStoreFile.Command(_connection, sql, parameters);
        command.ExecuteNonQuery();
    }
}
