/*
 * Reads SQL Server table names, checks whether a table exists, and streams a table's rows over one
 * connection that is opened on first use. Each query method opens the connection if `_isConnected`
 * is false, builds a command with the `CommandTimeout` applied, and runs it. The row readers
 * return an enumerator over a live command and reader. Those objects are kept in
 * `DisposableReferences` until `Dispose` releases them in reverse order.
 */
using Microsoft.Data.SqlClient;
using Calsafen.ETL.Lib.Database;
using Calsafen.ETL.Lib.Database.Sql;

namespace Calsafen.ETL.Lib.Adapters.Implementation.SqlServer
{
  /// <summary>
  ///   A data reader adapter implementation that reads a SQL Server Table.
  /// </summary>
  public class SqlServerDataReaderAdapter : IDataReaderAdapter, IDisposable
  {
    private readonly SqlConnection Connection;
    /// <summary>
    /// Collects the objects this adapter must release. `Dispose` walks the list backwards, so items
    /// added later are disposed before earlier ones, and an owned connection is disposed last.
    /// </summary>
    private readonly IList<IDisposable> DisposableReferences;
    /// <summary>
    /// False means the query methods must call `OpenAsync` before building a command.
    /// </summary>
    private bool _isConnected;
    /// <summary>
    /// Defaults to zero, which leaves the command timeouts unchanged in most methods.
    /// </summary>
    private TimeSpan _commandTimeout;

    /// <summary>
    /// The adapter creates this connection itself, so it always owns and disposes it. The
    /// connection is opened lazily by the first query.
    /// </summary>
    public SqlServerDataReaderAdapter(
      string connectionString,
      SqlCredential? credentials = null)
    {
      DisposableReferences = new List<IDisposable>();

      Connection = credentials == null
        ? new SqlConnection(connectionString)
        : new SqlConnection(connectionString, credentials);
 
      _isConnected = false;

      DisposableReferences.Add(Connection);
    }

    /// <summary>
    /// The caller's connection is taken as already open, so no query method tries to open it. With
    /// `ownsConnection` false, `Dispose` leaves it open.
    /// </summary>
    public SqlServerDataReaderAdapter(
      SqlConnection connection,
      bool ownsConnection = true)
    {
      DisposableReferences = new List<IDisposable>();
      Connection = connection;
      if (ownsConnection)
      {
        DisposableReferences.Add(connection);
      }
      _isConnected = true;
    }

    /// <summary>
    /// Gets or sets the timeout for SQL commands (e.g., sys.tables query, data fetching). Only positive values are applied.
    /// </summary>
    public TimeSpan CommandTimeout
    {
      get => _commandTimeout;
      set => _commandTimeout = value;
    }

    /// <inheritdoc />
    public async Task<string[]> GetTableNames(CancellationToken cancellationToken = default)
    {
      // A null wildcard adds no filter, so every table name in `sys.tables` is returned.
      return await GetTableNames(null, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<string[]> GetTableNames(
      string? wildcard,
      CancellationToken cancellationToken = default)
    {
      if (!_isConnected)
      {
        await Connection.OpenAsync(cancellationToken)
          .ConfigureAwait(false);
        _isConnected = true;
      }

      await using var command = Connection.CreateCommand();
      // The case-insensitive set merges names that differ only in case. The returned array has no
      // guaranteed order.
      var results = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

      command.CommandText = "select name from sys.tables";
      if (wildcard != null)
      {
        // The wildcard is passed to LIKE as a quoted pattern, so `Cust%` matches every table whose
        // name starts with `Cust`.
        command.CommandText += " where name like " + new SqlValue(wildcard)
          .ToString(Syntax.SqlServer);
      }

      // Apply command timeout if specified
      if (CommandTimeout.TotalSeconds > 0)
      {
        // Fractions are truncated: 90.5 s becomes 90. A timeout of 0.5 s passes the positive check
        // but truncates to 0, which means no limit.
        command.CommandTimeout = Math.Max(0, (int)CommandTimeout.TotalSeconds);
      }
      else
      {
        // Unlike the other query methods, this method forces no limit instead of keeping the
        // command's default.
        command.CommandTimeout = 0; // Unlimited timeout
      }

      await using var reader = await command
        .ExecuteReaderAsync(cancellationToken)
        .ConfigureAwait(false);

      while (await reader.ReadAsync(cancellationToken))
      {
        results.Add(reader.GetString(0));
      }

      return results.ToArray();
    }

    /// <inheritdoc />
    public async Task<bool> TableExists(string tableName, CancellationToken cancellationToken = default)
    {
      if (!_isConnected)
      {
        await Connection.OpenAsync(cancellationToken)
          .ConfigureAwait(false);
        _isConnected = true;
      }

      await using var command = Connection.CreateCommand();
      // The table name is compared as an escaped string literal, so the count is the number of
      // tables with exactly that name.
      command.CommandText = "select count(name) from sys.tables where name = " + Syntax.SqlServer.GetEscapedString(tableName);
      
      if (CommandTimeout.TotalSeconds > 0)
      {
        command.CommandTimeout = (int)CommandTimeout.TotalSeconds;
      }

      await using var reader = await command
        .ExecuteReaderAsync(cancellationToken)
        .ConfigureAwait(false);

      bool isTable = false;
      while (await reader.ReadAsync(cancellationToken))
      {
        // The count query yields one row, and any count above zero means the table exists.
        isTable = (reader.GetInt32(0) > 0);
      }

      return isTable;
    }

    /// <inheritdoc />
    public async Task<IDataRowEnumerator> ReadRows(string tableName, CancellationToken cancellationToken = default)
    {
      if (!_isConnected)
      {
        await Connection.OpenAsync(cancellationToken)
          .ConfigureAwait(false);
        _isConnected = true;
      }

      // The command and reader are not disposed here, because the returned enumerator keeps
      // reading from them after this method returns.
      var command = Connection.CreateCommand();
      command.CommandText = "select * from " + Syntax.SqlServer.GetEscapedName(tableName);

      if (CommandTimeout.TotalSeconds > 0)
      {
        command.CommandTimeout = (int)CommandTimeout.TotalSeconds;
      }

      var reader = await command
        .ExecuteReaderAsync(cancellationToken)
        .ConfigureAwait(false);
      var enumerator = new SqlServerDataRowReaderEnumerator(command, reader, true);


      // Tracking the enumerator and command lets `Dispose` release them even if the caller never
      // does.
      DisposableReferences.Add(enumerator);
      DisposableReferences.Add(command);

      return enumerator;
    }

    /// <inheritdoc />
    public async Task<IDataRowEnumerator> ReadRows(string tableName, int maxNumberOfRows, CancellationToken cancellationToken = default)
    {
      if (!_isConnected)
      {
        await Connection.OpenAsync(cancellationToken)
          .ConfigureAwait(false);
        _isConnected = true;
      }

      var command = Connection.CreateCommand();
      // For example, 100 gives `select TOP 100 * from` followed by the escaped table name.
      command.CommandText = $"select TOP {maxNumberOfRows.ToString()} * from " + Syntax.SqlServer.GetEscapedName(tableName);

      if (CommandTimeout.TotalSeconds > 0)
      {
        command.CommandTimeout = (int)CommandTimeout.TotalSeconds;
      }

      var reader = await command
        .ExecuteReaderAsync(cancellationToken)
        .ConfigureAwait(false);
      var enumerator = new SqlServerDataRowReaderEnumerator(command, reader, true);


      DisposableReferences.Add(command);
      DisposableReferences.Add(reader);
      DisposableReferences.Add(enumerator);

      return enumerator;
    }

    /// <inheritdoc />
    public void Dispose()
    {
      // Reverse order releases the enumerators, readers and commands before the connection they
      // depend on.
      foreach (var disposable in DisposableReferences.Reverse())
      {
        disposable.Dispose();
      }
    }
  }
}
