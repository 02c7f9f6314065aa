#region Using
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Types;
#endregion
namespace Calsafen.ETL.Lib.Database.SqlServer;
/// <summary>
/// Manages SQL Server database connections and operations for ETL processes.
/// </summary>
public partial class SqlServerManager : IDisposable, IDatabaseManager<SqlServerSandboxTransaction, SqlCommand>
{
	/// <inheritdoc/>
	public async Task CreateTableFromReaderAsync(SqlDataReader columns, string targetTableName, CancellationToken cancellationToken = default, string[]? primaryKeys = null)
	{
		var schemaTable = columns.GetSchemaTable();
		var etlDataTable = new EtlDataTable(targetTableName, StringComparison.OrdinalIgnoreCase, null);
		for (var i = 0; i < columns.FieldCount; i++)
		{
			cancellationToken.ThrowIfCancellationRequested();
			var columnName = columns.GetName(i);
			if (columnName.IndexOf('(') != -1)
			{
				// Keeps only the text after the last '(', so an expression header such as
				// "MAX(Price)" becomes "Price)" and nested "A(B(C))" becomes "C))".
				columnName = columnName[(columnName.LastIndexOf('(') + 1)..];
			}
			if (columnName.IndexOf(')') != -1)
			{
				// Cuts at the first ')', finishing the examples above as "Price" and "C".
				columnName = columnName[..columnName.IndexOf(')')];
			}
			// Columns default to string and keep that type when the schema table has no row
			// for the column.
			var etlDataColumn = new EtlDataColumn(columnName, new EtlColumnDataType(typeof(string)));
			// Caller-supplied keys match names case-insensitively; the compound assignment keeps a
			// flag once set.
			etlDataColumn.IsPrimaryKey |= primaryKeys?.Any(k => k.Equals(columnName, StringComparison.OrdinalIgnoreCase)) == true;
			if (schemaTable is not null)
			{
				var dataColumn = i < schemaTable.Rows.Count ? schemaTable.Rows[i] : null;
				if (dataColumn is not null)
				{
					etlDataColumn.IsAutoIncrement = dataColumn["IsAutoIncrement"] is true;
					etlDataColumn.IsNullable = dataColumn["AllowDBNull"] is true;
					etlDataColumn.IsUnique = dataColumn["IsUnique"] is true;
					if (dataColumn["DataType"] is Type dataType)
					{
						etlDataColumn.DataType = new EtlColumnDataType(dataType);
					}
					// A column is a key if either the caller or the schema marks it.
					etlDataColumn.IsPrimaryKey |= dataColumn["IsKey"] is true;
				}
			}
			etlDataTable.Columns.Add(etlDataColumn);
		}
		await CreateTable(etlDataTable, cancellationToken).ConfigureAwait(false);
	}
	/// <inheritdoc/>
	public async Task CreateViewAsync(string viewName, string sqlStatement, CancellationToken cancellationToken = default)
	{
		await using var command = CreateCommand();
		// Only the view name is escaped; the statement text is inserted as given.
		command.CommandText = $"CREATE VIEW {(global::Calsafen.ETL.Lib.Database.Syntax.SqlServer.GetEscapedName(viewName))} AS {sqlStatement}";
		await command.ExecuteNonQueryAsync().ConfigureAwait(false);
	}
#if KEPT_OUT // repeat of DisposeAsync in SqlServerManager.cs
	/// <inheritdoc/>
	public async ValueTask DisposeAsync()
	{
		// The transaction is released before its connection.
		var transaction = Transaction?.AsSqlServerTransaction();
		if (transaction is not null)
		{
			await transaction.DisposeAsync().ConfigureAwait(false);
		}
		// In sandbox mode only the transaction is released; the connection and pools are left
		// untouched.
		if (!IsSandbox)
		{
			await Connection.DisposeAsync().ConfigureAwait(false);
			// This clears the pools of every connection string in the process, not just this
			// connection's.
			SqlConnection.ClearAllPools();
		}
	}
#endif
	/// <inheritdoc/>
	public async Task DropTableIfExistsAsync(string tableName, CancellationToken cancellationToken = default)
	{
		var tableExists = await TableExists(tableName);
		if (!tableExists)
		{
			return;
		}
		await using var command = CreateCommand();
		command.CommandText = $"DROP TABLE {Syntax.GetEscapedName(tableName)};";
		await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
	}
	/// <inheritdoc/>
	public async Task NonQueryAsync(string query, CancellationToken cancellationToken = default)
	{
		await using var command = CreateCommand();
		command.CommandText = query;
		await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
	}
	/// <inheritdoc/>
	public async Task<T?> ScalarAsync<T>(string query, CancellationToken cancellationToken = default)
	{
		await using var command = CreateCommand();
		command.CommandText = query;
		var result = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
		return result is null or DBNull ? default : (T?)result;
	}
	/// <inheritdoc/>
	public async Task<string[]> GetPrimaryKeysAsync(string tableName, CancellationToken cancellationToken = default)
	{
		await using var command = CreateCommand();
		// Returns primary-key columns of the named table as resolved in the default schema.
		command.CommandText = "SELECT c.name AS COLUMN_NAME FROM sys.indexes i JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id WHERE i.is_primary_key = 1 AND i.object_id = OBJECT_ID(QUOTENAME(@tableName));";
		command.Parameters.AddWithValue("@tableName", tableName);
		await using var columns = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
		// The case-insensitive set merges duplicate names.
		var primaryKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		while (await columns.ReadAsync(cancellationToken).ConfigureAwait(false))
		{
			var primaryKey = columns["COLUMN_NAME"] as string;
			// NULL or empty names are skipped.
			if (!string.IsNullOrEmpty(primaryKey))
			{
				primaryKeys.Add(primaryKey);
			}
		}
		return primaryKeys.ToArray();
	}
}
