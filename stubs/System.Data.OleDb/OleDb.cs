/*
 * STAND-IN, not the real System.Data.OleDb: the Jet engine that reads Access files runs on Windows
 * only, so builds elsewhere get these few classes in its place. They take the same connection
 * string ("Provider=...;Data Source=<file>") and run the SQL on that file as a read-only SQLite
 * database through Microsoft.Data.Sqlite, so the legacy import runs on .mdb files that tests make
 * as SQLite databases. Only the members Telterel.Sync calls are here.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb;

public sealed class OleDbConnection(string connectionString) : IDisposable
{
    // No pooling, so no handle stays open on the file once the connection is disposed.
    internal SqliteConnection Sqlite { get; } = new(new SqliteConnectionStringBuilder
    {
        DataSource = (string)new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"],
        Mode = SqliteOpenMode.ReadOnly,
        Pooling = false,
    }.ToString());

    public void Open() => Sqlite.Open();

    public void Dispose() => Sqlite.Dispose();
}

public sealed class OleDbCommand(string commandText, OleDbConnection connection) : IDisposable
{
    private readonly SqliteCommand _command = new(commandText, connection.Sqlite);

    public OleDbDataReader ExecuteReader() => new(_command.ExecuteReader());

    public void Dispose() => _command.Dispose();
}

public sealed class OleDbDataReader : IDisposable
{
    private readonly SqliteDataReader _reader;

    internal OleDbDataReader(SqliteDataReader reader) => _reader = reader;

    /// <summary>DBNull for a NULL value, as the real reader gives.</summary>
    public object this[string name] => _reader[name];

    public bool Read() => _reader.Read();

    public void Dispose() => _reader.Dispose();
}
