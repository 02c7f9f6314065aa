/*
 * Wraps a SqliteConnection as an IEtlDatabaseContext so callers get the SQLite connection back
 * typed.
 */
using Microsoft.Data.Sqlite;

namespace Calsafen.ETL.Lib.Ng.DatabaseContexts;

public class SqliteDatabaseContext : IEtlDatabaseContext
{
    /// <summary>
    /// Set once in the constructor; null is not rejected.
    /// </summary>
    private readonly SqliteConnection _connection;
    public SqliteDatabaseContext(SqliteConnection connection)
    {
        _connection = connection;
    }
    public SqliteConnection Connection => _connection;
}
