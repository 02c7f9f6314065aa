using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Etl.Debugging;

namespace Calsafen.ETL.Lib.Database.Sqlite;

public partial class SqliteManager : IDisposable, IDatabaseManager<SqliteSandboxTransaction, SqliteCommand>
{
    /// <summary>
    /// This is the public form that returns the interface type. The explicit implementation below
    /// returns the concrete SQLite transaction.
    /// </summary>
    public async Task<ISandboxTransaction> GetTransaction(CancellationToken cancellationToken) => await BeginTransaction(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Create datatable if it does not exist
    /// </summary>
    /// <param name="dataTable">Can use an inferred datatable</param>
    /// <param name="transaction"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<ISandboxTransaction> CreateTable(EtlDataTable dataTable, ISandboxTransaction? transaction, CancellationToken cancellationToken)
    {
        return await CreateTable(dataTable, (SqliteSandboxTransaction?)transaction, cancellationToken);
    }

    /// <summary>
    /// Insert a row into a table
    /// </summary>
    /// <param name="table"></param>
    /// <param name="data"></param>
    /// <param name="command">The command that will be used. Should be created in a using block to ensure prepared statement is disposed</param>
    /// <param name="transaction"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<(IDbCommand, ISandboxTransaction)> InsertRow(
        EtlDataTable table,
        EtlDataRow data,
        IDbCommand? command,
        ISandboxTransaction? transaction,
        CancellationToken cancellationToken)
    {
        // These casts require a SqliteCommand and SqliteSandboxTransaction, or null. Any other
        // implementation throws InvalidCastException.
        var (sqliteCommand, sqliteTransaction) = await InsertRow(table, data, (SqliteCommand?)command, (SqliteSandboxTransaction?)transaction, cancellationToken).ConfigureAwait(false);

        return (sqliteCommand, sqliteTransaction);
    }

    /// <summary>
    /// Insert a row into a table
    /// </summary>
    /// <param name="targetTableName"></param>
    /// <param name="row"></param>
    /// <param name="transaction"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<ISandboxTransaction> InsertRow(
        string targetTableName,
        IReadOnlyDictionary<string, object?> row,
        ISandboxTransaction? transaction,
        CancellationToken cancellationToken)
    {
        return await InsertRow(targetTableName, row, (SqliteSandboxTransaction?)transaction, cancellationToken).ConfigureAwait(false);
    }

#if KEPT_OUT // no interface declares GetTransaction; the public GetTransaction above serves
    async Task<SqliteSandboxTransaction> IDatabaseManager<SqliteSandboxTransaction, SqliteCommand>.GetTransaction(CancellationToken cancellationToken)
    {
        return await BeginTransaction(cancellationToken).ConfigureAwait(false);
    }
#endif

    /// <summary>
    /// Remove columns from a table
    /// </summary>
    /// Copies the original table, removes the columns then moves the table back
    public async Task RemoveColumns(string tableName, CancellationToken cancellationToken, params IEnumerable<string> removedColumns)
    {
        // Matching is case-insensitive, so removing "Name" also drops a column called "NAME".
        // Names that don't exist are ignored, and if nothing matches the table is still copied and
        // swapped.
        var columns = (await GetColumnNames(tableName, cancellationToken).ConfigureAwait(false)).Except(removedColumns, StringComparer.OrdinalIgnoreCase).ToArray();

        // The copy is written to "<table>_new". A table that already has that name would clash
        // with the copy.
        await CopyTable(tableName, tableName + "_new", null, columns, null, false, -1, cancellationToken).ConfigureAwait(false);

        // Cancelling here leaves the original untouched and the "_new" copy behind.
        cancellationToken.ThrowIfCancellationRequested();

        await using var command = CreateCommand();

        // The names are swapped: oldTable is the fresh copy, which gets renamed, and newTable is
        // the original, which gets dropped.
        var oldTable = Syntax.GetEscapedName(tableName + "_new");
        var newTable = Syntax.GetEscapedName(tableName);
        // The original has to be dropped before the rename, because the copy can't take a name
        // that is still in use.
        command.CommandText = $"DROP TABLE {newTable}";

        if (_Debugger != null)
        {
            // Newlines are escaped so that each statement shows up as one trace line.
            await _Debugger.Log(command.CommandText.Replace("\n", "\\n"), Importance.Trace).ConfigureAwait(false);
        }

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

        // Cancelling between the drop and the rename leaves only the "_new" table, with the
        // original name gone.
        cancellationToken.ThrowIfCancellationRequested();

        command.CommandText = $"ALTER TABLE {oldTable} RENAME TO {newTable}";

        if (_Debugger != null)
        {
            await _Debugger.Log(command.CommandText.Replace("\n", "\\n"), Importance.Trace).ConfigureAwait(false);
        }

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
