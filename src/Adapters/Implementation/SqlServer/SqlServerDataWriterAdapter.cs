/*
 * Copies rows from an IDataRowEnumerator into a SQL Server table with SqlBulkCopy, and can also
 * build and run CREATE TABLE statements from an EtlDataTable definition. Every public entry point
 * opens the connection on first use, and the _connectionOpen flag keeps it from being reopened.
 * Write buffers rows in an EtlDataTable and flushes them in batches. Before the first flush,
 * EnsureTargetTable asks a reader adapter that shares the same connection whether the table
 * exists, drops it or keeps it according to the writing mode, and then calls CreateTable. Owned
 * resources are collected in a list and disposed in the reverse of the order they were added.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Text;
using Calsafen.ETL.Lib.Etl.Debugging;
using Microsoft.Data.SqlClient;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Definition.DataTable;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Threading;

namespace Calsafen.ETL.Lib.Adapters.Implementation.SqlServer;

/*
 * SQL Server data writer
 */
public class SqlServerDataWriterAdapter : IDataWriterAdapter, IAsyncDisposable, IDisposable
{
    private readonly SqlConnection _connection;
    /// <summary>
    /// Resources this adapter disposes. Because disposal runs in reverse order, the reader adapter
    /// is released before the connection it shares.
    /// </summary>
    private readonly IList<IDisposable> _disposables;

    private readonly WritingMode _writingMode;
    private readonly IDataReaderAdapter _dataReader;

    // indicator whether the connection is open
    private bool _connectionOpen;

    // table prefix
    private string? _tablePrefix;

    // debugger
    private IDebugger? _debugger;

    // the timeout for each sql command
    private TimeSpan _commandTimeout;

    // sets the max rows per bulk
    private int? _maxRowsPerBulkCopy = null;

    #region PROPERTIES

    /// <summary>
    /// Gets/sets the prefix prepended to the target table names
    /// </summary>
    public string? TablePrefix
    {
        get => _tablePrefix;
        set => _tablePrefix = value;
    }

    public IDebugger? Debugger
    {
        get => _debugger;
        set => _debugger = value;
    }

    public TimeSpan CommandTimeout
    {
        get => _commandTimeout;
        set => _commandTimeout = value;
    }

    public int? MaxRowsPerBulkCopy
    {
        get => _maxRowsPerBulkCopy;
        set => _maxRowsPerBulkCopy = value;
    }

    #endregion

    #region CONSTRUCTOR

    /// <summary>
    /// The connection built here starts closed and is always owned, so it is added to the
    /// disposables and the reader is told it owns the connection.
    /// </summary>
    public SqlServerDataWriterAdapter(string connectionString, SqlCredential? credentials = null, WritingMode writingMode = WritingMode.DropExistingTables)
    {
        _disposables = new List<IDisposable>();
        if (credentials == null)
            _connection = new SqlConnection(connectionString);
        else
            _connection = new SqlConnection(connectionString, credentials);
        _connectionOpen = false;
        _disposables.Add(_connection);

        _dataReader = new SqlServerDataReaderAdapter(_connection, true);
        _writingMode = writingMode;
        if (_dataReader is IDisposable disposable)
        {
            _disposables.Add(disposable);
        }
    }

    public SqlServerDataWriterAdapter(string connectionString, WritingMode writingMode) : this(connectionString, null, writingMode)
    {
    }

    public SqlServerDataWriterAdapter(SqlConnection connection, bool ownsConnection) : this(connection, WritingMode.DropExistingTables, ownsConnection)
    {
    }

    /// <summary>
    /// The passed connection is treated as already open, because _connectionOpen is set to true, so
    /// this class never opens it. When ownsConnection is false, the connection is left out of the
    /// disposables.
    /// </summary>
    public SqlServerDataWriterAdapter(SqlConnection connection, WritingMode writingMode = WritingMode.DropExistingTables, bool ownsConnection = true)
    {
        _disposables = new List<IDisposable>();
        _writingMode = writingMode;
        _connectionOpen = true;
        _connection = connection;
        if (ownsConnection)
        {
            _disposables.Add(connection);
        }

        _dataReader = new SqlServerDataReaderAdapter(_connection, ownsConnection);
        if (_dataReader is IDisposable disposable)
        {
            _disposables.Add(disposable);
        }
    }

    #endregion

    #region IDataWriterAdapter

    public async Task CreateTable(EtlDataTable table, CancellationToken cancellationToken = default)
    {
        if (!_connectionOpen)
        {
            await _connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            _connectionOpen = true;
        }

        await using var command = _connection.CreateCommand();

        // The timeout is applied only when it is positive, and the cast drops fractions: 2.9
        // seconds becomes 2. A zero timeout keeps the provider default.
        if (_commandTimeout.TotalSeconds > 0)
            command.CommandTimeout = (int)_commandTimeout.TotalSeconds;

        var buffer = new StringBuilder();

        foreach (var column in table.Columns)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var columnName = column.ColumnName;
            var typeName = Database.Syntax.SqlServer.GetColumnType(column.DataType);

            // Puts a separator before every column except the first. At this point the buffer
            // holds only column definitions.
            if (buffer.Length > 0)
                buffer.Append(",\n");

            buffer.Append($"{Database.Syntax.SqlServer.GetEscapedName(columnName)} {typeName}");

            if (!column.IsNullable)
                buffer.Append(" NOT NULL");

            if (column.IsAutoIncrement)
                buffer.Append(" IDENTITY(1,1)");
        }

        // Appends the primary key clause with the escaped key column list.
        if (table.Columns?.Any(c => c.IsPrimaryKey) == true)
        {
            // All columns flagged IsPrimaryKey form one composite key, listed in column order.
            buffer.Append(",\n\tPRIMARY KEY (" + new SqlList(table.Columns.Where(c => c.IsPrimaryKey).Select(column =>
                                     new SqlColumn((SqlName)column.ColumnName)).Cast<ISqlToken>())
                                 .ToString(Database.Syntax.SqlServer));
            buffer.Append(')');
        }

        if (table.Columns?.Any(c => c.IsUnique) == true)
        {
            // All IsUnique columns go into a single composite UNIQUE constraint, not one per
            // column. Its name is "UK_", the upper-cased table name, "_" and the first eight
            // characters of a new GUID, so the name differs on every call.
            buffer.Append(",\n\t" + $"CONSTRAINT {Database.Syntax.SqlServer.GetEscapedName("UK_" + table.TableName.ToUpper() +"_" + Guid.NewGuid().ToString("D").Substring(0, 8).ToUpper())} UNIQUE (" + new SqlList(table.Columns.Where(c => c.IsUnique).Select(c =>
                                     new SqlColumn((SqlName)c.ColumnName)).Cast<ISqlToken>())
                                 .ToString(Database.Syntax.SqlServer));
            buffer.Append(")\n");
        }

        // The CREATE TABLE header is inserted only after the body is built, so the separator check
        // above never sees it.
        buffer.Insert(0,
            $"CREATE TABLE {Database.Syntax.SqlServer.GetEscapedName(table.TableName)} (\n");
        buffer.Append(") \n");

        command.CommandText = buffer.ToString();
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task Write(string tableName, IDataRowEnumerator rowEnumerator, uint maxRows, CancellationToken cancellationToken = default)
    {
        // maxRows caps how many rows are read from the enumerator.
        return BulkCopy(tableName, rowEnumerator, maxRows, cancellationToken);
    }

    public Task Write(string tableName, IDataRowEnumerator rowEnumerator, CancellationToken cancellationToken = default)
    {
        // Passing 0 means no row limit; batch size comes only from MaxRowsPerBulkCopy.
        return BulkCopy(tableName, rowEnumerator, 0u, cancellationToken);
    }

    #endregion

    #region IDisposable

    void IDisposable.Dispose()
    {
        // Disposes in reverse of the order the resources were added.
        foreach (var disposable in _disposables.Reverse())
        {
            disposable.Dispose();
        }
    }

    async ValueTask IAsyncDisposable.DisposeAsync()
    {
        foreach (var disposable in _disposables.Reverse())
        {
            // Uses async disposal where a resource supports it and falls back to Dispose
            // otherwise.
            if (disposable is IAsyncDisposable d)
            {
                await d.DisposeAsync().ConfigureAwait(false);
            }
            else
            {
                disposable.Dispose();
            }
        }
    }

    #endregion

    #region METHODS

    /// <summary>
    /// Receives the already-prefixed table name. The table is created from the enumerator's full
    /// column list, including auto-increment columns, which BulkCopy leaves out of its buffer.
    /// </summary>
    private async Task EnsureTargetTable(string tableName, IDataRowEnumerator rowEnumerator, CancellationToken cancellationToken)
    {
        if (!_connectionOpen)
        {
            await _connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            _connectionOpen = true;
        }

        // An existing table is kept only in AppendToExistingTables mode. In any other mode it is
        // dropped and then recreated below.
        if (await _dataReader.TableExists(tableName, cancellationToken))
        {
            if (_writingMode == WritingMode.AppendToExistingTables)
                return;

            await using var command = _connection.CreateCommand();

            if (_commandTimeout.TotalSeconds > 0)
                command.CommandTimeout = (int)_commandTimeout.TotalSeconds;

            command.CommandText = "DROP TABLE " + Database.Syntax.SqlServer.GetEscapedName(tableName);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        var buffer = new EtlDataTable(tableName, StringComparison.OrdinalIgnoreCase);

        buffer.Columns.AddRange(rowEnumerator.Columns);

        await CreateTable(buffer, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Streams rows into batches and ensures the target table once, just before the first flush. It
    /// sends each batch with a fresh SqlBulkCopy and stops after flushing the batch in which the
    /// input ran out.
    /// </summary>
    private async Task BulkCopy(string tableName, IDataRowEnumerator rowEnumerator, uint maxRows, CancellationToken cancellationToken)
	{
		if (!_connectionOpen)
		{
			await _connection.OpenAsync(cancellationToken).ConfigureAwait(false);
			_connectionOpen = true;
		}

        if (!string.IsNullOrEmpty(TablePrefix))
        {
            // The prefix is applied once here, so the drop, the create and the bulk copy
            // destination all use the prefixed name.
            tableName = TablePrefix + tableName;
        }

        try
        {
            var buffer = new EtlDataTable(tableName, StringComparison.OrdinalIgnoreCase);

		    // Identity columns are left out of the buffer because the server generates their
		    // values.
		    foreach (var column in rowEnumerator.Columns.Where(c => !c.IsAutoIncrement))
		    {
			    buffer.Columns.Add(column.Clone());
		    }

            // Defaults to 30000 rows per batch. A value of 1 or less flushes after every row,
            // because the count check that follows can never hold.
            int batchSize = _maxRowsPerBulkCopy ?? 30000;

		    var callCreate = false;
            var cnt = 0;
            // Counts rows against maxRows. With maxRows 3, the checks at read 0, 1 and 2 pass and
            // the fourth check (3 < 3) fails, so three rows are read. When maxRows is 0 the
            // counter is never incremented.
            var read = 0u;
            while (true)
            {
                // maxRows of zero means no limit.
                var hasRow = (maxRows == 0 || read++ < maxRows) && await rowEnumerator.ReadAsync(cancellationToken).ConfigureAwait(false);
                // A row that does not fill the batch continues the loop. A full batch, or an
                // exhausted enumerator, falls through to the flush.
                if (hasRow)
                {
                    var row = buffer.NewRow();
                    foreach (var column in buffer.Columns)
                    {
                        // Values are looked up by name, so every non-identity column of the
                        // enumerator must be present in the current row under the same name.
                        // Dates are coerced into the range of the column's SQL Server type.
                        var value = rowEnumerator.CurrentRow[column.ColumnName];
                        row[column.ColumnName] = value is DateTime date && column.DataType.DbType is DbType.Date or DbType.DateTime or DbType.DateTime2
                            ? date.Coerce(column.DataType.DbType)
                            : value;
                    }

                    buffer.Rows.Add(row);

                    if (buffer.Rows.Count < batchSize)
                        continue;
                }

                // Runs on the first flush even when the input is empty, so the target table is
                // still dropped or created for zero rows.
                if (!callCreate)
                {
                    callCreate = true;

                    await EnsureTargetTable(tableName, rowEnumerator, cancellationToken).ConfigureAwait(false);
                }

                // Each batch gets its own SqlBulkCopy instance on the shared connection.
                using var copy = new SqlBulkCopy(_connection);
                        
                if ( _commandTimeout.TotalSeconds > 0)
                {
                        copy.BulkCopyTimeout = (int)_commandTimeout.TotalSeconds;
                }

                copy.DestinationTableName = Database.Syntax.SqlServer.GetEscapedName(tableName);

                        
                // add column mappings
                copy.ColumnMappings.Clear();
                
                // Maps columns by name. The buffer already excludes auto-increment columns, so
                // this filter changes nothing.
                foreach (var column in buffer.Columns.Where(c => !c.IsAutoIncrement))
                {
                    copy.ColumnMappings.Add(column.ColumnName, column.ColumnName);
                }
                    
                // write to server
                var streamingDataTable = buffer.ToDataTable(false);
                try
                {
                    await copy.WriteToServerAsync(streamingDataTable, cancellationToken).ConfigureAwait(false);

                    // Running total of rows copied, used to report the failing row range.
                    cnt += streamingDataTable.Rows.Count;
                }
                catch (Exception ex)
                {
                    // Logs the failing row range, for example "rows: 30000 - 60000" for the second
                    // batch at the default size. When there is no debugger, a completed task is
                    // awaited instead.
                    await (Debugger?.Log(
                               "Bulk copy failed: rows: " + cnt
                               + " - " + (cnt + streamingDataTable.Rows.Count)
                               + ", error: " + ex.GetBaseException().Message,
                               Importance.Critical) ?? Task.CompletedTask).ConfigureAwait(false);

                    throw new InvalidOperationException("Unable to copy buffer (rows: "
                                                        + cnt + " - " + (cnt + streamingDataTable.Rows.Count) + ")", ex);
                }

                // The buffer is cleared only after a successful copy, so the next batch starts
                // empty.
                buffer.Rows.Clear();

                // Ends the loop after the flush in which the input ran out. If the row count is an
                // exact multiple of the batch size, this last flush sends an empty table.
                if (!hasRow)
                    break;
            }
        }
        catch (SqlException ex)
        {
            // Wraps SQL errors raised outside the inner catch, such as opening, the existence
            // check, drop or create, using only the first error's message. Bulk copy failures are
            // already rethrown as InvalidOperationException and do not reach this catch.
            throw new InvalidOperationException("Unable to write to table " + tableName + ": " + ex.Errors[0].Message, ex);
        }
	}

    #endregion
}
