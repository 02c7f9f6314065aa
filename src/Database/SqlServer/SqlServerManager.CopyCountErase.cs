using Microsoft.Data.SqlClient;
using Calsafen.ETL.Lib.Adapters;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Definition;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Etl.Debugging;
using System.Diagnostics.CodeAnalysis;
using System.Data;
using System.Data.Common;

namespace Calsafen.ETL.Lib.Database.SqlServer
{
	/// <summary>
	/// Class which interacts with the SQL Server
	/// </summary>
	public partial class SqlServerManager : IDisposable, IDatabaseManager<SqlServerSandboxTransaction, SqlCommand>
	{
		/// <summary>
		/// Copies the chosen columns of sourceTable into a new table named by to, using SELECT ...
		/// INTO. When columns is null, every column of sourceTable is copied. An empty or
		/// whitespace whereFilter copies all rows. A take of zero or less adds no TOP limit. For
		/// example, take = 100 with an orderBy copies only the first 100 rows in that order.
		/// </summary>
		[SuppressMessage("Minor Code Smell", "S3267:Loops should be simplified with \"LINQ\" expressions", Justification = "<Pending>")]
		public virtual async Task ExecuteSandBoxTransactionAsync(string sourceTable, CancellationToken cancellationToken, string to, string? whereFilter = null, string?[]? orderBy = null, bool orderDescending = false, int take = 0, string[]? columns = null)
		{
			// If we don't have column-names then get them
			columns ??= await GetColumnNames(sourceTable, cancellationToken).ConfigureAwait(false);

			// Create the command
			SqlCommand? command = CreateCommand();

			try
			{
				// Create the SELECT statement
				SqlSelect select = new();

				// Add the columns
				foreach (string column in columns)
					select.SelectColumns.Add(new SqlColumn(column));

				// Set the INTO
				select.Into = to;

				// Set the FROM
				select.From = new SqlName(sourceTable);

				// Add the where
				if (!string.IsNullOrEmpty(whereFilter))
					select.Conditions.Add(new SqlRaw(whereFilter));

				// Add the order by
				if (orderBy is not null && orderBy.Any())
				{
					// Every entry is added as given and shares the single orderDescending
					// direction, so columns cannot be sorted in mixed directions.
					foreach (string? orderColumn in orderBy)
						select.OrderBy.Add(new(orderColumn!, orderDescending));
				}

				// Add TOP-statement
				if (take > 0)
					select.MaxItems = take;

				// Set the statement into our command
				command.CommandText = select.ToString(Syntax.SqlServer);

				// Log it 
				if (attachedDebugger is not null)
					await attachedDebugger.Log("Executing Statement:" + command.CommandText.Replace(Environment.NewLine, ""), Importance.Trace).ConfigureAwait(false);

				// SELECT INTO creates the target table itself and returns no rows, so a non-query
				// call is enough. The command fails if a table named to already exists.
				await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
			}
			finally
			{
				// Dispose the command as this is a new one
				await command.DisposeAsync().ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Returns the number of entries in a table
		/// </summary>
		/// <param name="tableName">The name of the table we want to know the count of</param>
		/// <param name="throwIfMissing">Whether or not to throw an exception if the table is missing. By default this is true. If false then 0 will be returned if the table is missing</param>
		/// <returns>The number of entries in the table</returns>
		public virtual async Task<long> GetTableCount(string tableName, bool throwIfMissing = true)
		{
			// The existence check runs only when throwIfMissing is false. Otherwise a missing
			// table surfaces as the error from the query itself.
			if(!throwIfMissing && !await ObjectExists(tableName).ConfigureAwait(false))
				return 0;

			SqlCommand? command = CreateCommand();

			try
			{
				// Create the select to count all results
				SqlSelect select = new();
				// The alias "cnt" must match the name read back from the reader below.
				select.SelectColumns.Add(SqlMethods.Count().As("cnt"));
				select.From = new SqlName(tableName);

				// Set the statement into our command
				command.CommandText = select.ToString(Syntax.SqlServer);

				// Log it 
				if (attachedDebugger is not null)
					await attachedDebugger.Log("Executing Statement:" + command.CommandText.Replace(Environment.NewLine, ""), Importance.Trace).ConfigureAwait(false);

				// read reader
				await using SqlDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
				// If the reader returns no row, 0 is returned rather than an exception being
				// thrown.
				return await reader.ReadAsync().ConfigureAwait(false) ? reader.GetInt64("cnt") : 0;
			}
			finally
			{

				// Dispose the command as this is a new one
				await command.DisposeAsync().ConfigureAwait(false);
			}
		}
	
		/// <summary>
		/// Deletes all rows from a table
		/// </summary>
		/// <param name="tableName">The name of the table to delete the results from</param>
		/// <param name="sqlStatement">Additional WHERE-statement for deleting the rows (e.g. "ID = @ID")</param>
		/// <returns></returns>
		public virtual async Task EraseTable(string tableName, string? sqlStatement = null)
		{
			SqlCommand? command = CreateCommand();

			try
			{

				// Erase the temp table
				command.CommandText = string.IsNullOrWhiteSpace(sqlStatement)
					? $"DELETE FROM {Syntax.SqlServer.GetEscapedName(tableName)}"
					: $"DELETE FROM {Syntax.SqlServer.GetEscapedName(tableName)} WHERE {sqlStatement}";
				await command.ExecuteNonQueryAsync().ConfigureAwait(false);
			}
			finally
			{
				// Dispose the command as this is a new one
				await command.DisposeAsync().ConfigureAwait(false);
			}
		}

#if KEPT_OUT // repeats of CreateTable in SqlServerManager.cs, written against SqlSchemaMapper/SqlStatement that exist nowhere
		/// <summary>
		/// Creates an <see cref="EtlDataTable"/> from the given <paramref name="rowEnumerator"/>
		/// </summary>
		/// <param name="tableName">The name of the table</param>
		/// <param name="rowEnumerator">Allows us to access the row-columns / rows of the adapter (depends on the one which we are using)</param>
		/// <param name="cancellationToken">Allows for cancelling the task</param>
		/// <returns>The newly created <see cref="EtlDataTable"/> object</returns>
		public async Task<EtlDataTable> CreateTable(string tableName, IDataRowEnumerator rowEnumerator, CancellationToken cancellationToken)
		{
			// Create a new table
			EtlDataTable newTable = new(tableName, StringComparison.OrdinalIgnoreCase, null);

			// Add columns
			newTable.Columns.AddRange(rowEnumerator.Columns);

			// Actually create the table
			await CreateTable(newTable, cancellationToken).ConfigureAwait(false);

			// Return the table
			return newTable;
		}

		/// <summary>
		/// Builds the CREATE statement from the columns of dataTable and runs it. The table is
		/// created on the server only and no rows are inserted.
		/// </summary>
		public async Task CreateTable(EtlDataTable dataTable, CancellationToken cancellationToken)
		{
			SqlCommand? command = CreateCommand();

			try
			{
				// Create the select-statement which we are going to use
				SqlStatement? statement = SqlSchemaMapper.Map(dataTable);
				// The mapped statement is assigned directly as the command text, so the
				// statement's string form is what gets executed and logged.
				command.CommandText = statement;

				if (attachedDebugger is not null)
					await attachedDebugger.Log("Executing Statement:" + command.CommandText.Replace(Environment.NewLine, ""), Importance.Trace).ConfigureAwait(false);

				// Execute the statement
				await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
			}
			finally
			{
				// Dispose the command
				await command.DisposeAsync().ConfigureAwait(false);
			}
		}
#endif
	}
}
