/*
 * Builds one INSERT statement from an EtlDataTable and runs it on a SqlCommand from CreateCommand,
 * through two explicit interface implementations. The first runs it with no transaction. The
 * second attaches a transaction, opening one when none is passed, and returns it so the caller can
 * commit it or reuse it. Both build the text with the same steps, log it at Trace level when a
 * debug manager is set, and check cancellation before logging and executing.
 */
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Data.SqlClient;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Etl.Debugging;
using Calsafen.ETL.Lib.Database.SqlServer;

namespace Calsafen.ETL.Lib.Database.SqlServer;

public partial class SqlServerManager : IDisposable, IDatabaseManager<SqlServerSandboxTransaction, SqlCommand>, IDatabaseManager
{
    /// <summary>
    /// Runs the statement with no transaction; the await using disposes the command when the method
    /// ends, including when it throws.
    /// </summary>
    async Task IDatabaseManager.SqlBulkInsert(EtlDataTable dataTable, CancellationToken cancellationToken)
    {
        await using SqlCommand command = CreateCommand();

        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append($"INSERT INTO {Syntax.SqlServer.GetEscapedName(dataTable.TableName)} (");
     
        // Every column is named here, server-calculated ones included, each escaped from a value
        // built from the column itself.
        stringBuilder.Append(string.Join(", ", dataTable.Columns.Select(column => Syntax.SqlServer.GetEscapedName(new(column)))));

        // Only columns not calculated server side contribute, each through its
        // ClientCalculatedParameterName, in the order of dataTable.Columns.
        string[] clientCalculatedColumns = dataTable.Columns
                                                .Where(column => !column.IsCalculatedSqlServerSide)
                                                .Select(column => column.ClientCalculatedParameterName)
                                                .ToArray();

        // With no client-side columns nothing is appended, and the list ends after the regular
        // column names.
        if(clientCalculatedColumns.Any())
        {
            stringBuilder.Append($", {Syntax.SqlServer.GetEscapedName($"{Syntax.SqlServer.ParameterPrefix}ClientCalculated{dataTable.TableName}")}");

            // Each name carries its own leading ", ", so joining them with an empty separator
            // avoids doubled commas; for names P1 and P2 this appends ", P1, P2".
            stringBuilder.Append(string.Join(string.Empty, clientCalculatedColumns.Select(columnName =>
                                                                               $", {columnName}")));
        }

        stringBuilder.AppendLine(") VALUES (");

        // This is the same test that made clientCalculatedColumns non-empty, so the VALUES body
        // appears exactly when the extra header names did.
        if(dataTable.Columns.Any(column => !column.IsCalculatedSqlServerSide))
        {
            // The first entry has no leading comma; each following column goes on its own line
            // starting with a tab and ", ".
            stringBuilder.AppendLine($"\t{Syntax.SqlServer.GetEscapedName(dataTable.TableName)}");

            foreach(EtlDataColumn column in dataTable.Columns.Where(column => !column.IsCalculatedSqlServerSide))
                stringBuilder.AppendLine($"\t, {Syntax.SqlServer.GetEscapedName(column.ColumnName)}");
        }

        command.CommandText = stringBuilder.ToString();

        // Checked after the text is built, so a cancelled call neither logs nor executes.
        cancellationToken.ThrowIfCancellationRequested();

        // Any "Parameters:" text is stripped from the logged copy only; the executed text is
        // unchanged.
        if(debugManager is not null)
            await debugManager.Log($"SQL: {command.CommandText.Replace("Parameters:", "")}", Importance.Trace).ConfigureAwait(false);

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    async Task<SqlServerSandboxTransaction> IDatabaseManager<SqlServerSandboxTransaction, SqlCommand>.SqlBulkInsert(EtlDataTable dataTable, SqlServerSandboxTransaction? transaction,
                                    CancellationToken cancellationToken)
    {
        await using SqlCommand command = CreateCommand();

        // A null transaction starts a new one; a passed-in transaction is reused as it is.
        transaction ??= await BeginTransaction(cancellationToken).ConfigureAwait(false);

        command.Transaction = transaction.AsSqlServerTransaction();

        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append($"INSERT INTO {Syntax.SqlServer.GetEscapedName(dataTable.TableName)} (");

        // Same header-building steps as the non-transactional version; a change here has to be
        // made in both.
        stringBuilder.Append(string.Join(", ", dataTable.Columns.Select(column => Syntax.SqlServer.GetEscapedName(new(column)))));

        string[] clientCalculatedColumns = dataTable.Columns
                                                .Where(column => !column.IsCalculatedSqlServerSide)
                                                .Select(column => column.ClientCalculatedParameterName)
                                                .ToArray();

        if(clientCalculatedColumns.Any())
        {
            stringBuilder.Append($", {Syntax.SqlServer.GetEscapedName($"{Syntax.SqlServer.ParameterPrefix}ClientCalculated{dataTable.TableName}")}");

            stringBuilder.Append(string.Join(string.Empty, clientCalculatedColumns.Select(columnName =>
                                                                               $", {columnName}")));
        }

        stringBuilder.AppendLine(") VALUES (");

        if(dataTable.Columns.Any(column => !column.IsCalculatedSqlServerSide))
        {
            stringBuilder.AppendLine($"\t{Syntax.SqlServer.GetEscapedName(dataTable.TableName)}");

            foreach(EtlDataColumn column in dataTable.Columns.Where(column => !column.IsCalculatedSqlServerSide))
                stringBuilder.AppendLine($"\t, {Syntax.SqlServer.GetEscapedName(column.ColumnName)}");
        }

        command.CommandText = stringBuilder.ToString();

        cancellationToken.ThrowIfCancellationRequested();

        if(debugManager is not null)
            await debugManager.Log($"SQL: {command.CommandText.Replace("Parameters:", "")}", Importance.Trace).ConfigureAwait(false);

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        return transaction;
    }
}
