/*
 * Wraps a MySqlConnector connection as an IEtlDatabaseContext, exposing it typed through
 * Connection.
 */
using MySqlConnector;

namespace Calsafen.ETL.Lib.Ng.DatabaseContexts;

public class MariaDbDatabaseContext : IEtlDatabaseContext
{
    private readonly MySqlConnection _connection;
    /// <summary>
    /// Stores the connection as given, without null checks or opening it.
    /// </summary>
    public MariaDbDatabaseContext(MySqlConnection connection)
    {
        _connection = connection;
    }
    public MySqlConnection Connection => _connection;
}
