using Microsoft.Data.Sqlite;

namespace DorneRa.Persistence;

/// <summary>
/// Hands out a command for one of the archive's fixed statements, bound to the caller's connection
/// and transaction. The caller disposes it; SQLite keeps the compiled statement for the connection.
/// </summary>
internal static class SqliteStatementCache
{
    public static SqliteCommand Rent(SqliteConnection connection, SqliteTransaction? transaction, string sql)
        => new(sql, connection, transaction);
}
