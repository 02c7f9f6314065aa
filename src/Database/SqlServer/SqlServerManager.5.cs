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
			// Columns default to string and keep that type when the schema table gives no match
			// for the name.
			var etlDataColumn = new EtlDataColumn(columnName, new EtlColumnDataType(typeof(string)));
			// Caller-supplied keys match names case-insensitively; the compound assignment keeps a
			// flag once set.
			etlDataColumn.IsPrimaryKey |= primaryKeys?.Any(k => k.Equals(columnName, StringComparison.OrdinalIgnoreCase)) == true;
			if (schemaTable is not null)
			{
				var dataColumn = schemaTable.Columns.Contains(columnName) ? schemaTable.Columns[columnName] : null;
				if (dataColumn is not null)
				{
					etlDataColumn.IsAutoIncrement = dataColumn.AutoIncrement;
					etlDataColumn.IsNullable = dataColumn.AllowDBNull;
					etlDataColumn.IsUnique = dataColumn.Unique;
					etlDataColumn.DataType = new EtlColumnDataType(dataColumn.DataType);
					// A column is a key if either the caller or the schema marks it.
					etlDataColumn.IsPrimaryKey |= schemaTable.PrimaryKey.Any(c => c == dataColumn);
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
			throw new ArgumentException("The table does not exist in the database.");
		}
		var columnExists = await ColumnExists(tableName, "id").ConfigureAwait(false);
		if (columnExists)
		{
			return;
		}
		await using var command = CreateCommand();
		command.CommandText = $"DELETE FROM {Syntax.GetEscapedName(tableName)} WHERE id;";
		await command.ExecuteNonQueryAsync().ConfigureAwait(false);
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
		return (T?)await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
	}
	/// <inheritdoc/>
	public async Task<string[]> GetPrimaryKeysAsync(string tableName, CancellationToken cancellationToken = default)
	{
		await using var command = CreateCommand();
		// Returns identity columns, matched by table name in any schema.
		command.CommandText = "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_NAME = @tableName AND COLUMNPROPERTY(OBJECT_ID(QUOTENAME(TABLE_SCHEMA) + '.' + QUOTENAME(TABLE_NAME)), COLUMN_NAME, 'IsIdentity') = 1;";
		command.Parameters.AddWithValue("@tableName", tableName);
		await using var columns = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
		// The case-insensitive set merges duplicate names, such as the same table in two schemas.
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
