/*
 * Wraps a SQL Server SqlConnection as an IEtlDatabaseContext, exposing it typed through
 * Connection.
 */
using Microsoft.Data.SqlClient;

namespace Calsafen.ETL.Lib.Ng.DatabaseContexts;

public class SqlServerDatabaseContext : IEtlDatabaseContext
{
    private readonly SqlConnection _connection;
    public SqlServerDatabaseContext(SqlConnection connection)
    {
        _connection = connection;
    }
    /// <summary>
    /// Returns the same instance passed to the constructor.
    /// </summary>
    public SqlConnection Connection => _connection;
}
