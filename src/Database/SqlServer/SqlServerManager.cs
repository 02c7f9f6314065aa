/*
 * Runs SQL Server statements for the ETL library over one SqlConnection. Table, view and column
 * names go into the SQL text through Syntax.SqlServer escaping, and values go in as parameters.
 * The manager tracks one sandbox transaction at a time in currentTransaction, guarded by a
 * one-slot semaphore: BeginTransaction takes the slot and ReleaseTransaction gives it back.
 * Commands made through CreateCommand join that transaction. InsertRow and
 * CreateTable(EtlDataTable) take an optional transaction; when given none they begin one, commit
 * it themselves, and return the caller's transaction or null. Queries come back as a
 * SqlServerDataRowEnumerator that owns the open reader and its command.
 */
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Types;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Etl.Debugging;
using Calsafen.ETL.Lib.Adapters;
using static Calsafen.ETL.Lib.Database.IDatabaseManager;
using System.Text;
using System.Data.SqlTypes;

namespace Calsafen.ETL.Lib.Database.SqlServer;

public partial class SqlServerManager : IDisposable, IDatabaseManager<SqlServerSandboxTransaction, SqlCommand>, IDatabaseManager
{
    /// <summary>
    /// A fixed value; the statements below call Syntax.SqlServer directly rather than going through
    /// this property.
    /// </summary>
    public Syntax Syntax => Syntax.SqlServer;
    
    /// <summary>
    /// Adds the ETL row id as an int identity column seeded at 1 and stepping by 1, only when
    /// ColumnExists reports it missing, so a second call does nothing.
    /// </summary>
    public async Task EnsureRowId(string tableName)
    {
        if (await ColumnExists(tableName, DatabaseManager.EtlRowId))
            return;
        
        // CreateCommand attaches the open sandbox transaction, if any, so the ALTER runs inside
        // it.
        using var cmd = CreateCommand();
        cmd.CommandText =
            $"alter table {Syntax.SqlServer.GetEscapedName(new SqlName(tableName))} add {Syntax.SqlServer.GetEscapedName(new SqlName(DatabaseManager.EtlRowId))} int identity(1, 1)";
        await cmd.ExecuteNonQueryAsync();
    }


    /// <summary>
    /// Creates the table from the rows of the SELECT statement (SELECT ... INTO). Each statement
    /// runs alone, joining the open sandbox transaction if there is one.
    /// </summary>
    public async Task CreateTable(string tableName, string sqlStatement)
        => await ExecuteNonQueryAsync($"SELECT * INTO {Syntax.SqlServer.GetEscapedName(new SqlName(tableName))} FROM ({sqlStatement}) AS {Syntax.SqlServer.GetEscapedName(new SqlName("source"))}");

    public async Task CreateView(string viewName, string sqlStatement)
        => await CreateViewAsync(viewName, sqlStatement);

    /// <summary>
    /// Inserts the rows of the SELECT statement into the named columns of the table.
    /// </summary>
    public async Task InsertInto(string tableName, IReadOnlyList<string> columns, string sqlStatement)
        => await ExecuteNonQueryAsync($"INSERT INTO {Syntax.SqlServer.GetEscapedName(new SqlName(tableName))} ({string.Join(", ", columns.Select(c => Syntax.SqlServer.GetEscapedName(new SqlName(c))))}) {sqlStatement}");

    /// <summary>
    /// Casts the first column of the first row straight to T. A null or DBNull result gives the
    /// default of T.
    /// </summary>
    public async Task<T> ExecuteScalarAsync<T>(string query, CancellationToken cancellationToken = default)
    {
        // The command is built straight on the connection with no Transaction set, unlike commands
        // from CreateCommand.
        await using var cmd = new SqlCommand(query, sqlConnection);
        var result = await cmd.ExecuteScalarAsync(cancellationToken);
        // The cast unboxes, so T must be the exact CLR type the server returns. A COUNT(*) comes
        // back as int, so asking for long throws InvalidCastException.
        return result is null or DBNull ? default! : (T)result;
    }

    public async Task ExecuteNonQueryAsync(string query, CancellationToken cancellationToken = default)
    {
        using var cmd = sqlConnection.CreateCommand();
        // Joining currentTransaction lets the statement run while a sandbox transaction is open on
        // the shared connection.
        cmd.Transaction = currentTransaction?.AsSqlServerTransaction();
        cmd.CommandText = query;
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Empties the two bookkeeping tables that exist but keeps their structure. The context
    /// argument is not used.
    /// </summary>
    public async Task Cleanup(INamingConventions context, CancellationToken cancellationToken = default)
    {
        // OBJECT_ID with type 'U' checks only user tables, so each DELETE runs only when its table
        // exists, and a missing table does not fail the batch.
        var cmd = CreateCommand();
        cmd.CommandText =
            $"""
             if object_id({Syntax.SqlServer.GetEscapedString(Constants.Names.SchemaVersionsTableName)}, 'U') is not null delete from {Syntax.SqlServer.GetEscapedName(new SqlName(Constants.Names.SchemaVersionsTableName))};
             if object_id({Syntax.SqlServer.GetEscapedString(Constants.Names.RuleIntegrityCheckCacheTableName)}, 'U') is not null delete from {Syntax.SqlServer.GetEscapedName(new SqlName(Constants.Names.RuleIntegrityCheckCacheTableName))};
             """;
        await cmd.ExecuteNonQueryAsync();
    }

    async Task<ISandboxTransaction> IDatabaseManager.BeginTransaction(CancellationToken cancellationToken)
        => await BeginTransaction(cancellationToken);

    async Task<SqlServerSandboxTransaction> IDatabaseManager<SqlServerSandboxTransaction, SqlCommand>.BeginTransaction(
        CancellationToken cancellationToken)
        => await BeginTransaction(cancellationToken);

    /// <summary>
    /// The semaphore has one slot, so a second caller waits here until ReleaseTransaction frees it.
    /// The slot stays taken after this method returns.
    /// </summary>
    public async Task<SqlServerSandboxTransaction> BeginTransaction(CancellationToken cancellationToken = default)
    {
        var locked = false;
        try
        {
            await transactionLock.WaitAsync(cancellationToken);
            locked = true;
            // The new transaction becomes currentTransaction, which every command from
            // CreateCommand then joins.
            currentTransaction = new SqlServerSandboxTransaction(this, await sqlConnection.BeginTransactionAsync(cancellationToken));
            return currentTransaction;
        }
        catch (OperationCanceledException)
        {
            // Callers get null instead of an exception on cancellation and must check for it. A
            // lock taken before the cancellation is given back.
            if (locked)
            {
                transactionLock.Release();
            }

            return null!;
        }
        catch (Exception e)
        {
            // The lock taken above is given back, so the next caller does not wait for ever.
            transactionLock.Release();
            throw new DatabaseOperationException("Unable to begin transaction", e);
        }
    }

    /// <summary>
    /// The null check makes repeat calls harmless. Without it, a second Release on a semaphore
    /// whose maximum is 1 would throw SemaphoreFullException.
    /// </summary>
    internal void ReleaseTransaction()
    {
        if (currentTransaction == null)
        {
            return;
        }

        currentTransaction = null;
        transactionLock.Release();
    }

    public async Task RenameTable(string table, string newName, CancellationToken cancellationToken = default)
    {
        var cmd = CreateCommand();
        // sp_rename gets both names as parameter values, so neither is spliced into the SQL text.
        // The new name is used exactly as given.
        cmd.CommandText = "EXEC sp_rename @table, @newName";
        cmd.Parameters.AddWithValue("@table", (object?)table ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@newName", (object?)newName ?? DBNull.Value);
        cmd.CommandType = CommandType.Text;
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task RemoveObject(string tableOrViewName, CancellationToken cancellationToken = default)
    {
        var cmd = CreateCommand();
        // Both DROPs run, and each is a no-op when no object of its kind has that name. Whichever
        // of a view or a table exists is removed.
        cmd.CommandText =
            $"""
             drop view if exists {Syntax.SqlServer.GetEscapedName(new SqlName(tableOrViewName))};
             drop table if exists {Syntax.SqlServer.GetEscapedName(new SqlName(tableOrViewName))};
             """;
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Runs on the manager's connection, inside the open sandbox transaction if there is one.
    /// </summary>
    public async Task<string[]> GetPrimaryKeys(string tableName, CancellationToken cancellationToken = default)
    {
        try
        {
            var cmd = CreateCommand();
            cmd.CommandText =
                $"""
                 select COL_NAME(object_id(@tableName, 'U'), column_id) as col_name
                 from sys.key_constraints k 
                   inner join sys.index_columns i on k.parent_object_id = i.object_id and k.unique_index_id = i.index_id
                 where k.type = 'PK' and k.parent_object_id = object_id(@tableName, 'U') order by i.column_id
                 """;
            cmd.Parameters.AddWithValue("@tableName", (object?)tableName ?? DBNull.Value);
            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            return await reader.ReadAllAsync(cancellationToken);
        }
        catch (TaskCanceledException)
        {
            return null!;
        }
    }

    public async Task<bool> ColumnExists(string tableName, string columnName)
    {
        var cmd = CreateCommand();
        // COL_LENGTH is NULL when either the table or the column is missing, so both cases give
        // false. SELECT 1 comes back as a boxed int, which the cast below relies on.
        cmd.CommandText = "IF COL_LENGTH(@tableName, @columnName) IS NOT NULL SELECT 1 ELSE SELECT 0";
        cmd.Parameters.AddWithValue("@columnName", (object?)columnName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@tableName", (object?)tableName ?? DBNull.Value);
        return (int)(await cmd.ExecuteScalarAsync())! == 1;
    }


    public async Task<string[]> GetColumnNames(string tableName, CancellationToken cancellationToken = default)
    {
        try
        {
            var cmd = CreateCommand();
            // TOP 0 returns no rows but the full column metadata. The names come back in table
            // column order.
            cmd.CommandText = $"select top 0 * from {Syntax.SqlServer.GetEscapedName(new SqlName(tableName))};";
            await using var reader = await cmd.ExecuteReaderAsync(CommandBehavior.KeyInfo, cancellationToken);

            var columns = await reader.GetColumnSchemaAsync(cancellationToken);
            return columns.Select(x => x.ColumnName).ToArray();
        }
        catch (TaskCanceledException)
        {
            return null!;
        }
    }


    public Task<string[]> GetTableNames(CancellationToken cancellationToken = default)
        => GetTableNames(null, cancellationToken);

    public async Task<string[]> GetTableNames(string? wildcard, CancellationToken cancellationToken = default)
    {
        try
        {
            var cmd = CreateCommand();

            // UNION also removes duplicate rows. table_kind is 0 for tables and 1 for views. Rows
            // are sorted by the plain name, for example "Orders", the form the steps name tables by.
            cmd.CommandText = wildcard is null
                ? $"""
                   SELECT [name],
                          schema_name(schema_id),
                          [name],
                          0 'table_kind'
                   FROM sys.tables
                   union
                   SELECT [name],
                          schema_name(schema_id),
                          [name],
                          1 'table_kind'
                   FROM sys.views
                   order by 1
                   """
                : $"""
                   SELECT [name],
                          schema_name(schema_id),
                          [name] ,
                          0 'table_kind'
                   FROM sys.tables
                   where [name] like @wildcard
                   union
                   SELECT [name],
                          schema_name(schema_id),
                          [name],
                          1 'table_kind'
                   FROM sys.views
                   where [name] like @wildcard
                   order by 1
                   """;
            if (wildcard is not null)
            {
                // The value is a LIKE pattern matched against the plain name, e.g. "Ord%" matches
                // "Orders" and "OrderLines". It is passed as a parameter, not spliced in.
                cmd.Parameters.AddWithValue("@wildcard", wildcard);
            }

            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            return await reader.ReadAllAsync(cancellationToken: cancellationToken);
        }
        catch (TaskCanceledException)
        {
            return null!;
        }
    }

    /// <summary>
    /// Copies the rows through SELECT ... INTO, which creates the target table. A negative take
    /// means no limit.
    /// </summary>
    public Task CopyTable(string sourceTable, string to, string? whereFilter = null,
        string[]? columns = null, string[]? orderBy = null, bool orderDescending = false, int take = -1,
        CancellationToken cancellationToken = default)
        => ExecuteSandBoxTransactionAsync(sourceTable, cancellationToken, to, whereFilter, orderBy, orderDescending, take, columns);

    /// <summary>
    /// The casts need SQL Server types; a command or transaction of another provider throws
    /// InvalidCastException here.
    /// </summary>
    async Task<(IDbCommand, ISandboxTransaction)> IDatabaseManager.InsertRow(EtlDataTable table, EtlDataRow data,
        IDbCommand? command, ISandboxTransaction? transaction, CancellationToken cancellationToken)
        => await InsertRow(table, data, (SqlCommand)command, (SqlServerSandboxTransaction)transaction, cancellationToken);

    async Task<ISandboxTransaction?> IDatabaseManager.InsertRow(string targetTableName,
        IReadOnlyDictionary<string, object> row, ISandboxTransaction? transaction, CancellationToken cancellationToken)
        => await InsertRow(targetTableName, row, (SqlServerSandboxTransaction?)transaction, cancellationToken);

    /// <summary>
    /// On the first call pass a null command. The prepared command and the transaction it returns
    /// are meant to be passed back for each later row, so the INSERT is built and prepared once.
    /// AcquireLockAsync is held for the whole call.
    /// </summary>
    public async Task<(SqlCommand, SqlServerSandboxTransaction)> InsertRow(EtlDataTable table, EtlDataRow data,
        SqlCommand? command, SqlServerSandboxTransaction? transaction,
        CancellationToken cancellationToken = default)
    {
        await using var _ = await sqlConnection.AcquireLockAsync(cancellationToken);

        var sqlName = Syntax.SqlServer.GetEscapedName(new SqlName(table.TableName));

        if (command == null)
        {
            // The INSERT has no column list, so values bind by position: parameter i must match
            // column i of the table. For columns Id and Name the text is INSERT INTO <escaped
            // name> VALUES(@Id, @Name).
            command = new SqlCommand($"INSERT INTO {sqlName} VALUES(@{string.Join(", @", table.Columns.Select(c => c.ColumnName))})", sqlConnection);
            // Prepare wants each parameter typed, sized (-1 is MAX) and, for a decimal, given the
            // column's precision and scale.
            foreach (var column in table.Columns)
            {
                var parameter = command.Parameters.Add("@" + column.ColumnName, Syntax.SqlServer.GetRealColumnType(column.DataType), -1);
                // Only a two-entry DbLength sets precision and scale, e.g. [18, 2] gives
                // decimal(18,2); other lengths keep the parameter's defaults.
                if (parameter.SqlDbType == SqlDbType.Decimal && column.DataType.DbLength.Length == 2)
                    (parameter.Precision, parameter.Scale) = ((byte)column.DataType.DbLength[0], (byte)column.DataType.DbLength[1]);
            }

            command.Prepare();
        }

        // A transaction begun here is not committed in this method. It goes back to the caller,
        // still holding the manager's transaction slot, until the caller commits or disposes it.
        var tx = transaction ?? await BeginTransaction(cancellationToken);
        if (tx.IsTransactionInProgress)
        {
            command.Transaction = tx.AsSqlServerTransaction();
        }

        for (var i = 0; i < table.Columns.Count; i++)
        {
            var typ = command.Parameters[i].SqlDbType;
            var k = table.Columns[i];
            var v = data[i];

            // A null value is sent as DBNull; the column's nullability decides on the server
            // whether the insert succeeds.
            if (v is null)
            {
                command.Parameters[i].Value = DBNull.Value;
                continue;
            }

            try
            {
                switch (typ)
                {
                    case SqlDbType.SmallMoney:
                    case SqlDbType.Money:
                    case SqlDbType.Decimal:
                        // SmallMoney gets its decimal wrapped in SqlDecimal, while Money and
                        // Decimal take a plain decimal. Convert.ToDecimal also parses strings,
                        // e.g. "12.50" becomes 12.50m under the current culture.
                        if (typ == SqlDbType.SmallMoney)
                        {
                            command.Parameters[i].Value = new SqlDecimal(Convert.ToDecimal(v));
                        }
                        else
                        {
                            command.Parameters[i].Value = Convert.ToDecimal(v);
                        }

                        break;

                    default:
                        // Other values are passed as they are. SqlClient converts them when the
                        // command runs, so a bad value fails at ExecuteNonQueryAsync, outside this
                        // catch.
                        command.Parameters[i].Value = v;
                        break;
                }
            }
            catch (Exception e)
            {
                // Naming the value and the column points the caller at the failing cell.
                throw new DatabaseOperationException($"Unable to convert value '{v}' for column '{k.ColumnName}'", e);
            }
        }

        await command.ExecuteNonQueryAsync(cancellationToken);

        return (command, tx);
    }

    /// <summary>
    /// Only the enumerator's column list is used; no rows are read from it or inserted. The CREATE
    /// runs with no transaction attached and with the long timeout.
    /// </summary>
    public async Task<EtlDataTable> CreateTable(string tableName, IDataRowEnumerator rowEnumerator,
        CancellationToken cancellationToken = default)
    {
        var dataTable = new EtlDataTable(tableName);
        foreach (var col in rowEnumerator.Columns)
        {
            dataTable.AddColumn(col);
        }

        using var _ = await sqlConnection.AcquireLockAsync(cancellationToken);
        // A cancellation noticed after the lock is taken returns null without creating anything.
        if (cancellationToken.IsCancellationRequested)
        {
            return null!;
        }

        using var cmd = new SqlCommand(ISandboxTransaction.CreateTableStatement(Syntax.SqlServer, dataTable),
            sqlConnection) {CommandTimeout = Constants.Numeric.LongTimout};
        await cmd.ExecuteNonQueryAsync(cancellationToken);
        return dataTable;
    }

    async Task<ISandboxTransaction?> IDatabaseManager.CreateTable(EtlDataTable dataTable,
        ISandboxTransaction? transaction, CancellationToken cancellationToken)
        => await CreateTable(dataTable, (SqlServerSandboxTransaction?)transaction, cancellationToken);

    public async Task CreateTable(EtlDataTable dataTable, CancellationToken cancellationToken = default)
        => await CreateTable(dataTable, null, cancellationToken);

    public async Task<SqlServerSandboxTransaction?> CreateTable(EtlDataTable dataTable,
        SqlServerSandboxTransaction? transaction = null,
        CancellationToken cancellationToken = default)
    {
        await using var _ = await sqlConnection.AcquireLockAsync(cancellationToken);
        if (cancellationToken.IsCancellationRequested)
        {
            return null!;
        }

        // This records whether the caller owns the transaction: a passed-in one is left open and
        // returned, while one begun here is committed before returning null.
        var transactionInFlight = transaction != null;
        transaction ??= await BeginTransaction(cancellationToken);

        await using var cmd = new SqlCommand(ISandboxTransaction.CreateTableStatement(Syntax.SqlServer, dataTable),
                sqlConnection, transaction.AsSqlServerTransaction())
            {CommandTimeout = Constants.Numeric.LongTimout};
        try
        {
            // The CREATE runs through RetryPolicy, so a failed attempt may be tried again before
            // the catch below sees it.
            await RetryPolicy.ExecuteAsync<Task>(async () =>
            {
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            });
        }
        catch when (!transactionInFlight)
        {
            // A transaction begun here is disposed, which rolls it back and gives its lock back.
            await ((IAsyncDisposable)transaction).DisposeAsync();
            throw;
        }

        if (transactionInFlight)
        {
            return transaction;
        }

        await transaction.CommitAsync(cancellationToken);
        return null;
    }

    public async Task CreateTable(string targetTableName, SqlDataReader columns, string[]? primaryKeys = null,
        CancellationToken cancellationToken = default)
    {
        // Column names and CLR types come from the reader's schema; its rows are not read.
        var items = columns.GetColumnSchema()
            .Select(x => new { x.ColumnName, x.DataType })
            .ToArray();

        // Without keys every column gets SqlServerUtility.GetSqlType. With keys, listed columns
        // (matched ignoring case) get the nullable type with no NULL marker and the rest get an
        // explicit null. For keys ["Id"] and columns Id, Name, only Name is marked null.
        var clause = primaryKeys == null
            ? string.Join(',', from x in items
                select $"{Syntax.SqlServer.GetEscapedName(new SqlName(x.ColumnName))} {SqlServerUtility.GetSqlType(x.DataType)}")
            : string.Join(',', items.Select(x =>
            {
                var colName = Syntax.SqlServer.GetEscapedName(new SqlName(x.ColumnName));
                var sqlType = SqlServerUtility.GetNullableSqlType(x.DataType);
                return primaryKeys.Contains(x.ColumnName, StringComparer.OrdinalIgnoreCase)
                    ? $"{colName} {sqlType}"
                    : $"{colName} {sqlType} null";
            }));

        // The constraint name is PK_ plus the raw table name, for example [PK_Orders]. The key
        // columns are escaped and listed in the order given.
        var pk = primaryKeys == null
            ? ""
            : $" ,CONSTRAINT [PK_{targetTableName}] PRIMARY KEY CLUSTERED ({string.Join(',', primaryKeys.Select(x => Syntax.SqlServer.GetEscapedName(new SqlName(x))))}) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)";

        {
            var statement = $"create table {Syntax.SqlServer.GetEscapedName(new SqlName(targetTableName))} ({clause}{pk})";

            await using var _ = await sqlConnection.AcquireLockAsync(cancellationToken);
            using var cmd = sqlConnection.CreateCommand();
            cmd.CommandText = statement;
            // The DDL goes through ExecuteReaderAsync, and the reader is disposed when the block
            // ends. The command has no transaction attached.
            using var x = await cmd.ExecuteReaderAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Most helpers here build commands through this method, so they run inside the open sandbox
    /// transaction when there is one.
    /// </summary>
    public SqlCommand CreateCommand()
    {
        var command = sqlConnection.CreateCommand();
        command.Transaction = currentTransaction?.AsSqlServerTransaction();
        return command;
    }

    IDbCommand IDatabaseManager.CreateCommand() => CreateCommand();

    public async Task RemoveColumns(string tableName, IEnumerable<string> removedColumns,
        CancellationToken cancellationToken = default)
    {
        // All columns are dropped in one ALTER, e.g. ["A", "B"] gives "drop column A, B" with each
        // name escaped. An empty sequence leaves nothing after DROP COLUMN, and SQL Server rejects
        // the statement.
        var colClause = string.Join(",", from x in removedColumns
            select Syntax.SqlServer.GetEscapedName(new SqlName(x)));
        var cmd = CreateCommand();
        cmd.CommandText =
            $"alter table {Syntax.SqlServer.GetEscapedName(new SqlName(tableName))} drop column {colClause}";
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    public void Dispose()
    {
        // Disposing an uncommitted SqlTransaction rolls it back.
        currentTransaction?.AsSqlServerTransaction().Dispose();

        if (leaveConnectionOpen)
        {
            return;
        }

        sqlConnection.Dispose();
        // ClearAllPools empties every SqlClient connection pool in the process, not only this
        // connection's pool.
        SqlConnection.ClearAllPools();
    }

    public async ValueTask DisposeAsync()
    {
        // Same order as Dispose: roll back any open transaction first, then dispose the connection
        // unless it was lent to the manager.
        var transaction = currentTransaction?.AsSqlServerTransaction();
        if (transaction != null)
        {
            await transaction.DisposeAsync();
        }

        if (leaveConnectionOpen)
        {
            return;
        }

        sqlConnection.Dispose();
        SqlConnection.ClearAllPools();
    }

    public async Task<IDataRowEnumerator> SelectRows(string query, CancellationToken cancellationToken = default)
    {
        var db = sqlConnection;
        // The connection is the caller's, open already.
        using var cmd = new SqlCommand(query, db, currentTransaction?.AsSqlServerTransaction());
        var reader = await cmd.ExecuteReaderAsync(cancellationToken);

        return SqlServerDataRowEnumerator.Create(reader, cmd);
    }

    public async Task<SqlServerSandboxTransaction?> InsertRow(string targetTableName,
        IReadOnlyDictionary<string, object> row, SqlServerSandboxTransaction? transaction,
        CancellationToken cancellationToken = default)
    {
        await using var _ = await sqlConnection.AcquireLockAsync(cancellationToken);

        var column = row.Select(x => Syntax.SqlServer.GetEscapedName(new SqlName(x.Key)));
        var parameter = row.Select(x => x.Key);

        var transactionInFlight = transaction != null;
        // The same ownership rule as CreateTable: a caller's transaction is returned uncommitted,
        // and one begun here is committed and null is returned.
        transaction ??= await BeginTransaction(cancellationToken);


        await using var c = new SqlCommand(
            $"insert into {Syntax.SqlServer.GetEscapedName(new SqlName(targetTableName))}({string.Join(',', column)})" +
            $" values({string.Join(',', parameter.Select(x => "@" + x))})", sqlConnection, transaction.AsSqlServerTransaction());
        foreach (var item in row)
        {
            c.Parameters.AddWithValue("@" + item.Key, item.Value ?? DBNull.Value);
        }

        await c.ExecuteNonQueryAsync(cancellationToken);
        if (transactionInFlight)
        {
            return transaction;
        }

        await transaction.CommitAsync(cancellationToken);
        return null;
    }

    /// <summary>
    /// Builds one column clause, e.g. a non-nullable unique column gives "&lt;name&gt; &lt;type&gt;
    /// not null unique"; a nullable column gets no NULL marker.
    /// </summary>
    private static string GetColumnDefinition(EtlDataColumn column)
    {
        var sb = new StringBuilder();

        sb.Append(Syntax.SqlServer.GetEscapedName(new SqlName(column.ColumnName)));
        sb.Append(' ');
        sb.Append(Syntax.SqlServer.GetColumnType(column.DataType));

        if (!column.IsNullable)
        {
            sb.Append(" not null");
        }

        if (column.IsUnique)
        {
            sb.Append(" unique");
        }

        return sb.ToString();
    }

    /// <summary>
    /// This overload throws when the object does not exist.
    /// </summary>
    public Task<long> CountRows(string tableName)
        => CountRows(tableName, true);

    public async Task<bool> ObjectExists(string tableName)
    {
        var cmd = CreateCommand();
        cmd.CommandText = "IF OBJECT_ID(@tableName, 'U') IS NOT NULL OR OBJECT_ID(@tableName, 'V') IS NOT NULL SELECT 1 ELSE SELECT 0";
        cmd.Parameters.AddWithValue("@tableName", (object?)tableName ?? DBNull.Value);
        return (int)(await cmd.ExecuteScalarAsync())! == 1;
    }

    public Task<bool> TableExists(string tableName) => TableExistsAsync(tableName);

    public async Task<bool> ViewExists(string tableName)
    {
        var cmd = CreateCommand();
        cmd.CommandText = "IF OBJECT_ID(@tableName, 'V') IS NOT NULL SELECT 1 ELSE SELECT 0";
        cmd.Parameters.AddWithValue("@tableName", (object?)tableName ?? DBNull.Value);
        return (int)(await cmd.ExecuteScalarAsync())! == 1;
    }

    public async Task<long> CountRows(string tableName, bool throwIfMissing)
    {
        // The existence check accepts both tables and views.
        var exists = await ObjectExists(tableName);
        if (!exists)
        {
            return throwIfMissing
                ? throw new DatabaseOperationException($"Unable to query table '{tableName}' as it does not seem to exists or you don't have permission to it.")
                : -1;
        }

        var cmd = CreateCommand();
        // index_id 0 is the heap and 1 is the clustered index, so the row count comes from
        // whichever of them the table has, read from metadata without scanning the table.
        cmd.CommandText =
            "select row_count from sys.dm_db_partition_stats where object_id=object_id(@tableName) and (index_id=0 or index_id=1);";
        cmd.Parameters.AddWithValue("@tableName", (object?)tableName ?? DBNull.Value);
        // A view has no partition rows; its rows are counted.
        return (long?)(await cmd.ExecuteScalarAsync()) ?? await GetTableCount(tableName);
    }

    /// <summary>
    /// The one connection every command here uses; it is disposed only when leaveConnectionOpen is
    /// false.
    /// </summary>
    readonly SqlConnection sqlConnection;
    /// <summary>
    /// Set by BeginTransaction and cleared by ReleaseTransaction; CreateCommand and SelectRows
    /// attach it to their commands.
    /// </summary>
    SqlServerSandboxTransaction? currentTransaction;
    readonly bool leaveConnectionOpen;
    readonly IDebugger? attachedDebugger;
    /// <summary>
    /// Starts with its one slot free; BeginTransaction takes it and ReleaseTransaction returns it.
    /// </summary>
    readonly SemaphoreSlim transactionLock = new(1, 1);

    /// <summary>
    /// leaveOpen defaults to true, so by default disposing the manager leaves the connection open
    /// and the pools untouched.
    /// </summary>
    internal static SqlServerManager Create(SqlConnection connection, bool leaveOpen = true,
        IDebugger? debugger = null)
        => new(connection, leaveOpen, debugger);

    SqlServerManager(SqlConnection connection, bool leaveOpen = true, IDebugger? debugger = null)
    {
        sqlConnection = connection;
        leaveConnectionOpen = leaveOpen;
        attachedDebugger = debugger;
    }

    private partial class SqlServerDataRowEnumerator : IDataRowEnumerator, IDisposable
    {
        /// <summary>
        /// Owns the reader and the command from SelectRows and disposes both. The schema is built
        /// on the first ReadAsync, and each row is wrapped in an EtlDataRow over schemaTable.
        /// </summary>
        private readonly SqlDataReader dataReader;
        private readonly SqlCommand sqlCommand;
        private EtlDataRow? currentRow;
        private EtlDataColumnCollection? columns;
        private EtlDataColumnCollection? primaryKeys;

        private EtlDataTable? schemaTable;

        public static SqlServerDataRowEnumerator Create(SqlDataReader reader, SqlCommand command) =>
            new(reader, command);

        private SqlServerDataRowEnumerator(SqlDataReader reader, SqlCommand command)
        {
            dataReader = reader;
            sqlCommand = command;
        }

        /// <summary>
        /// Returns early once both collections exist, so the schema is built only once, on the
        /// first ReadAsync call.
        /// </summary>
        private void EnsureSchema()
        {
            if (Columns != null && PrimaryKeys != null)
            {
                return;
            }

            var schema = dataReader.GetSchemaTable();
            if (schema == null)
            {
                // GetSchemaTable returns null on a closed reader, and that case is reported as an
                // exception.
                throw new InvalidOperationException("Reader is closed");
            }

            schemaTable = new EtlDataTable(schema.TableName!);
            Columns = schemaTable.Columns;
            var primaryKeyTable = new EtlDataTable(string.Empty);
            PrimaryKeys = primaryKeyTable.Columns;

            for (var i = 0; i < dataReader.FieldCount; ++i)
            {
                // A column with no reported field type is treated as string.
                var fieldType = dataReader.GetFieldType(i) ?? typeof(string);
                var columnName = dataReader.GetName(i);
                // Nullability is taken from the schema, since the schema is built before the
                // first Read and no row is there yet.
                var isNullable = schema.Rows[i]["AllowDBNull"] is not false;

                var column = new EtlDataColumn(columnName, new EtlColumnDataType(fieldType))
                {
                    IsNullable = isNullable
                };
                Columns.Add(column);
                // A column joins PrimaryKeys only when its name exactly matches (case-sensitive) a
                // column in the schema table's PrimaryKey.
                if (schema is not null && schema.PrimaryKey.Any(x => x.ColumnName == columnName))
                {
                    PrimaryKeys.Add(column);
                }
            }
        }

        public void Dispose()
        {
            dataReader.Dispose();
            sqlCommand.Dispose();
        }

        /// <summary>
        /// Each row gets a new array, so rows returned earlier are not overwritten. SQL NULLs stay
        /// as DBNull.Value, since GetValue returns that for null.
        /// </summary>
        public async Task<bool> ReadAsync(CancellationToken cancellationToken = default)
        {
            EnsureSchema();

            var moveNext = await dataReader.ReadAsync(cancellationToken);
            if (!moveNext)
            {
                return false;
            }

            var row = new object?[Columns.Count];
            for (var i = 0; i < dataReader.FieldCount; ++i)
            {
                row[i] = dataReader.GetValue(i);
            }

            CurrentRow = new EtlDataRow(schemaTable, row);
            return true;
        }

        /// <summary>
        /// Null until the first successful read; after ReadAsync returns false it still holds the
        /// last row.
        /// </summary>
        public EtlDataRow? CurrentRow
        {
            get => currentRow;
            private set => currentRow = value;
        }

        public EtlDataColumnCollection? Columns
        {
            get => columns;
            private set => columns = value;
        }

        public EtlDataColumnCollection? PrimaryKeys
        {
            get => primaryKeys;
            private set => primaryKeys = value;
        }
    }
}
