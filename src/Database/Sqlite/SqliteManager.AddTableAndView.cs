using System.Data;
using System.Text;
using Microsoft.Data.Sqlite;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Etl.Debugging;
using Calsafen.ETL.Lib.Types;

namespace Calsafen.ETL.Lib.Database.Sqlite;

/// <summary>
/// Manager for SQLite database connections.
/// </summary>
public partial class SqliteManager : IDisposable, IDatabaseManager<SqliteSandboxTransaction, SqliteCommand>, IDatabaseManager
{
#if KEPT_OUT // written against a column API and PostgreSQL syntax that this tree does not have
    /// <inheritdoc />
    public async Task<SqliteSandboxTransaction> ImportTable(EtlDataTable dataTable, SqliteSandboxTransaction? transaction, CancellationToken cancellationToken)
    {
        await using var cmd = CreateCommand();

        // When no transaction is passed in, one is started here and returned, so the caller owns
        // it and must commit or dispose the returned object.
        if (transaction == null)
            transaction = await BeginTransaction(cancellationToken).ConfigureAwait(false);

        cmd.Transaction = transaction.AsSqliteTransaction();

        var query = new StringBuilder();
        query.Append($"INSERT INTO {Syntax.GetEscapedName(dataTable.TableName)} (");
        query.Append(string.Join(',', dataTable.Columns.Select(c => Syntax.GetEscapedName(c.Name))));
        var identityColumns = dataTable.Columns.Where(c => c.IsAutoIncrement || 
                                                           c.DefaultValue.GivenValue.IsValueEqual(Database.Constraint.EtlDataDefaultValueGiven.Identity) || 
                                                           c.DefaultValue.GivenValue.IsValueEqual(Database.Constraint.EtlDataDefaultValueGiven.IdentityFull)).Select(c => Syntax.GetEscapedName(c.Name)).ToArray();
        if (identityColumns.Any())
        {
            query.Append(" OVERRIDING SYSTEM VALUE");
            query.Append(") ");
            query.Append("VALUES (");
            query.Append(string.Join(',', identityColumns.Select(_ => "DEFAULT")));
            query.Append(");");
        }
        else
        {
            query.Append(')');
        }

        cmd.CommandText = query.ToString();

        // Cancellation is checked after the statement is built, so a cancelled call neither logs
        // nor executes anything.
        cancellationToken.ThrowIfCancellationRequested();

        // Carriage returns are dropped and newlines become spaces, so each statement logs as a
        // single trace line.
        if (_Debugger != null)
            await _Debugger.Log($"\nSQLite: {cmd.CommandText.Replace("\r", "").Replace('\n', ' ')}", Importance.Trace).ConfigureAwait(false);

        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

        return transaction;
    }
#endif

    /// <inheritdoc />
    public async Task AddTableIfNotExists(string targetTableName, SqliteDataReader columns,
        CancellationToken cancellationToken, string[]? primaryKeys = null)
    {
        // This may be null, in which case every column keeps the string defaults set below.
        var schemaTable = columns.GetSchemaTable();

        var createColumns = new EtlDataTable(targetTableName, StringComparison.OrdinalIgnoreCase);

        for (var i = 0; i < columns.FieldCount; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            var column = columns.GetName(i);

            // Strip a function call around the column name.
            // "MAX(COLUMN)" becomes "COLUMN"
            if (column.IndexOf('(') != -1)
                column = column[(column.LastIndexOf('(') + 1)..];
            // This also trims a trailing part when no '(' was present. For "COUNT(ID)", the
            // previous step leaves "ID)" and this step leaves "ID".
            if (column.IndexOf(')') != -1)
                column = column[..column.IndexOf(')')];

            // Default to string type
            var columnDef = new EtlDataColumn(column, new EtlColumnDataType(typeof(string)));

            // Names from the argument match case-insensitively. Because of |=, the schema check
            // below can only add primary keys and never clears one set here.
            columnDef.IsPrimaryKey |= primaryKeys?.Any(c => string.Equals(c, column, StringComparison.OrdinalIgnoreCase)) == true;

            // Shema may not be always available
            if (schemaTable != null)
            {
                // The schema lookup uses the stripped name, so an aliased or wrapped column may
                // find no match and keep its defaults.
                var col = schemaTable.Rows.Cast<DataRow>().FirstOrDefault(r => string.Equals(r["ColumnName"] as string, column, StringComparison.OrdinalIgnoreCase));
                if (col != null)
                {
                    if (col["IsAutoIncrement"] is bool autoIncrement)
                        columnDef.IsAutoIncrement = autoIncrement;
                    if (col["AllowDBNull"] is bool allowNull)
                        columnDef.IsNullable = allowNull;
                    if (col["IsUnique"] is bool unique)
                        columnDef.IsUnique = unique;
                    if (col["DataType"] is Type dataType)
                        columnDef.DataType = new EtlColumnDataType(dataType);

                    columnDef.IsPrimaryKey |= col["IsKey"] is true;
                }
            }

            createColumns.Columns.Add(columnDef);
        }

        // All columns are collected before anything is created, so a cancellation inside the loop
        // creates no table.
        await CreateTable(createColumns, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task AddView(string viewName, string sqlStatement, CancellationToken cancellationToken)
    {
        if (_Debugger != null)
        {
            await _Debugger.Log($"\nSQLite: {viewName}", Importance.Trace).ConfigureAwait(false);
            await _Debugger.Log($"\n{sqlStatement}", Importance.Trace).ConfigureAwait(false);
        }

        // Only the view name is escaped. The statement text is embedded as given.
        await ExecuteNonQueryAsync($"CREATE VIEW {Syntax.GetEscapedName(viewName)} AS \n{sqlStatement}", cancellationToken).ConfigureAwait(false);
    }

#if KEPT_OUT // repeat of DisposeAsync in SqliteManager.cs
    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // The current transaction is disposed without a commit, so uncommitted work is rolled
        // back.
        var sqliteTransaction = Transaction?.AsSqliteTransaction();
        if (sqliteTransaction != null)
            await sqliteTransaction.DisposeAsync().ConfigureAwait(false);

        // The connection is closed only when this manager opened it; a connection that was already
        // open stays with its owner.
        if (!WasConnectionOpen)
        {
            await Connection.DisposeAsync().ConfigureAwait(false);
            // Clearing the pools releases pooled handles so the database file is no longer held
            // open.
            SqliteConnection.ClearAllPools();
        }
    }
#endif

#if KEPT_OUT // repeat of ExecuteNonQueryAsync in SqliteManager.cs
    /// <inheritdoc />
    public async Task ExecuteNonQueryAsync(string query, CancellationToken cancellationToken)
    {
        await using var cmd = CreateCommand();
        cmd.CommandText = query;
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
#endif
}
