using Microsoft.Data.Sqlite;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Definition.DataTable;
using System.Text;

namespace Calsafen.ETL.Lib.Database.Sqlite {

	/// <summary>
	/// SQLite <see cref="IDatabaseManager"/> implementation.<br />
	/// This Manager does NOT automatically Close and Dispose the <see cref="SqliteConnection"/>, because different instances of a <see cref="IDatabaseManager"/> may use the same connection ("sandbox transaction" such as using keyword).
	/// </summary>
	public partial class SqliteManager : IDisposable, IDatabaseManager<SqliteSandboxTransaction, SqliteCommand> {

		/// <inheritdoc cref="IDatabaseManager.GetColumnNameWithCaseInsensitiveComparison(string, string, CancellationToken)" />
		public async Task<string?> GetColumnNameWithCaseInsensitiveComparison(string tableOrViewName, string columnName, CancellationToken cancellationToken) {
			await using (SqliteCommand command = CreateCommand()) {
				command.CommandText = $"PRAGMA table_info({Syntax.GetEscapedName(tableOrViewName)});";
				await using (SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false)) {
					while (await reader.ReadAsync(cancellationToken)) {
						if (reader.GetString(1).Equals(columnName, StringComparison.OrdinalIgnoreCase)) {
							string? name = reader.GetString(1);
							// The name is returned as stored, and null
							// when empty; with no match at all the method also returns null.
							return string.IsNullOrEmpty(name) ? null : name;
						}
					}
				}
			}
			return null;
		}

		/// <inheritdoc cref="IDatabaseManager.GetColumnNamesWithWildcard(string, string?, CancellationToken)" />
		public async Task<string[]> GetColumnNamesWithWildcard(string tableOrViewName, string? wildcard, CancellationToken cancellationToken) {
			// A set, so duplicates are dropped; the order is not kept.
			HashSet<string> columns = [];
			await using (SqliteCommand command = CreateCommand()) {
				var sql = new SqlSelect()
					.WithColumns("Name")
					.WithFrom("PRAGMA_TABLE_INFO")
					// Without a schema argument the pragma looks in the temp and then the main schema;
					// a condition on the schema column would compare its NULL and keep no row.
					.WithCondition(SqlOperands.Equals(new SqlColumn("arg"), new SqlRaw("@tableOrViewName")));
				command.Parameters.AddWithValue("@tableOrViewName", tableOrViewName);
				if (wildcard != null) {
					// The LIKE condition is added next to the table condition, so a null wildcard
					// lists every column of the table.
					sql = sql.WithCondition(SqlOperands.Like(new SqlColumn("name"), wildcard));
				}

				command.CommandText = sql.ToString(Syntax);
				if (_Debugger != null) {
					// Newlines are escaped so the whole statement fits on one trace line.
					await _Debugger.Log($"[SQL Code] {command.CommandText.Replace("\n", "\\n")}", Lib.Etl.Debugging.Importance.Trace).ConfigureAwait(false);
				}

				await using (SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false)) {
					while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) {
						string columnName = (string)reader["Name"];
						columns.Add(columnName);
					}
				}

				return columns.ToArray();
			}
		}

		/// <inheritdoc cref="IDatabaseManager.UpdateTableWithStatement(string, IReadOnlyList{string}, string, CancellationToken)" />
		public async Task UpdateTableWithStatement(string tableName, IReadOnlyList<string> columns, string sqlStatement, CancellationToken cancellationToken) {
			await using (SqliteCommand command = CreateCommand()) {
				command.CommandText = $"UPDATE {Syntax.GetEscapedName(tableName)} SET ";
				// With no columns the statement becomes "UPDATE t SET " followed by sqlStatement
				// as is, so the caller must then supply the full assignment list. With columns it
				// becomes "SET (a, b) = " followed by sqlStatement, which must give one value per
				// column in the same order.
				if (columns.Any()) {
					command.CommandText += "(";
					for (int i = 0; i < columns.Count; i++) {
						if (i > 0) {
							command.CommandText += ", ";
						}

						command.CommandText += Syntax.GetEscapedName(columns[i]);
					}

					command.CommandText += ") = ";
				}

				command.CommandText += sqlStatement;
				// The cancellation token is not passed here, so cancelling does not stop a running
				// update.
				await command.ExecuteNonQueryAsync().ConfigureAwait(false);
			}
		}

#if KEPT_OUT // written against a connection, row and transaction API that this tree does not have
		/// <summary>
		/// Gets the <see cref="SqliteCommand"/> object and its <see cref="SqliteSandboxTransaction"/> required to build a query for the insertion of the <paramref name="data"/>.<br />
		/// May be overridden to use a different type of command than the <see cref="SqliteCommand"/>.
		/// </summary>
		/// <param name="table">Table definition used to get the connection and the name of the target table where the <paramref name="data"/> will be inserted.</param>
		/// <param name="data"><see cref="Lib.Definition.DataTable.EtlDataRow"/> to insert.</param>
		/// <param name="transaction">Optional <see cref="SqliteSandboxTransaction"/> to use for the operation. If <see langword="null" />, a dedicated transaction is instantiated.</param>
		/// <param name="cancellationToken"><see cref="CancellationToken"/> used for the async command execution and to cancel the <see cref="Task"/> itself.</param>
		/// <returns>
		///	The insert <see cref="SqliteCommand"/> not yet fully defined and the <see cref="SqliteSandboxTransaction"/> associated to it.<br />
		/// A <see cref="Task"/> used for the command initialization.
		/// </returns>
		public async Task<(SqliteCommand command, SqliteSandboxTransaction transaction)> GetCommand(EtlDataTable table, EtlDataRow data, SqliteSandboxTransaction? transaction = null, CancellationToken cancellationToken = default) {
			SqliteCommand result = Connection.CreateCommand();

			// The VALUES list has no column names, so it relies on data.Fields matching the
			// table's column order and count.
			StringBuilder statement = new StringBuilder($"INSERT INTO {result.QuoteIdentifier(table.TableName)} VALUES (");
			for (int i = 0; i < data.Fields.Count; i++) {
				// Parameters are numbered from 1, so a row of three fields gives "@P1, @P2, @P3";
				// callers must bind values under these names.
				string paramName = $"@P{i + 1}";
				statement.Append($"{(i != 0 ? ", " : "")}{paramName}");
			}

			statement.Append(')');
			result.CommandText = statement.ToString();

			// When transactions are off, the command is returned with the transaction given, which
			// may be null.
			if (UseTransactions) {
				if (transaction == null) {
					transaction = await BeginTransaction(cancellationToken).ConfigureAwait(false);
				}
				await transaction.Manage(result).ConfigureAwait(false);
			}

			return (result, transaction);
		}
#endif

	}

}
