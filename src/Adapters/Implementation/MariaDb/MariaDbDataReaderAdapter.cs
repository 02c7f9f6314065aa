/*
 * Reads table names, checks whether a table exists and streams rows from a MariaDB or MySQL
 * database through one MySqlConnection. The connection opens lazily on the first query, and
 * _isOpen records that so it is not opened twice. Each query builds a short-lived command whose
 * timeout comes from CommandTimeout. Metadata queries dispose their command and reader before
 * returning. Row queries instead hand both to an enumerator, which is also recorded in
 * _trackedResources so that Dispose can release it.
 */
using MySqlConnector;
using Calsafen.ETL.Lib.Database;
using Calsafen.ETL.Lib.Database.Sql;
using System.Data.Common;

namespace Calsafen.ETL.Lib.Adapters.Implementation.MariaDb;

public class MariaDbDataReaderAdapter : IDataReaderAdapter, IDisposable
{
    private readonly MySqlConnection _connection;
    /// <summary>
    /// False only when the connection string constructor was used and no query has run yet; each
    /// public query method opens the connection on first use.
    /// </summary>
    private bool _isOpen;
    /// <summary>
    /// Holds what Dispose must release, in the order acquired. The owned connection is added first,
    /// so the reverse walk in Dispose releases it last.
    /// </summary>
    private readonly IList<IDisposable> _trackedResources;
    private TimeSpan _commandTimeout;

    public MariaDbDataReaderAdapter(string connectionString)
    {
        _trackedResources = new List<IDisposable>();

        _connection = new MySqlConnection(connectionString);
        _isOpen = false;
        _trackedResources.Add(_connection);
    }

    /// <summary>
    /// The supplied connection is treated as already open, so it is never opened here. When
    /// ownsConnection is false the caller keeps responsibility for disposing it.
    /// </summary>
    public MariaDbDataReaderAdapter(MySqlConnection connection, bool ownsConnection = true)
    {
        _trackedResources = new List<IDisposable>();

        _connection = connection;
        if (ownsConnection)
        {
            _trackedResources.Add(connection);
        }

        _isOpen = true;
    }

    public TimeSpan CommandTimeout
    {
        get => _commandTimeout;
        set => _commandTimeout = value;
    }

    public async Task<string[]> GetTableNames(CancellationToken cancellationToken = default)
    {
        if (!_isOpen)
        {
            await _connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            _isOpen = true;
        }

        MySqlCommand? command = null;
        try
        {
            command = _connection.CreateCommand();

            // Names that differ only in case are collapsed into one entry, and the array order
            // follows the set rather than the server's order.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The server returns the name in column 0 and the table type in column 1, so views are
            // listed along with base tables.
            command.CommandText = "SHOW FULL TABLES";

            if (CommandTimeout.TotalSeconds > 0)
            {
                // Only whole seconds are used. For example, 90.7 s becomes 90, while 0.5 s passes
                // the test but casts to 0, which MySqlConnector treats as no limit.
                command.CommandTimeout = Math.Max(0, (int)CommandTimeout.TotalSeconds);
            }
            else
            {
                // A zero or negative CommandTimeout becomes 0, which MySqlConnector treats as no
                // limit rather than using its default.
                command.CommandTimeout = 0;
            }

            MySqlDataReader? reader = null;
            try
            {
                reader = await command
                    .ExecuteReaderAsync(cancellationToken)
                    .ConfigureAwait(false);

                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    names.Add(reader.GetString(0));
                }

                return names.ToArray();
            }
            finally
            {
                if (reader is not null)
                {
                    await reader.DisposeAsync().ConfigureAwait(false);
                }
            }
        }
        finally
        {
            if (command is not null)
            {
                await command.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    public async Task<string[]> GetTableNames(string wildcard, CancellationToken cancellationToken = default)
    {
        if (!_isOpen)
        {
            await _connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            _isOpen = true;
        }

        MySqlCommand? command = null;
        try
        {
            command = _connection.CreateCommand();

            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            command.CommandText = "SHOW FULL TABLES";
            // A null wildcard lists every table. Otherwise the value is sent as a parameter and
            // matched with LIKE, so '%' and '_' in it act as patterns.
            if (wildcard != null)
            {
                command.CommandText = command.CommandText + " LIKE @wildcard";
                command.Parameters.AddWithValue("@wildcard", wildcard);
            }

            if (CommandTimeout.TotalSeconds > 0)
            {
                command.CommandTimeout = Math.Max(0, (int)CommandTimeout.TotalSeconds);
            }
            else
            {
                command.CommandTimeout = 0;
            }

            MySqlDataReader? reader = null;
            try
            {
                reader = await command
                    .ExecuteReaderAsync(cancellationToken)
                    .ConfigureAwait(false);

                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    names.Add(reader.GetString(0));
                }

                return names.ToArray();
            }
            finally
            {
                if (reader is not null)
                {
                    await reader.DisposeAsync().ConfigureAwait(false);
                }
            }
        }
        finally
        {
            if (command is not null)
            {
                await command.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    public async Task<bool> TableExists(string tableName, CancellationToken cancellationToken = default)
    {
        if (!_isOpen)
        {
            await _connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            _isOpen = true;
        }

        MySqlCommand? command = null;
        try
        {
            command = _connection.CreateCommand();
            // A parameter, since SHOW TABLES LIKE takes no N'' literal.
            command.CommandText = "SHOW TABLES LIKE @tableName";
            command.Parameters.AddWithValue("@tableName", tableName);

            // Unlike GetTableNames, a timeout that is not positive leaves the command's own
            // default in place instead of forcing 0.
            if (CommandTimeout.TotalSeconds > 0)
            {
                command.CommandTimeout = (int)CommandTimeout.TotalSeconds;
            }

            MySqlDataReader? reader = null;
            try
            {
                reader = await command
                    .ExecuteReaderAsync(cancellationToken)
                    .ConfigureAwait(false);

                // LIKE takes '_' and '%' as wildcards, so only a row naming the table itself is a
                // match.
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // The comparison ignores case. For example, the pattern "a_b" can also return
                    // "axb", which is rejected here, while "A_B" is accepted.
                    if (string.Equals(reader.GetString(0), tableName, StringComparison.OrdinalIgnoreCase))
                        return true;
                }

                return false;
            }
            finally
            {
                if (reader is not null)
                {
                    await reader.DisposeAsync().ConfigureAwait(false);
                }
            }
        }
        finally
        {
            if (command is not null)
            {
                await command.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    public async Task<IDataRowEnumerator> ReadRows(string tableName, CancellationToken cancellationToken = default)
    {
        if (!_isOpen)
        {
            await _connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            _isOpen = true;
        }

        // The command and reader are not disposed here, because the returned enumerator keeps
        // reading from them after this method returns.
        MySqlCommand command = _connection.CreateCommand();
        // The table name goes through the MariaDB escaping helper, since an identifier cannot be
        // passed as a parameter.
        command.CommandText = $"SELECT * FROM " + Syntax.MariaDb.GetEscapedName(tableName);

        if (CommandTimeout.TotalSeconds > 0)
        {
            command.CommandTimeout = (int)CommandTimeout.TotalSeconds;
        }

        MySqlDataReader reader = await command
            .ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);

        // Because a MySqlConnection allows only one active data reader, callers must dispose this
        // enumerator before running another query on the same adapter.
        var enumerator = new MariaDbDataRowReaderEnumerator(command, reader, ownsObjects: true);
        // Recording the enumerator lets adapter disposal close the reader even if the caller never
        // disposes it.
        _trackedResources.Add(enumerator);

        return enumerator;
    }

    public async Task<IDataRowEnumerator> ReadRows(string tableName, int maxNumberOfRows, CancellationToken cancellationToken = default)
    {
        if (!_isOpen)
        {
            await _connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            _isOpen = true;
        }

        MySqlCommand command = _connection.CreateCommand();
        // The limit is appended as integer text, so maxNumberOfRows = 100 ends the query with "
        // LIMIT 100".
        command.CommandText = $"SELECT * FROM " + Syntax.MariaDb.GetEscapedName(tableName) + $" LIMIT " + maxNumberOfRows;

        if (CommandTimeout.TotalSeconds > 0)
        {
            command.CommandTimeout = (int)CommandTimeout.TotalSeconds;
        }

        MySqlDataReader reader = await command
            .ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);

        var enumerator = new MariaDbDataRowReaderEnumerator(command, reader, ownsObjects: true);
        // This overload records the command and reader as well as the enumerator, so adapter
        // disposal calls Dispose on each of them.
        _trackedResources.Add(command);
        _trackedResources.Add(reader);
        _trackedResources.Add(enumerator);

        return enumerator;
    }

    public void Dispose()
    {
        // The reverse order releases readers and enumerators before the connection they depend on.
        // The list is never cleared, so a second Dispose calls Dispose on every resource again.
        foreach (var resource in _trackedResources.Reverse())
        {
            resource.Dispose();
        }
    }
}
