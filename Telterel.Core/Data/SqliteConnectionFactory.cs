/*
 * Opens connections to the till's SQLite file. Each call returns a new connection that is already
 * open, so callers can begin a transaction at once; calling Open again on it does nothing.
 */
using Microsoft.Data.Sqlite;

namespace Telterel.Core.Data;

public sealed class SqliteConnectionFactory(string path)
{
    public string Path { get; } = path;

    public SqliteConnection Create()
    {
        var connection = new SqliteConnection($"Data Source={Path}");
        connection.Open();
        return connection;
    }
}
