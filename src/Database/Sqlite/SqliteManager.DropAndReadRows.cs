using System.Data;

using MySqlConnector;

using Calsafen.ETL.Lib.Adapters;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Etl.Debugging;

using IsolationLevel = System.Data.IsolationLevel;

namespace Calsafen.ETL.Lib.Database.Sqlite;

public partial class SqliteManager : IDisposable, IDatabaseManager<SqliteSandboxTransaction, Microsoft.Data.Sqlite.SqliteCommand>, IDatabaseManager
{
	/// <summary>
	/// Checks tables first, then views, and throws only when the name matches neither. A name found
	/// as both runs both commands.
	/// </summary>
	public async Task DropTableOrView(string tableOrViewName, CancellationToken cancellationToken)
	{
		bool found = false;
		if (await TableExists(tableOrViewName).ConfigureAwait(continueOnCapturedContext: false))
		{
			found = true;
			await using Microsoft.Data.Sqlite.SqliteCommand sqliteCommand = CreateCommand();
			sqliteCommand.CommandText = "DROP TABLE " + Syntax.GetEscapedName(tableOrViewName);
			if (_Debugger != null)
			{
				// Newlines are shown as "\n" so each issued command stays on one trace line.
				await _Debugger.Log("Issued command: " + sqliteCommand.CommandText.Replace(Environment.NewLine, "\\n"), Importance.Trace).ConfigureAwait(continueOnCapturedContext: false);
			}
			await sqliteCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		}
		if (await ViewExists(tableOrViewName).ConfigureAwait(continueOnCapturedContext: false))
		{
			found = true;
			await using Microsoft.Data.Sqlite.SqliteCommand sqliteCommand2 = CreateCommand();
			sqliteCommand2.CommandText = "DROP VIEW " + Syntax.GetEscapedName(tableOrViewName);
			if (_Debugger != null)
			{
				await _Debugger.Log("Issued command: " + sqliteCommand2.CommandText.Replace(Environment.NewLine, "\\n"), Importance.Trace).ConfigureAwait(continueOnCapturedContext: false);
			}
			await sqliteCommand2.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		}
		if (!found)
		{
			throw new InvalidOperationException("No table or view named " + tableOrViewName + " was found.");
		}
	}

#if KEPT_OUT // repeat of RenameTable in SqliteManager.cs
	public async Task RenameTable(string tableName, string newName, CancellationToken cancellationToken)
	{
		await using Microsoft.Data.Sqlite.SqliteCommand sqliteCommand = CreateCommand();
		// Both names are escaped through Syntax, so names with spaces or quotes stay single
		// identifiers.
		sqliteCommand.CommandText = $"ALTER TABLE {Syntax.GetEscapedName(tableName)} RENAME TO {Syntax.GetEscapedName(newName)};";
		await sqliteCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
	}
#endif

	public async Task<IDataRowEnumerator> ReadRows(string query, CancellationToken cancellationToken)
	{
		Microsoft.Data.Sqlite.SqliteCommand command = CreateCommand();
		command.CommandText = query;
		if (_Debugger != null)
		{
			await _Debugger.Log("Issued command: " + command.CommandText.Replace(Environment.NewLine, "\\n"), Importance.Trace).ConfigureAwait(continueOnCapturedContext: false);
		}
		// The reader and the command both go to the enumerator, which must dispose them; the
		// command is not disposed here because the reader still needs it while rows are streamed.
		return SqliteDataRowEnumerator.From(await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false), command);
	}

#if KEPT_OUT // repeat of TableExists in SqliteManager.cs
	public async Task<bool> TableExists(string tableName)
	{
		await using Microsoft.Data.Sqlite.SqliteCommand sqliteCommand = CreateCommand();
		// The type filter keeps views with the same name from counting as tables.
		SqlSelect sqlSelect = new SqlSelect().WithColumns((ISqlToken)SqlMethods.Count().As("count")).WithFrom("sqlite_master").WithCondition(SqlOperands.Equals("type", "table")).WithCondition(SqlOperands.Equals("name", tableName));
		sqliteCommand.CommandText = sqlSelect.ToString(Syntax);
		// No cancellation token is taken here, so this lookup always runs to completion.
		await using Microsoft.Data.Sqlite.SqliteDataReader reader = await sqliteCommand.ExecuteReaderAsync(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
		// A COUNT query always returns one row, so this branch only guards against an empty
		// result.
		if (!await reader.ReadAsync().ConfigureAwait(continueOnCapturedContext: false))
		{
			return false;
		}
		// The column alias "count" set in the select is what this read looks up; renaming one
		// needs the other renamed too.
		return reader.GetInt32("count") != 0;
	}
#endif
}
