using System.Data;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Transactions;
using Microsoft.Data.SqlClient;
using Calsafen.ETL.Lib.Adapters;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Definition;

namespace Calsafen.ETL.Lib.Database.SqlServer;

public partial class SqlServerManager : IDisposable, IDatabaseManager<SqlServerSandboxTransaction, SqlCommand>, IDatabaseManager
{
    /// <summary>
    /// Throws InvalidOperationException when no table or view with this name exists.
    /// </summary>
    public async Task DropTableOrViewAsync(string tableOrViewName, CancellationToken cancellationToken)
    {
        var dropped = false;

        // A table and a view are checked separately, so if both exist under this name, both are
        // dropped.
        if (await TableExists(tableOrViewName).ConfigureAwait(false))
        {
            dropped = true;

            await using var command = CreateCommand();
            command.CommandText = "DROP TABLE " + Syntax.SqlServer.GetEscapedName(tableOrViewName);

            if (this.attachedDebugger is not null)
            {
                await attachedDebugger.Log($"Execute query block: {Environment.NewLine}{command.CommandText.Replace(Syntax.SqlServer.LineTerminator, Syntax.SqlServer.ExecuteDelimiter)}", Etl.Debugging.Importance.Trace).ConfigureAwait(false);
            }

            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        if (await ViewExists(tableOrViewName).ConfigureAwait(false))
        {
            dropped = true;

            await using var command = CreateCommand();
            command.CommandText = "DROP VIEW " + Syntax.SqlServer.GetEscapedName(tableOrViewName);

            if (this.attachedDebugger is not null)
            {
                await attachedDebugger.Log($"Execute query block: {Environment.NewLine}{command.CommandText.Replace(Syntax.SqlServer.LineTerminator, Syntax.SqlServer.ExecuteDelimiter)}", Etl.Debugging.Importance.Trace).ConfigureAwait(false);
            }

            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Throws only when neither a table nor a view matched; dropping either one counts as
        // success.
        if (!dropped)
            throw new InvalidOperationException("Table or view " + tableOrViewName + " does not exist.");
    }

    public async Task RenameTableAsync(string table, string newName, CancellationToken cancellationToken)
    {
        if (!await TableExists(table).ConfigureAwait(false))
            throw new InvalidOperationException("Table " + table + " does not exist.");

        // sp_rename is called only after both checks pass: the source must exist and the target
        // name must be free.
        if (await TableExists(newName).ConfigureAwait(false))
            throw new InvalidOperationException("Table " + newName + " already exists.");

        var command = CreateCommand();
        await using (command)
        {
            // Both names are passed as escaped string literals, not escaped identifiers, because
            // sp_rename takes them as parameters.
            command.CommandText = Syntax.SqlServer.ExecuteSystemProcedure + "sp_rename " + Syntax.SqlServer.GetEscapedString(table) + ", " + Syntax.SqlServer.GetEscapedString(newName) + Syntax.SqlServer.LineTerminator;

            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<IDataRowEnumerator> ExecuteReaderAsync(string query, CancellationToken cancellationToken = default)
    {
        var command = CreateCommand();
        command.CommandText = query;

        if (this.attachedDebugger is not null)
        {
            await attachedDebugger.Log($"Execute query block: {Environment.NewLine}{command.CommandText.Replace(Syntax.SqlServer.LineTerminator, Syntax.SqlServer.ExecuteDelimiter)}", Etl.Debugging.Importance.Trace).ConfigureAwait(false);
        }

        var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // The command is not disposed here; it is handed to the enumerator with the open reader,
        // so disposing the enumerator must release both.
        return SqlServerDataRowEnumerator.Create(reader, command);
    }

#if KEPT_OUT // repeat of TableExists in SqlServerManager.cs
    public async Task<bool> TableExists(string tableName)
    {
        await using var command = CreateCommand();
        // OBJECT_ID with type 'U' matches user tables only, so a view with this name yields 0.
        command.CommandText = "SELECT CASE WHEN OBJECT_ID(" + Syntax.SqlServer.GetEscapedString(tableName) + ", 'U') IS NOT NULL THEN 1 ELSE 0 END";

        await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        // An empty result is treated as "does not exist" rather than an error.
        if (!await reader.ReadAsync().ConfigureAwait(false))
            return false;

        return reader.GetInt32(0) == 1;
    }
#endif
}
