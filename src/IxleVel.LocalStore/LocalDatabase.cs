using IxleVel.LocalStore.Migrations;
using Microsoft.Data.Sqlite;

namespace IxleVel.LocalStore;

/// <summary>
/// The local SQLite store file. Opening it creates the folder and the file when missing and
/// applies any migration the file has not had yet.
/// </summary>
/// <remarks>
/// The repositories are singletons shared by concurrent dashboard requests, and the agent writes
/// the same file. Each thread therefore gets its own open connection: a repository call runs
/// synchronously on one thread, so the transaction it begins and the commands it then creates
/// share one connection, while another request's command never joins that pending transaction;
/// it waits for it instead (WAL journal, busy timeout).
/// </remarks>
public sealed class LocalDatabase : IDisposable
{
    private readonly string _connectionString;
    private readonly ThreadLocal<SqliteConnection> _connections;

    public LocalDatabase(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        var fullPath = Path.GetFullPath(databasePath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);

        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = fullPath,
            Pooling = false, // each thread keeps its connection open; Dispose really closes the file
        }.ToString();
        _connections = new ThreadLocal<SqliteConnection>(Open, trackAllValues: true);

        using (var wal = Connection.CreateCommand())
        {
            wal.CommandText = "PRAGMA journal_mode = WAL;";
            wal.ExecuteNonQuery();
        }
        MigrationRunner.Apply(Connection);
    }

    /// <summary>This thread's open connection to the store.</summary>
    public SqliteConnection Connection => _connections.Value!;

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var busy = connection.CreateCommand();
        busy.CommandText = "PRAGMA busy_timeout = 30000;";
        busy.ExecuteNonQuery();
        return connection;
    }

    public void Dispose()
    {
        foreach (var connection in _connections.Values)
        {
            connection.Dispose();
        }
        _connections.Dispose();
    }
}
