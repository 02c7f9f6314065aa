/*
 * Copies rows from a row enumerator into a MariaDB table through MySqlConnector, building or
 * rebuilding the target table from the enumerator's columns before inserting. Write opens the
 * connection lazily and inlines row values as SQL literals in multi-row INSERT text. It starts a
 * new statement every 1000 rows and sends the buffer every 70000 rows, all inside one transaction
 * that is committed at the end. CreateTargetTable asks a reader adapter on the same connection
 * whether the table exists, then either keeps it or drops it before calling CreateTable, which
 * emits the CREATE TABLE statement. Disposal releases the tracked objects in reverse order of
 * registration.
 */
using System.Text;
using Calsafen.ETL.Lib.Database;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Database.SqlServer;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Etl.Debugging;
using MySqlConnector;

namespace Calsafen.ETL.Lib.Adapters.Implementation.MariaDb
{
    /// <summary>
    /// Database adapter for MariaDB / MariaDB database writers.
    /// </summary>
    public class MariaDbDataWriterAdapter : IDataWriterAdapter, IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// Rows per INSERT statement: once a statement holds 1000 rows, Write closes it with a
        /// semicolon and starts another INSERT header in the same command text.
        /// </summary>
        private const int MaximumRowsByBatch = 1000;
        /// <summary>
        /// Rows per round trip: when 70000 rows are buffered (70 statements of 1000 rows), Write
        /// executes the text and starts a fresh buffer.
        /// </summary>
        private const int MaximumRowsByCommand = 70000;

        /// <summary>
        /// Shared with the reader adapter, so the table existence check in CreateTargetTable runs
        /// on this same connection.
        /// </summary>
        private readonly MySqlConnection writerConnection;
        /// <summary>
        /// Objects released on disposal, last added first, so the reader adapter is released before
        /// the connection when both are listed.
        /// </summary>
        private readonly IList<IDisposable> disposables;
        private readonly WritingMode writingMode;
        private readonly IDataReaderAdapter readerAdapter;
        /// <summary>
        /// Records whether this adapter has opened the connection; it is not read from the
        /// connection's state, so a connection closed elsewhere is not reopened.
        /// </summary>
        private bool connectionOpened;
        /// <summary>
        /// Public constructor.
        /// </summary>
        /// <param name="connectionString">Connection string. It depends on the adapter used (eg: for SQLite, the filename path).</param>
        /// <param name="writingMode"></param>
        public MariaDbDataWriterAdapter(string connectionString, WritingMode writingMode = WritingMode.DropExistingTables)
        {
            // This overload creates and always owns its connection, which stays closed until the
            // first Write or CreateTable call opens it.
            this.disposables = new List<IDisposable>();
            this.writerConnection = new MySqlConnection(connectionString);
            this.connectionOpened = false;
            this.disposables.Add(this.writerConnection);
            this.readerAdapter = new MariaDbDataReaderAdapter(this.writerConnection, true);
            this.writingMode = writingMode;
            if (this.readerAdapter is IDisposable disposableReaderAdapter)
            {
                this.disposables.Add(disposableReaderAdapter);
            }
        }
        /// <summary>
        /// Public constructor.
        /// </summary>
        /// <param name="connection">Database connection. If it must be disposed depends on <paramref name="ownsConnection"/>.</param>
        /// <param name="ownsConnection">If <c>true</c> the connection is disposed with object disposal.</param>
        public MariaDbDataWriterAdapter(MySqlConnection connection, bool ownsConnection) : this(connection, WritingMode.DropExistingTables, ownsConnection)
        {
        }
        /// <summary>
        /// Public constructor.
        /// </summary>
        /// <param name="connection">Database connection. If it must be disposed depends on <paramref name="ownsConnection"/>.</param>
        /// <param name="ownsConnection">If <c>true</c> the connection is disposed with object disposal.</param>
        /// <param name="writingMode"></param>
        public MariaDbDataWriterAdapter(MySqlConnection connection, WritingMode writingMode = WritingMode.DropExistingTables, bool ownsConnection = true)
        {
            this.disposables = new List<IDisposable>();
            this.writingMode = writingMode;
            // A supplied connection is taken as already open: Write and CreateTable skip
            // OpenAsync, so the caller must open it before writing.
            this.connectionOpened = true;
            this.writerConnection = connection;
            // When the caller keeps ownership, the connection is left out of this adapter's
            // disposal list.
            if (ownsConnection)
            {
                this.disposables.Add(connection);
            }
            this.readerAdapter = new MariaDbDataReaderAdapter(this.writerConnection, ownsConnection);
            if (this.readerAdapter is IDisposable disposableReaderAdapter)
            {
                this.disposables.Add(disposableReaderAdapter);
            }
        }
        /// <summary>
        /// Prefix to be added to every table name written.
        /// </summary>
        public string? TablePrefix { get; set; }
        public IDebugger? Debugger { get; set; }
        public TimeSpan CommandTimeout { get; set; }
        /// <summary>
        /// A maxRows of zero writes every row; a positive value stops after that many. Every
        /// command this call executes shares one transaction, committed only after the last rows
        /// are sent.
        /// </summary>
        public async Task Write(string tableName, IDataRowEnumerator rowEnumerator, uint maxRows, CancellationToken cancellationToken = default)
        {
            if (!this.connectionOpened)
            {
                await this.writerConnection.OpenAsync(cancellationToken).ConfigureAwait(false);
                this.connectionOpened = true;
            }
            // The prefix is applied first, so the existence check, table creation and INSERT text
            // all use the prefixed name.
            if (!String.IsNullOrEmpty(this.TablePrefix))
            {
                tableName = this.TablePrefix + tableName;
            }

            // Set when the first row is read; it records that the target table has been created,
            // and the check after the loop relies on it when the enumerator is empty.
            var useTransactions = false;
            MySqlTransaction? transaction = null;
            try
            {
                try
                {
                    await using (var command = this.writerConnection.CreateCommand())
                    {
                        if (this.CommandTimeout.TotalSeconds > 0)
                        {
                            command.CommandTimeout = Math.Max(0, (int)this.CommandTimeout.TotalSeconds);
                        }
                        else
                        {
                            command.CommandTimeout = 0;
                        }
                        
                        var rowsPerCommand = 0;
                        var rowsPerBatch = 0;
                        
                        // No column list is given, so values go in the enumerator's column order;
                        // in append mode the existing table must have the same columns in the same
                        // order.
                        var commandHeader = $"INSERT INTO {Syntax.MariaDb.GetEscapedName(tableName)} VALUES";
                        var commandText = new StringBuilder();
                        commandText.AppendLine(commandHeader);
                        var indexRow = 0;
                        while (await rowEnumerator.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            // The limit is checked after ReadAsync, so with maxRows 5 a sixth row
                            // is read from the enumerator but never written.
                            if (maxRows > 0 && indexRow >= maxRows)
                            {
                                break;
                            }
                            // The table is created before any transaction begins, so rolling back
                            // a failed insert does not undo its creation.
                            if (!useTransactions)
                            {
                                useTransactions = true;
                                await this.CreateTargetTable(tableName, rowEnumerator, cancellationToken).ConfigureAwait(false);
                            }
                            if (indexRow == 0 && this.Debugger != null)
                            {
                                await this.Debugger.Log("Reading rows and writing in groups of " + MaximumRowsByBatch, Importance.Technical);
                                foreach (var column in rowEnumerator.Columns)
                                {
                                    await this.Debugger.Log($"\tReading data - {column.ColumnName} - {column.DataType}", Importance.Technical);
                                }
                            }
                            // Trace: rows 1 to 1000 are joined by commas; at row 1001 rowsPerBatch
                            // is 1000, so a semicolon and a new header are written instead and the
                            // counter restarts, reaching 1 after the increments below.
                            if (rowsPerBatch >= MaximumRowsByBatch)
                            {
                                commandText.AppendLine(";");
                                commandText.AppendLine(commandHeader);
                                rowsPerBatch = 0;
                            }
                            else if (rowsPerCommand > 0)
                            {
                                commandText.AppendLine(",");
                            }
                            var row = rowEnumerator.CurrentRow;
                            rowsPerCommand++;
                            rowsPerBatch++;
                            indexRow++;
                            commandText.Append("(");
                            for (var indexColumns = 0; indexColumns < rowEnumerator.Columns.Count; indexColumns++)
                            {
                                var column = rowEnumerator.Columns[indexColumns];
                                if (indexColumns > 0)
                                {
                                    commandText.Append(", ");
                                }

                                // Values are looked up by column name and a null becomes
                                // DBNull.Value; strings take the escaping path, and every other
                                // value is formatted by GetObject.
                                var value = row[column.ColumnName] ?? DBNull.Value;
                                if (value is string sValue)
                                {
                                    commandText.Append(Syntax.MariaDb.GetEscapedString(sValue));
                                }
                                else
                                {
                                    commandText.Append(Syntax.MariaDb.GetObject(value));
                                }
                            }
                            commandText.Append(")");
                            // Until 70000 rows are buffered the loop only keeps appending; at that
                            // count the text is sent now.
                            if (rowsPerCommand < MaximumRowsByCommand)
                            {
                                continue;
                            }
                            // The transaction begins lazily at the first execution and is reused
                            // by every later command of this call.
                            if (transaction == null)
                            {
                                transaction = await this.writerConnection.BeginTransactionAsync(cancellationToken);
                            }
                            command.Transaction = transaction;
                            command.CommandText = commandText.ToString();
                            // Zero removes the time limit for the insert commands and overrides
                            // any value set from CommandTimeout above.
                            command.CommandTimeout = 0;
                            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                            // The buffer restarts with just the header and both counters reset, so
                            // the next row gets no leading comma or semicolon.
                            commandText.Clear();
                            commandText.AppendLine(commandHeader);
                            rowsPerCommand = 0;
                            rowsPerBatch = 0;
                        }
                        // Sends the remainder: 150000 rows, for example, run as two full commands
                        // of 70000 plus this one with 10000.
                        if (rowsPerCommand > 0)
                        {
                            if (transaction == null)
                            {
                                transaction = await this.writerConnection.BeginTransactionAsync(cancellationToken);
                            }
                            command.Transaction = transaction;
                            command.CommandText = commandText.ToString();
                            command.CommandTimeout = 0;
                            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                        }
                    }
                    // When the enumerator yields no rows, the target table is still created,
                    // empty, and no transaction exists to commit.
                    if (!useTransactions)
                    {
                        await this.CreateTargetTable(tableName, rowEnumerator, cancellationToken).ConfigureAwait(false);
                    }
                    if (transaction != null)
                    {
                        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
                catch (MySqlException sqlEx)
                {
                    // Rollback is tried first; the finally throws the wrapping exception even if
                    // rollback fails, replacing that error, and the message carries the driver's
                    // SqlState.
                    try
                    {
                        if (transaction != null)
                        {
                            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        throw new InvalidOperationException(
                            $"Was not possible to populate target table {tableName} due an error thrown by the database connector: {sqlEx.SqlState}",
                            sqlEx);
                    }
                }
                catch (Exception)
                {
                    // Other failures, cancellation included, roll back and rethrow unchanged; the
                    // InvalidOperationException from the handler above is not caught here, because
                    // sibling catch clauses do not handle each other's exceptions.
                    if (transaction != null)
                    {
                        await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                    }
                    throw;
                }
            }
            finally
            {
                // Runs on every path, after either commit or rollback.
                if (transaction != null)
                {
                    await transaction.DisposeAsync().ConfigureAwait(false);
                }
            }
        }
        public Task Write(string tableName, IDataRowEnumerator rowEnumerator, CancellationToken cancellationToken = default)
        {
            // Passing zero as maxRows makes Write copy every row.
            return this.Write(tableName, rowEnumerator, 0, cancellationToken);
        }
        /// <summary>
        /// Builds one CREATE TABLE statement from the table's column definitions, opening the
        /// connection first if this adapter has not. Column clauses are collected first and the
        /// header is inserted at position zero, so the separator check only asks whether the buffer
        /// is empty; with null Columns the parentheses stay empty.
        /// </summary>
        public async Task CreateTable(EtlDataTable table, CancellationToken cancellationToken)
        {
            if (!this.connectionOpened)
            {
                await this.writerConnection.OpenAsync(cancellationToken).ConfigureAwait(false);
                this.connectionOpened = true;
            }
            await using (var command = this.writerConnection.CreateCommand())
            {
                // Unlike Write, a non-positive CommandTimeout leaves the command's default timeout
                // in place.
                if (this.CommandTimeout.TotalSeconds > 0)
                {
                    command.CommandTimeout = (int)this.CommandTimeout.TotalSeconds;
                }
                var sql = new StringBuilder();
                if (table.Columns != null)
                {
                    foreach (var c in table.Columns)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var col = c.ColumnName;
                        // Maps the column's data type to a MariaDB column type name.
                        var colType = Syntax.MariaDb.GetColumnType(c.DataType);
                        if (sql.Length > 0)
                        {
                            sql.Append(", ");
                        }
                        sql.Append($"{Syntax.MariaDb.GetEscapedName(col)} {colType}");
                        if (!c.IsNullable)
                        {
                            sql.Append(" NOT NULL");
                        }
                        if (c.IsAutoIncrement)
                        {
                            sql.Append(" AUTO_INCREMENT");
                        }
                    }
                }
                sql.Insert(0, "CREATE TABLE " + Syntax.MariaDb.GetEscapedName(table.TableName) + " (");
                // Null when Columns is null, so comparing with true also skips the key clause in
                // that case.
                var primaryKeys = table.Columns?.Any(c => c.IsPrimaryKey);
                if (primaryKeys == true)
                {
                    // All primary key columns form one composite PRIMARY KEY, in column order.
                    sql.Append(", PRIMARY KEY (" +
                               new SqlList(table.Columns!.Where(c => c.IsPrimaryKey).Select(c => new SqlColumn(c.ColumnName)).Cast<ISqlToken>())
                                       .ToString(Syntax.MariaDb))
                       .Append(')');
                }

                if (table.Columns != null)
                {
                    // Each unique column gets its own single-column UNIQUE KEY named IX_, then the
                    // upper-cased table name, then eight upper-case hex characters from a new
                    // GUID, e.g. IX_ORDERS_3F9A0C1B for table orders; the random part differs on
                    // every call.
                    var uniqueConstraints = table.Columns.Where(c => c.IsUnique);
                    foreach (var unique in uniqueConstraints)
                    {
                        sql.Append(", UNIQUE KEY " + 
                                   Syntax.MariaDb.GetEscapedName($@"IX_{table.TableName.ToUpper()}_{
                                       Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper()}")
                                   + " (" + 
                                   string.Join(", ", new[] { new SqlColumn(unique.ColumnName) }.Select(c => c.ToString(Syntax.MariaDb))) + ")");
                    }
                }

                sql.Append(")");
                command.CommandText = sql.ToString();
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Called from Write with the already prefixed name; when the table is built, its
        /// definition comes entirely from the enumerator's columns.
        /// </summary>
        private async Task CreateTargetTable(string tableName, IDataRowEnumerator rowEnumerator,
            CancellationToken cancellationToken)
        {
            if (!this.connectionOpened)
            {
                await this.writerConnection.OpenAsync(cancellationToken).ConfigureAwait(false);
                this.connectionOpened = true;
            }
            // With AppendToExistingTables an existing table is reused as is and rows are appended;
            // otherwise it is dropped and rebuilt from the enumerator's columns.
            var exists = await this.readerAdapter.TableExists(tableName, cancellationToken);
            if (exists)
            {
                if (this.writingMode == WritingMode.AppendToExistingTables)
                {
                    return;
                }
                await using (var dropCommand = this.writerConnection.CreateCommand())
                {
                    if (this.CommandTimeout.TotalSeconds > 0)
                    {
                        dropCommand.CommandTimeout = (int)this.CommandTimeout.TotalSeconds;
                    }
                    // The drop runs before the new CREATE TABLE, so existing rows are gone even if
                    // creation or the later inserts fail.
                    dropCommand.CommandText = "DROP TABLE " + Syntax.MariaDb.GetEscapedName(tableName);
                    await dropCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            // The name already carries TablePrefix, and CreateTable uses it as given, so the
            // prefix is not added twice.
            var newTable = new EtlDataTable(tableName, StringComparison.OrdinalIgnoreCase);
            // Copies the enumerator's column definitions, so type, nullability, auto-increment,
            // primary key and unique flags all come from them.
            newTable.Columns.AddRange(rowEnumerator.Columns);
            await this.CreateTable(newTable, cancellationToken).ConfigureAwait(false);
        }
        void IDisposable.Dispose()
        {
            // Enumerable.Reverse walks the list from last to first without changing it, so the
            // reader adapter is disposed before the connection it uses.
            foreach (var disposable in this.disposables.Reverse())
            {
                disposable.Dispose();
            }
        }
        async ValueTask IAsyncDisposable.DisposeAsync()
        {
            foreach (var disposable in this.disposables.Reverse())
            {
                // Uses asynchronous disposal where an entry supports it and falls back to Dispose
                // otherwise, in the same reverse order.
                if (disposable is IAsyncDisposable asyncDisposable)
                {
                    await asyncDisposable.DisposeAsync().ConfigureAwait(false);
                }
                else
                {
                    disposable.Dispose();
                }
            }
        }
    }
}
