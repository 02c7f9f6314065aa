/*
 * Wraps one SqliteConnection and runs the SQLite side of an ETL pipeline through it: checking
 * whether objects exist, creating, renaming, copying and dropping tables and views, inserting
 * rows, listing names and columns, and reading rows back through an enumerator. Most commands come
 * from CreateCommand, which attaches the open sandbox transaction if there is one, while the
 * existence checks build commands on the connection without it. BeginTransaction takes a one-slot
 * semaphore and EndTransaction gives it back, so a second BeginTransaction waits until the first
 * transaction ends. Names ending in ".yaml" are queried as row sources that describe columns, and
 * GetTableNames appends yaml file names when a yaml function is registered. SelectRows returns a
 * SqliteDataRowEnumerator that owns its reader and command.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Calsafen.ETL.Lib.Adapters;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Etl.Debugging;
using Calsafen.ETL.Lib.Types;

namespace Calsafen.ETL.Lib.Database.Sqlite;

public partial class SqliteManager : IDatabaseManager<SqliteSandboxTransaction, SqliteCommand>, IDisposable
{
    /// <summary>
    /// With leaveOpen left at true, disposing the manager leaves the caller's connection open.
    /// </summary>
    internal static SqliteManager From(SqliteConnection connection, bool leaveOpen = true,
        IDebugger? debugger = null)
    {
        return new SqliteManager(connection, leaveOpen, debugger);
    }


    #region Privates

    private readonly SqliteConnection _Connection;
    /// <summary>
    /// The open sandbox transaction, or null. BeginTransaction sets it, EndTransaction clears it,
    /// and CreateCommand reads it for every new command.
    /// </summary>
    private SqliteSandboxTransaction? _Transaction;

    /// <summary>
    /// When true, Dispose and DisposeAsync skip disposing _Connection and clearing the pools.
    /// </summary>
    private readonly bool _LeaveOpen;
    private readonly IDebugger? _Debugger;

    /// <summary>
    /// Initial and maximum count of 1, so at most one transaction holds the slot, from
    /// BeginTransaction until EndTransaction.
    /// </summary>
    private readonly SemaphoreSlim _TransactionsLock;

    #endregion

    private SqliteManager(SqliteConnection connection, bool leaveOpen = true,
        IDebugger? debugger = null)
    {
        _TransactionsLock = new SemaphoreSlim(1, 1);

        _Connection = connection;
        _LeaveOpen = leaveOpen;
        _Debugger = debugger;
    }

    public long? GetSize()
    {
        // Reads the byte length of the file that DataSource names. FileInfo.Length throws
        // FileNotFoundException when no such file exists, so null is never returned.
        return new FileInfo(_Connection.DataSource).Length;
    }

    public Task EnsureRowId(string tableName)
    {
        // No statement is issued and the task completes at once.
        return Task.CompletedTask;
    }

    public async Task<T> ExecuteScalarAsync<T>(string query, CancellationToken cancellationToken = default)
    {
        var scalar = await CreateCommand().ExecuteScalarAsync(query, cancellationToken);
        // A NULL result or no row gives default(T). Any other value goes through
        // Convert.ChangeType, so for T=int a boxed long 42 becomes 42.
        return scalar is null or DBNull ? default! : (T)Convert.ChangeType(scalar, typeof(T));
    }

    public async Task ExecuteNonQueryAsync(string query, CancellationToken cancellationToken = default)
    {
        await CreateCommand().ExecuteNonQueryAsync(query, cancellationToken);
    }

    public async Task<string?> GetRawColumnType(string tableOrViewName, string columnName,
        CancellationToken cancellationToken = default)
    {
        await using var command = CreateCommand();

        command.CommandText = tableOrViewName.EndsWith(".yaml", StringComparison.OrdinalIgnoreCase)
            ? $"SELECT type FROM \"{tableOrViewName.Replace("\"", "\"\"")}\" WHERE lower(name)=lower($columnName)"
            : $"SELECT type FROM pragma_table_info($tableName) WHERE lower(name)=lower($columnName)";

        command.Parameters.AddWithValue("$tableName", tableOrViewName);
        command.Parameters.AddWithValue("$columnName", columnName);
        // The cast with as gives null when no column matches or when the type value is not text.
        return await command.ExecuteScalarAsync(cancellationToken) as string;
    }

    public async Task<bool> ConvertViewToTable(string viewName, CancellationToken cancellationToken = default)
    {
        // Staging name, e.g. view "sales" is copied into "sales_table".
        var newName = viewName + "_table";
        try
        {
            // The order matters. The data is materialised first, then the view is dropped to free
            // its name, and only then can the table be renamed to the view's name.
            await CreateCommand()
                .ExecuteNonQueryAsync($@"CREATE TABLE {Syntax.GetEscapedName(newName)} AS SELECT * FROM {
                        Syntax.GetEscapedName(viewName)};",
                    cancellationToken);
            await CreateCommand()
                .ExecuteNonQueryAsync($"DROP VIEW {Syntax.GetEscapedName(viewName)}",
                    cancellationToken);
            await CreateCommand()
                .ExecuteNonQueryAsync($"ALTER TABLE {Syntax.GetEscapedName(newName)} rename TO {
                    Syntax.GetEscapedName(viewName)}",
                    cancellationToken);
            return true;
        }
        catch (Exception e)
        {
            try
            {
                // A failure at any step ends here. The staging table is dropped on a best-effort
                // basis, errors from that drop are swallowed, and the method reports false instead
                // of throwing.
                await CreateCommand()
                    .ExecuteNonQueryAsync($"DROP TABLE {Syntax.GetEscapedName(newName)}",
                        cancellationToken);
            }
            catch (Exception ex)
            {
                // ignore
            }

            return false;
        }
    }

    public async Task Cleanup(INamingConventions context, CancellationToken cancellationToken = default)
    {
    }

    /// <summary>
    /// Forwards to the typed BeginTransaction, so both interfaces share the same semaphore and
    /// _Transaction.
    /// </summary>
    async Task<ISandboxTransaction> IDatabaseManager.BeginTransaction(CancellationToken cancellationToken)
    {
        return await BeginTransaction(cancellationToken);
    }

    #region Databasemanager

    async Task<SqliteSandboxTransaction> IDatabaseManager<SqliteSandboxTransaction, SqliteCommand>.BeginTransaction(
        CancellationToken cancellationToken) => await BeginTransaction(cancellationToken);

    public async Task<SqliteSandboxTransaction> BeginTransaction(CancellationToken cancellationToken = default)
    {
        // Waits in 100 ms slices until the slot is free. A cancelled token makes WaitAsync throw
        // OperationCanceledException before the slot is taken.
        while (!await _TransactionsLock.WaitAsync(100, cancellationToken))
        {
        }

        var command = CreateCommand();
        DbTransaction sqliteTransaction;
        try
        {
            sqliteTransaction = await _Connection.BeginTransactionAsync(cancellationToken);
        }
        catch
        {
            // The slot taken above is given back, so the next caller does not wait for ever.
            _TransactionsLock.Release();
            throw;
        }
        // Storing the new transaction in _Transaction makes CreateCommand attach it to every
        // command created afterwards. The slot stays taken until EndTransaction.
        return _Transaction = new SqliteSandboxTransaction(this, sqliteTransaction);
    }

    /// <summary>
    /// With no open transaction it returns early, so a repeated call cannot release the semaphore a
    /// second time and let two transactions run at once.
    /// </summary>
    internal void EndTransaction()
    {
        if (_Transaction == null)
            return;

        _Transaction = null;
        _TransactionsLock.Release();
    }

    public async Task RenameTable(string tableName, string newName, CancellationToken cancellationToken = default)
    {
        await CreateCommand()
            .ExecuteNonQueryAsync(
                $"Alter Table {Syntax.GetEscapedName(tableName)} RENAME TO {Syntax.GetEscapedName(newName)}",
                cancellationToken);
    }

    public async Task RemoveObject(string tableOrViewName, CancellationToken cancellationToken = default)
    {
        // Both drops use IF EXISTS, so whichever kind of object holds the name is removed, and a
        // missing name raises no error.
        await CreateCommand()
            .ExecuteNonQueryAsync($"DROP TABLE IF EXISTS {Syntax.GetEscapedName(tableOrViewName)};",
                cancellationToken);
        await CreateCommand()
            .ExecuteNonQueryAsync($"DROP VIEW IF EXISTS {Syntax.GetEscapedName(tableOrViewName)};",
                cancellationToken);
    }

    public async Task<string[]> GetPrimaryKeys(string tableName, CancellationToken cancellationToken = default)
    {
        using var command = CreateCommand();
        // The pk column of table_info holds a column's 1-based position in the primary key, or 0
        // when it is not part of it. pk=1 therefore yields only the first column of a composite
        // key; for PRIMARY KEY (a, b) the result is ["a"].
        command.CommandText = tableName.EndsWith(".yaml", StringComparison.OrdinalIgnoreCase)
            ? $"SELECT name from \"{tableName.Replace("\"", "\"\"")}\" where pk=1"
            : "select name from pragma_table_info(@tableName) where pk=1";

        command.Parameters.Add(new SqliteParameter("tableName", tableName));
        var reader = await command.ExecuteReaderAsync(cancellationToken);
        List<string> result = new();
        while (await reader.ReadAsync(cancellationToken))
            result.Add(reader.GetString(0));

        return result.ToArray();
    }

    public async Task<bool> ColumnExists(string tableName, string columnName)
    {
        var cc = CreateCommand();
        // The = comparison is case-sensitive here, unlike the lower() match in GetRawColumnType,
        // so "ID" does not find a column named "id". COUNT comes back as a boxed long.
        cc.CommandText = "SELECT COUNT(type) FROM pragma_table_info(@tableName) WHERE name=@columnName";
        cc.Parameters.Add(new SqliteParameter("tableName", tableName));
        cc.Parameters.Add(new SqliteParameter("columnName", columnName));
        var num = await cc.ExecuteScalarAsync() as long? ?? 0;
        return num > 0;
    }

    public async Task<string[]> GetColumnNames(string tableName, CancellationToken cancellationToken = default)
    {
        using var command = CreateCommand();
        command.CommandText = tableName.EndsWith(".yaml", StringComparison.OrdinalIgnoreCase)
            ? $"SELECT name from \"{tableName.Replace("\"", "\"\"")}\""
            : "SELECT name FROM pragma_table_info(@tableName)";

        command.Parameters.Add(new SqliteParameter("tableName", tableName));

        using var reader = await command.ExecuteReaderAsync(cancellationToken);
        List<string> result = new();
        while (await reader.ReadAsync(cancellationToken))
            result.Add(reader.GetString(0));
        return result.ToArray();
    }

    /// <summary>
    /// A null wildcard lists every schema object with no LIKE filter.
    /// </summary>
    public Task<string[]> GetTableNames(CancellationToken cancellationToken = default) =>
        GetTableNames(null, cancellationToken);

    /// <summary>
    /// Every identifier in this class is escaped through this Syntax.
    /// </summary>
    public Syntax Syntax => Syntax.SQLite;

    public async Task<string[]> GetTableNames(string? wildcard, CancellationToken cancellationToken = default)
    {
        string query;
        if (wildcard != null)
        {
            // A wildcard without '*' or '%' becomes a substring match, e.g. "cust" turns into
            // "%cust%", and '*' stands for LIKE's '%'. Single quotes are doubled because the
            // pattern is spliced into the SQL text.
            if (!wildcard.Any(c => c is '*' or '%'))
                wildcard = $"%{wildcard}%";
            wildcard = wildcard.Replace('*', '%');
            // sqlite_schema lists tables, views, indexes and triggers alike, and any of them whose
            // name matches is returned.
            query =
                $"select name from sqlite_schema WHERE name LIKE '{wildcard.Replace("'", "''")}' ORDER BY type='Table' desc, name;";
        }
        else
            query = "select name from sqlite_schema ORDER BY type='Table' desc, name;";

        List<string> result = new();
        using (var command = CreateCommand())
        {
            command.CommandText = query;

            var reader = await command.ExecuteReaderAsync(cancellationToken);
            result = new List<string>();
            while (await reader.ReadAsync(cancellationToken))
                result.Add(reader.GetString(0));

            reader.Close();

            // Looks for a registered function whose name starts with yaml. It must take one
            // argument, or two when a wildcard is given; for that, @wildcard is bound to 2 below
            // so that 2=@wildcard holds.
            command.CommandText =
                "SELECT name from pragma_function_list where name like 'yaml%' and (narg=1 or narg=2 and 2=@wildcard) limit 1";
            command.Parameters.AddWithValue($"@{nameof(wildcard)}", wildcard != null ? 2 : 1);
            var value = command.ExecuteScalar();
            // The yaml file names are appended only when the function found is named exactly
            // "yaml", ignoring case.
            if ("yaml".Equals(value as string, StringComparison.OrdinalIgnoreCase))
                if (wildcard != null)
                {
                    // Collects yaml file names found recursively under the current directory, plus
                    // the filename column of a table named schema when that table exists. DISTINCT
                    // removes names found in both, and the list is sorted with ".yaml" stripped.
                    command.CommandText =
                        "SELECT DISTINCT filename from (" +
                        "SELECT filename FROM pragma_yaml_schema_files('./**/*.yaml')" +
                        ((await TableExists("schema")) ? " UNION SELECT filename FROM schema" : "") +
                        @") where filename LIKE @wildcard ORDER BY replace(filename,'.yaml','')";
                    command.Parameters.AddWithValue($"@{nameof(wildcard)}", wildcard);
                }
                else
                {
                    command.CommandText =
                        "SELECT DISTINCT filename from (" +
                        "SELECT filename FROM pragma_yaml_schema_files('./**/*.yaml')" +
                        ((await TableExists("schema")) ? " UNION SELECT filename FROM schema" : "") +
                        ") ORDER BY replace(filename,'.yaml','')";
                }

            // These names are added after the schema object names, so tables and views come first
            // in the returned array.
            reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
                result.Add(reader.GetString(0));

            reader.Close();
        }

        return result.ToArray();
    }


    /// <summary>
    /// whereFilter is spliced in as raw SQL after WHERE. For example, columns ["x"], whereFilter
    /// "x&gt;1", orderBy ["x"], orderDescending true and take 10 give CREATE TABLE to AS SELECT x
    /// FROM sourceTable WHERE x&gt;1 ORDER BY x DESC LIMIT 10, with each name escaped by Syntax.
    /// </summary>
    public async Task CopyTable(string sourceTable, string to, string? whereFilter = null, string[]? columns = null,
        string[]? orderBy = null,
        bool orderDescending = false,
        int take = -1,
        CancellationToken cancellationToken = default)
    {
        // With columns null all columns are copied into the new target table. take of -1 means no
        // LIMIT; orderDescending applies only to the last ORDER BY column.
        await CreateCommand().ExecuteNonQueryAsync(
            $"CREATE TABLE {Syntax.GetEscapedName(to)} AS SELECT " + (columns != null
                ? string.Join(',', columns.Select(c => Syntax.GetEscapedName(c)))
                : "*") +
            $" FROM {
                Syntax.GetEscapedName(sourceTable)}" +
            (whereFilter != null ? " WHERE " + whereFilter : "") +
            (orderBy != null && orderBy.Length != 0
                ? " ORDER BY " + string.Join(",", orderBy.Select(c => Syntax.GetEscapedName(c))) +
                  (orderDescending ? " DESC" : "")
                : "") +
            (take != -1 ? " LIMIT " + take : ""), cancellationToken);
    }

    /// <summary>
    /// The casts throw InvalidCastException when the command or transaction passed in is not a
    /// Sqlite one.
    /// </summary>
    async Task<(IDbCommand, ISandboxTransaction)> IDatabaseManager.InsertRow(EtlDataTable table, EtlDataRow data,
        IDbCommand? command,
        ISandboxTransaction? transaction,
        CancellationToken cancellationToken)
    {
        // With no transaction passed, one is begun before the insert. If another transaction is
        // still open on this manager, this waits until it ends.
        transaction ??= await BeginTransaction(cancellationToken);
        var result = await InsertRow(table, data, (SqliteCommand?)command,
            (SqliteSandboxTransaction?)transaction,
            cancellationToken);
        return (result.Item1, result.Item2);
    }

    /// <summary>
    /// Same pattern for the dictionary overload: open a transaction when none is given, then cast
    /// and delegate.
    /// </summary>
    async Task<ISandboxTransaction> IDatabaseManager.InsertRow(string targetTableName,
        IReadOnlyDictionary<string, object> row, ISandboxTransaction? transaction,
        CancellationToken cancellationToken)
    {
        transaction ??= await BeginTransaction(cancellationToken);
        return await InsertRow(targetTableName, row, (SqliteSandboxTransaction?)transaction,
            cancellationToken);
    }


    /// <summary>
    /// Returns the command so the caller can pass it back for the next row, together with the
    /// transaction the row belongs to.
    /// </summary>
    public async Task<(SqliteCommand, SqliteSandboxTransaction)> InsertRow(EtlDataTable table, EtlDataRow data,
        SqliteCommand? command,
        SqliteSandboxTransaction? transaction,
        CancellationToken cancellationToken = default)
    {
        // Values are taken in the row's order. They are bound to $p0, $p1, … in that same order,
        // so they must line up with the column list.
        var values = data.Values.ToArray();
        string parameterAllName = "?";
        // On the first call the command is created, given an INSERT over table.Columns, and
        // prepared. Later calls reuse the command passed back in.
        if (command == null)
        {
            parameterAllName = _GetParametersAllName(values.Length);
            command = CreateCommand();

            command.CommandText = $"INSERT INTO {Syntax.GetEscapedName(table.TableName)} " +
                                  $"{table.Columns.Serialize(Syntax)} VALUES " +
                                  $"({parameterAllName});";
            await command.PrepareAsync(cancellationToken);
        }
        else
            parameterAllName = _GetParametersAllName(values.Length);

        // The text is rebuilt on every call from the row's own ColumnNames, so the statement
        // follows data.ColumnNames rather than table.Columns.
        command.CommandText = $"INSERT INTO {Syntax.GetEscapedName(table.TableName)}" +
                              $"({data.ColumnNames!.Select(c => Syntax.GetEscapedName(c)).Join(", ")}) " +
                              $"VALUES ({parameterAllName})";

        // Clearing first keeps parameters from the previous row off a reused command.
        command.Parameters.Clear();

        // A null value is sent as DBNull.Value. For three values the bindings are $p0, $p1 and
        // $p2.
        for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue(_GetParameterName(i), values[i] ?? DBNull.Value);

        try
        {
            // The manager's current transaction is attached, not the transaction argument.
            command.Transaction = _Transaction?.AsSqliteTransaction();
            await command.ExecuteNonQueryAsync(cancellationToken);
            // Returns the given transaction, or begins a new one when none was passed.
            return (command, transaction ?? await BeginTransaction(cancellationToken));
        }
        catch (DataException e)
        {
            // When the reported index is above zero, the name and value of that column are logged;
            // otherwise every value is logged. The exception is then rethrown.
            var columnIndex = e.GetColumnIndex();
            if (columnIndex > 0)
            {
                // The column is found by position in table.Columns, which assumes the row's values
                // follow the table's column order.
                var columnName = table.Columns.ElementAt(columnIndex);
                Console.Error.WriteLine(
                    $"Inserting data to SQL failed, column: {columnName.ColumnName}, value: {values[columnIndex]}");
            }
            else
                Console.Error.WriteLine(
                    $"Inserting data to SQL failed,  values: {values.Select(x => x.ToString()).Join(", ")}");

            throw;
        }
    }

    /// <summary>
    /// Placeholders of an INSERT's <paramref name="count"/> values, in column order.
    /// </summary>
    private static string _GetParametersAllName(int count = 1) => string.Join(", ", Enumerable.Range(0, count).Select(_GetParameterName));

    /// <summary>
    /// Shared by both insert builders, so the placeholder names and the bound names always agree.
    /// Index 0 gives "$p0", and for a count of 3 the placeholder list reads "$p0, $p1, $p2".
    /// </summary>
    private static string _GetParameterName(int index) => "$p" + index;

    /// <summary>
    /// An EtlDataRow uses its own ColumnNames and Values. Any other dictionary uses its keys as
    /// column names, in the order that Keys enumerates them.
    /// </summary>
    public async Task<SqliteSandboxTransaction> InsertRow(string targetTableName,
        IReadOnlyDictionary<string, object> row, SqliteSandboxTransaction? transaction,
        CancellationToken cancellationToken = default)
    {
        var keys = row.Keys.ToArray();

        await using var command = CreateCommand();
        await command.PrepareAsync(cancellationToken);

        if (row is EtlDataRow edr)
        {
            command.CommandText = $"INSERT INTO {Syntax.GetEscapedName(targetTableName)} " +
                                  $"({edr.ColumnNames!.Select(c => Syntax.GetEscapedName(c)).Join(", ")}) " +
                                  $"VALUES ({_GetParametersAllName(edr.Values.Count())})";
            command.Parameters.Clear();
            // Pairs each value with its position so that it binds to the matching $pN placeholder.
            foreach (var (value, index) in edr.Values.Select((value, index) => (value, index)))
                command.Parameters.AddWithValue(_GetParameterName(index), value ?? DBNull.Value);

            try
            {
                await command.ExecuteNonQueryAsync(cancellationToken);
                // Returns the given transaction, or begins a new one when none was passed.
                return transaction ?? await BeginTransaction(cancellationToken);
            }
            catch (DataException e)
            {
                var columnIndex = e.GetColumnIndex();
                if (columnIndex > 0)
                {
                    // The value and the column name are both picked by the same position in the
                    // row.
                    var rowValue = edr.Values.ElementAt(columnIndex);
                    var columnName = edr.ColumnNames!.ElementAt(columnIndex);
                    Console.Error.WriteLine(
                        $"Inserting data to SQL failed, column: {
                            columnName}, value: {rowValue}");
                }
                else
                    Console.Error.WriteLine(
                        $"Inserting data to SQL failed,  values: {edr.Values.Select(x => x.ToString()).Join(", ")}");

                throw;
            }
        }

        // A plain dictionary is one row too: each key names a column.
        command.CommandText = $"INSERT INTO {Syntax.GetEscapedName(targetTableName)}" +
                              $"({keys.Select(k => Syntax.GetEscapedName(k)).Join(", ")}) VALUES ({_GetParametersAllName(keys.Length)})";
        command.Parameters.Clear();
        // Example: {"a": 1, "b": null} inserts into columns a and b, with $p0=1 and
        // $p1=DBNull.Value.
        for (var i = 0; i < keys.Length; i++) command.Parameters.AddWithValue(_GetParameterName(i), row[keys[i]] ?? DBNull.Value);

        try
        {
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        catch (DataException e)
        {
            // Logs every column with its value, where null shows as an empty entry, then rethrows.
            Console.Error.WriteLine($"Inserting data to SQL failed, columns: {keys.Join(", ")}, values: {keys.Select(k => row[k]?.ToString()).Join(", ")}");
            throw;
        }


        return transaction ?? await BeginTransaction(cancellationToken);
    }


    /// <summary>
    /// sqlStatement is spliced in verbatim after AS, so it must be a complete SELECT.
    /// </summary>
    public async Task CreateTable(string tableName, string sqlStatement)
    {
        await CreateCommand().ExecuteNonQueryAsync($"CREATE TABLE {Syntax.GetEscapedName(tableName)} AS {
            sqlStatement}");
    }

    /// <summary>
    /// The SELECT in sqlStatement must yield its columns in the same order and number as columns.
    /// </summary>
    public async Task InsertInto(string tableName, IReadOnlyList<string> columns, string sqlStatement)
    {
        await CreateCommand().ExecuteNonQueryAsync(
            $"INSERT INTO {Syntax.GetEscapedName(tableName)} ({
                string.Join(", ", columns.Select(c => Syntax.GetEscapedName(c)))})\n{
                sqlStatement}");
    }

    public async Task CreateView(string viewName, string sqlStatement)
    {
        await CreateCommand().ExecuteNonQueryAsync($"CREATE VIEW {Syntax.GetEscapedName(viewName)} AS {
            sqlStatement}");
    }

    /// <summary>
    /// The table returned is the one that CreateStagingTableAsync builds from the row enumerator.
    /// </summary>
    public async Task<EtlDataTable> CreateTable(string tableName, IDataRowEnumerator rowEnumerator,
        CancellationToken cancellationToken = default)
    {
        var table = new EtlDataTable(tableName, StringComparison.OrdinalIgnoreCase);
        table = await CreateStagingTableAsync(tableName, rowEnumerator, cancellationToken);
        return table;
    }

    async Task<ISandboxTransaction> IDatabaseManager.CreateTable(EtlDataTable dataTable,
        ISandboxTransaction? transaction, CancellationToken cancellationToken)
    {
        var result = await CreateTable(dataTable, (SqliteSandboxTransaction?)transaction, cancellationToken);
        return result!;
    }

    /// <summary>
    /// Creates the table or rebuilds it, then commits the transaction at once.
    /// </summary>
    public async Task CreateTable(EtlDataTable dataTable, CancellationToken cancellationToken = default)
    {
        await (await CreateTable(dataTable, null, cancellationToken)).CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Example for a new table t with columns a and b and key a: CREATE TABLE t (a …, b …, PRIMARY
    /// KEY (a));;. For an existing t the text is ALTER TABLE t RENAME TO old_t; CREATE TABLE t AS
    /// SELECT a, b FROM old_t; DROP TABLE old_t;, with names escaped by Syntax.
    /// </summary>
    public async Task<SqliteSandboxTransaction> CreateTable(EtlDataTable dataTable,
        SqliteSandboxTransaction? transaction = null, CancellationToken cancellationToken = default)
    {
        await using var command = CreateCommand();

        // An existing table is rebuilt: renamed to old_<name>, recreated from a SELECT of the
        // table's columns over it, then dropped, inside the transaction below.
        var needsCreation = !await TableExists(dataTable.TableName);

        var cd = this;
        var oldName = Syntax.GetEscapedName("old_" + dataTable.TableName);

        command.CommandText = needsCreation
            ? $"CREATE TABLE {Syntax.GetEscapedName(dataTable.TableName)} ({
                dataTable.Columns.Select(GetColumnDefinition).Join(", ")}"
            : $"ALTER TABLE {Syntax.GetEscapedName(dataTable.TableName)} RENAME TO {oldName};\n" +
              $"CREATE TABLE {Syntax.GetEscapedName(dataTable.TableName)} AS \nSELECT {
                  dataTable.Columns.Select(column => Syntax.GetEscapedName(column.ColumnName)).Join(", ")}";

        // The existence check above runs before the transaction is begun. From here on, the
        // command runs inside the given or new transaction.
        transaction ??= await BeginTransaction(cancellationToken);
        command.Transaction = transaction.AsSqliteTransaction();

        #region Primary keys

        // The key clause goes only into a fresh CREATE. A table rebuilt with CREATE TABLE AS
        // SELECT carries no PRIMARY KEY or other constraints.
        if (needsCreation && dataTable.PrimaryKeys != null)
        {
            command.CommandText += ", PRIMARY KEY (" +
                                   string.Join(", ", dataTable.PrimaryKeys.Select(
                                           column =>
                                               $@"{cd.Syntax.GetEscapedName(column.ColumnName)}")) +
                                   ")";
        }

        #endregion

        // Closes the column list of the fresh CREATE after the optional key clause.
        if (needsCreation) command.CommandText += ")";

        // The rebuilt table selects its columns from the renamed original.
        if (!needsCreation) command.CommandText += $" FROM {oldName}";

        command.CommandText += ";";

        // The renamed original is dropped only after the new table has been filled from it.
        if (!needsCreation)
        {
            command.CommandText += $@"
DROP TABLE {oldName}";
        }

        command.CommandText += ";";

        // Records the table name and instance in the metadata table, as part of the same batch and
        // transaction.
        if (dataTable.InstanceID is { Length: > 0 }) //Data table is not memory only
        {
            command.CommandText += $"INSERT INTO " +
                                   $"\"{Syntax.GetEscapedName(SqliteMetadataManager.SourceTableDefName)}\"(TableName, InstanceID) VALUES " +
                                   $"('{Syntax.GetEscapedName(dataTable.TableName)}', " +
                                   $"'{Syntax.GetEscapedName(dataTable.InstanceID)}');";
        }

        // All statements built above run in this one call.
        await command.ExecuteNonQueryAsync(cancellationToken);

        // The transaction is still open here. The caller commits it, as the overload above does.
        return transaction;
    }


    /// <summary>
    /// Example: reader rows with ordinals 1..3 of ("id", "INTEGER", true) and ("n", "TEXT", false)
    /// give CREATE TABLE t (id &lt;type&gt; NOT NULL, n &lt;type&gt;), where each &lt;type&gt;
    /// comes from Syntax.GetColumnType.
    /// </summary>
    public async Task CreateTable(string targetTableName, SqliteDataReader columns, string[]? primaryKeys = null,
        CancellationToken cancellationToken = default)
    {
        await using var command = CreateCommand();

        // Reads rows of a table_info-shaped reader: name at ordinal 1, type at 2, and the notnull
        // flag at 3; true adds NOT NULL. The names come quoted from GetEscapedName.
        var stringBuilder = new StringBuilder($"CREATE TABLE {Syntax.GetEscapedName(targetTableName)} (");
        // Tracks the first column so that commas go only between column definitions. With no rows
        // the column list stays empty, which SQLite rejects.
        var firstColumn = true;
        while (await columns.ReadAsync(cancellationToken))
        {
            if (!firstColumn)
                stringBuilder.Append(", ");
            firstColumn = false;

            // The type text from ordinal 2 is converted to EtlColumnDataType and mapped back
            // through Syntax to SQLite type text.
            stringBuilder.Append($@"{Syntax.GetEscapedName(columns.GetString(1))} {Syntax.GetColumnType(
                (EtlColumnDataType)columns.GetString(2))}");
            if (columns.GetBoolean(3))
            {
                stringBuilder.Append(" NOT NULL");
            }
        }

        stringBuilder.AppendLine(")");
        command.CommandText = stringBuilder.ToString();
        await command.ExecuteNonQueryAsync(cancellationToken);
    }


    /// <summary>
    /// Only a transaction open at creation time is attached. A command created before
    /// BeginTransaction keeps a null Transaction.
    /// </summary>
    public SqliteCommand CreateCommand()
    {
        var command = _Connection.CreateCommand();
        command.Transaction = _Transaction?.AsSqliteTransaction();
        return command;
    }

    IDbCommand IDatabaseManager.CreateCommand()
    {
        return CreateCommand();
    }

    public async Task RemoveColumns(string tableName, IEnumerable<string> removedColumns,
        CancellationToken cancellationToken = default)
    {
        // Each column is dropped by its own ALTER TABLE. A failure stops the loop, and columns
        // already dropped stay dropped unless an enclosing transaction is rolled back.
        foreach (var column in removedColumns)
            await CreateCommand().ExecuteNonQueryAsync(
                $"ALTER TABLE {Syntax.GetEscapedName(tableName)} DROP COLUMN {Syntax.GetEscapedName(column)}",
                cancellationToken);
    }

    /// <summary>
    /// Disposes the open transaction first. Unless _LeaveOpen is set, it then disposes the
    /// connection and empties every SqliteConnection pool in the process, which releases pooled
    /// handles on the database file.
    /// </summary>
    public void Dispose()
    {
        _Transaction?.AsSqliteTransaction()?.Dispose();
        if (_LeaveOpen)
            return;

        _Connection.Dispose();
        SqliteConnection.ClearAllPools();
    }

    /// <summary>
    /// Async twin of Dispose, following the same order.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        var sqliteTransaction = _Transaction?.AsSqliteTransaction();
        if (sqliteTransaction != null)
            await sqliteTransaction.DisposeAsync();
        if (_LeaveOpen)
            return;

        await _Connection.DisposeAsync();
        SqliteConnection.ClearAllPools();
    }

    /// <summary>
    /// The enumerator takes ownership of both the command and the reader; disposing the enumerator
    /// disposes both.
    /// </summary>
    public async Task<IDataRowEnumerator> SelectRows(string query, CancellationToken cancellationToken = default)
    {
        var command = CreateCommand();
        command.CommandText = query;
        var reader = await command.ExecuteReaderAsync(cancellationToken) ??
                     throw new NullReferenceException(
                         $"Execution of command: '{command.CommandText}' resulted in null data reader.");
        return SqliteDataRowEnumerator.From(reader, command);
    }


    #endregion

    #region SqlManagement

    /// <summary>
    /// Example: a column "age" that is not nullable and is unique becomes its escaped name, a
    /// space, its SQLite type from Syntax, then " NOT NULL UNIQUE".
    /// </summary>
    private string GetColumnDefinition(EtlDataColumn column)
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append(Syntax.GetEscapedName(column.ColumnName));
        stringBuilder.Append(' ');
        stringBuilder.Append(Syntax.GetColumnType(column.DataType));
        if (!column.IsNullable) stringBuilder.Append(" NOT NULL");

        if (column.IsUnique) stringBuilder.Append(" UNIQUE");

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Matches any kind of schema object by exact name. Any error during the query is reported as
    /// false.
    /// </summary>
    public async Task<bool> ObjectExists(string tableName)
    {
        try
        {
            var cc = _Connection.CreateCommand();
            cc.CommandText =
                $"SELECT EXISTS (SELECT 1 FROM {
                    Syntax.GetEscapedName("sqlite_schema")} WHERE name=@tableName)";
            cc.Parameters.Add(new SqliteParameter("tableName", tableName));
            var num = await cc.ExecuteScalarAsync() as long? ?? 0;
            return num > 0;
        }
        catch (Exception e)
        {
            return false;
        }
    }

    /// <summary>
    /// Built on _Connection directly, so no transaction is attached. Unlike ObjectExists and
    /// ViewExists, errors are not caught here.
    /// </summary>
    public async Task<bool> TableExists(string tableName)
    {
        var cc = _Connection.CreateCommand();
        cc.CommandText =
            $"SELECT EXISTS (SELECT 1 FROM {Syntax.GetEscapedName("sqlite_schema")} WHERE type='table' AND name=@tableName)";
        cc.Parameters.Add(new SqliteParameter("tableName", tableName));

        var num = await cc.ExecuteScalarAsync() as long? ?? 0;
        return num > 0;
    }

    /// <summary>
    /// Same as TableExists but limited to views, and errors give false.
    /// </summary>
    public async Task<bool> ViewExists(string tableName)
    {
        try
        {
            var cc = _Connection.CreateCommand();
            cc.CommandText =
                $"SELECT EXISTS (SELECT 1 FROM {
                    Syntax.GetEscapedName("sqlite_schema")} WHERE type='view' AND name=@tableName)";
            cc.Parameters.Add(new SqliteParameter("tableName", tableName));

            var num = await cc.ExecuteScalarAsync() as long? ?? 0;
            return num > 0;
        }
        catch (Exception e)
        {
            return false;
        }
    }

    #endregion

    public Task<long> CountRows(string tableName)
    {
        return CountRows(tableName, true);
    }

    /// <summary>
    /// When the name is neither a view nor a table and ends in ".yaml" (checked case-sensitively),
    /// -3 comes back without a query. Any other name is counted with COUNT(*), so a missing plain
    /// name surfaces as a SQLite error.
    /// </summary>
    public async Task<long> CountRows(string tableName, bool throwIfMissing)
    {
        string? exist = null;

        // Views are checked first, then tables.
        if ((exist = await ViewExists(tableName)
                ? Syntax.View
                : await TableExists(tableName) ? Syntax.Table : null) == null
            && tableName.EndsWith(".yaml"))
        {
            return -3;
        }

        var cc = _Connection.CreateCommand();
        cc.CommandText = $"SELECT COUNT(*) FROM {Syntax.GetEscapedName(tableName)}";
        var num = await cc.ExecuteScalarAsync() as long? ?? 0;
        return num;
    }

    private partial class SqliteDataRowEnumerator(SqliteDataReader reader, SqliteCommand command) : IDataRowEnumerator
    {
        private readonly SqliteDataReader _Reader = reader;
        private readonly SqliteCommand _Command = command;
        /// <summary>
        /// Created by EnsureColumns and shared by every row built in ReadAsync.
        /// </summary>
        private EtlDataTable _Table;

        /// <summary>
        /// Builds the column list from the reader's schema table, once per enumerator. Each result
        /// column becomes an EtlDataColumn typed by its field type, and key columns are added to
        /// PrimaryKeys as well.
        /// </summary>
        private void EnsureColumns()
        {
            // Once both collections are set, later calls return here, so the schema is read only
            // once.
            if (Columns != null && PrimaryKeys != null)
                return;

            var schemaTable = _Reader.GetSchemaTable();
            if (schemaTable == null)
                throw new InvalidOperationException($"No columns in sqlite data.");

            _Table = new EtlDataTable(schemaTable.TableName, StringComparison.OrdinalIgnoreCase);
            Columns = _Table.Columns;
            // PrimaryKeys is the column collection of a separate table named "pks". It holds the
            // same column objects that are in Columns.
            var pksTable = new EtlDataTable("pks", StringComparison.OrdinalIgnoreCase);
            PrimaryKeys = pksTable.Columns;

            for (var i = 0; i < _Reader.FieldCount; i++)
            {
                // A missing field type falls back to string.
                var fieldType = _Reader.GetFieldType(i) ?? typeof(string);
                var columnName = _Reader.GetName(i);
                // Nullability is taken from the schema, since no row has been read yet.
                var isNullable = schemaTable.Rows[i]["AllowDBNull"] is not false;

                var column = new EtlDataColumn(columnName,
                    new EtlColumnDataType(fieldType)) {IsNullable = isNullable};

                Columns.Add(column);

                // The schema table marks key columns in its IsKey column.
                if (schemaTable.Rows[i]["IsKey"] is true)
                    PrimaryKeys.Add(column);
            }
        }

        /// <summary>
        /// Disposes the reader before the command that produced it.
        /// </summary>
        public void Dispose()
        {
            _Reader.Dispose();
            _Command.Dispose();
        }

        /// <summary>
        /// Columns are built before the first read. At the end of data it returns false and
        /// CurrentRow keeps the last row read.
        /// </summary>
        public async Task<bool> ReadAsync(CancellationToken cancellationToken = default)
        {
            EnsureColumns();
            if (!await _Reader.ReadAsync(cancellationToken))
                return false;

            // SQL NULL values come back from GetValue as DBNull.Value.
            var fieldCount = _Reader.GetColumnSchema().Count;
            var values = new object[fieldCount];
            for (var i = 0; i < fieldCount; i++)
                values[i] = _Reader.GetValue(i);

            // Every row references the same _Table, so each row sees the same column set.
            CurrentRow = new EtlDataRow(_Table, values);

            return true;
        }

        /// <summary>
        /// Null until the first ReadAsync that returns true.
        /// </summary>
        public EtlDataRow CurrentRow { get; private set; }


        /// <summary>
        /// The new enumerator owns reader and command, and its Dispose disposes both.
        /// </summary>
        public static SqliteDataRowEnumerator From(SqliteDataReader reader, SqliteCommand command)
        {
            return new SqliteDataRowEnumerator(reader, command);
        }
    }
}
