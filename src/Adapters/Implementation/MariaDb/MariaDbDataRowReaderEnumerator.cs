/*
 * Wraps an open MySqlConnector data reader as a row enumerator that yields typed EtlDataRow
 * values. The constructor builds an ETL schema once from the reader's column metadata, preferring
 * the declared database type over the CLR field type, and collects key columns. Each ReadAsync
 * call advances the reader and fills CurrentRow by converting every field to its column type.
 * Dispose releases the reader and command only when the enumerator owns them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Types;
using MySqlConnector;

namespace Calsafen.ETL.Lib.Adapters.Implementation.MariaDb;
public class MariaDbDataRowReaderEnumerator : IDataRowEnumerator
{
	/// <summary>
	/// Starts signaled so the first ReadAsync proceeds; each call takes it and sets it again in
	/// finally, so concurrent reads run one at a time and never interleave CurrentRow.
	/// </summary>
	private readonly AutoResetEvent _semaphote = new(true);
	private readonly DbCommand _command;
	private readonly DbDataReader _reader;
	private readonly bool _ownsObjects;
	private readonly EtlDataTable _resultSchema;

	public MariaDbDataRowReaderEnumerator(MySqlCommand command, DbDataReader reader, bool ownsObjects = true)
	{
		_command = command;
		_reader = reader;
		_ownsObjects = ownsObjects;
		_resultSchema = new EtlDataTable(nameof(_resultSchema), StringComparison.OrdinalIgnoreCase);
		var columnSchema = reader.GetColumnSchema();
		var dbColumnsSchema = GetSchemaFromDbColumns(columnSchema);
		for (var i = 0; i < reader.FieldCount; i++)
		{
			// IsKey is nullable, so an unknown key flag counts as not a key.
			var column = new EtlDataColumn(reader.GetName(i), new EtlColumnDataType(reader.GetFieldType(i))) { IsPrimaryKey = columnSchema[i].IsKey == true };
			// Names match case-insensitively; a column absent from the metadata map keeps the type
			// built from its CLR field type.
			if (dbColumnsSchema.ContainsKey(column.ColumnName))
				column.DataType = dbColumnsSchema[column.ColumnName];
			switch (column.DataType.DbType)
			{
				case DbType.AnsiString:
				case DbType.Binary:
				case DbType.Decimal:
				case DbType.String:
				case DbType.VarNumeric:
				case DbType.AnsiStringFixedLength:
				case DbType.StringFixedLength:
					break;
				// Only the listed kinds keep the type parsed from metadata; all others are rebuilt
				// from just their CLR type and DbType.
				default:
					column.DataType = new EtlColumnDataType(column.DataType.Type, column.DataType.DbType);
					break;
			}
			_resultSchema.Columns.Add(column);
		}

		Columns = _resultSchema.Columns;
		PrimaryKeys = new EtlDataTable(nameof(PrimaryKeys), StringComparison.OrdinalIgnoreCase).Columns;
		PrimaryKeys.AddRange(_resultSchema.Columns.Where(c => c.IsPrimaryKey));
	}

	public EtlDataColumnCollection PrimaryKeys { get; private set; }

	public async Task<bool> ReadAsync(CancellationToken cancellationToken = default)
	{
		_semaphote.WaitOne();
		try
		{
			var moreData = await _reader.ReadAsync(cancellationToken).ConfigureAwait(false);
			if (moreData)
			{
				CurrentRow = _resultSchema.NewRow();
				for (var i = 0; i < _reader.FieldCount; i++)
				{
					var columnName = _reader.GetName(i);
					var value = _reader.GetValue(i);
					// SQL NULL arrives as DBNull and is turned into a plain null before
					// conversion.
					if (value == DBNull.Value)
						value = null;
					CurrentRow[columnName] = EtlTypeConverter.ChangeType(value, Columns[columnName].DataType);
				}
			}
			else
			{
				// Cleared at end of data so no stale row remains after the last record.
				CurrentRow = null;
			}

			return moreData;
		}
		finally
		{
			_semaphote.Set();
		}
	}

	public EtlDataColumnCollection Columns { get; private set; }

	public EtlDataRow CurrentRow { get; private set; }

	public void Dispose()
	{
		if (_ownsObjects)
		{
			_reader.Dispose();
			_command.Dispose();
		}
	}

	static IDictionary<string, EtlColumnDataType> GetSchemaFromDbColumns(IReadOnlyCollection<DbColumn> columns)
	{
		var columnSchema = new Dictionary<string, EtlColumnDataType>(StringComparer.OrdinalIgnoreCase);
		foreach (var column in columns)
		{
			if (column.DataType == typeof(decimal))
			{
				// Missing parts get defaults: precision 10 alone gives (10, 0), scale 2 alone
				// gives (38, 2).
				if (column.NumericPrecision.HasValue && column.NumericScale.HasValue)
					columnSchema[column.ColumnName] = new (DbType.Decimal, column.NumericPrecision.Value, column.NumericScale.Value);
				else if (column.NumericPrecision.HasValue)
					columnSchema[column.ColumnName] = new (DbType.Decimal, column.NumericPrecision.Value, 0);
				else if (column.NumericScale.HasValue)
					columnSchema[column.ColumnName] = new (DbType.Decimal, 38, column.NumericScale.Value);
				else
					columnSchema[column.ColumnName] = new (DbType.Decimal);
			}
			else if (column.ColumnSize.HasValue && !column.DataTypeName.Contains('('))
			{
				// The size is appended only when the name has none, so varchar with size 50
				// becomes varchar(50), while a name already holding parentheses is parsed
				// unchanged.
				columnSchema[column.ColumnName] = EtlColumnDataType.FromString(column.DataTypeName + '(' + column.ColumnSize.Value + ')');
			}
			else
			{
				columnSchema[column.ColumnName] = EtlColumnDataType.FromString(column.DataTypeName);
			}
		}
		return columnSchema;
	}

}
