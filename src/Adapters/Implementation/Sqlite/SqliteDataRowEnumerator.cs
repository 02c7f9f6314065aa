/*
 * Streams every row of one SQLite table by running a SELECT * query and converting each record
 * into an EtlDataRow. The first ReadAsync call runs PreProcess, which opens the reader once and
 * builds the column list from the reader's fields. When a schema tracker is supplied, its column
 * types and flags replace the reader's, and its primary key columns are collected. Each later read
 * copies the field values into a new row, converting them to the column types.
 */
using System.Data.Common;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Database.Sqlite;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Types;

namespace Calsafen.ETL.Lib.Adapters.Implementation.Sqlite;

public class SqliteDataRowEnumerator : IDataRowEnumerator
{
    /// <summary>
    /// Optional; when null, columns keep the reader's field types and PrimaryKeys stays empty.
    /// </summary>
    private readonly ISchemaTracker? schemaTracker;

    private readonly string tableName;

    private readonly SqliteManager manager;

    private SqliteCommand? sqlCommand;

    private SqliteDataReader? sqlDataReader;

    private EtlDataTable? DataTable;

    private EtlDataRow? currentDataRow;

    private EtlDataColumnCollection? enumerateColumns;

    private EtlDataColumnCollection? primaryKeys;

    public SqliteDataRowEnumerator(string tableName, SqliteManager manager, ISchemaTracker? schemaTracker = null)
    {
        this.schemaTracker = schemaTracker;
        this.tableName = tableName;
        this.manager = manager;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // The reader is disposed before the command it was opened from.
        sqlDataReader?.Dispose();
        sqlCommand?.Dispose();
    }

    /// <inheritdoc />
    public virtual async Task<bool> PreProcess(CancellationToken cancellationToken = default)
    {
        // A non-null DataTable marks setup as done, so ReadAsync can call PreProcess before every
        // row without repeating the query.
        if (DataTable != null)
        {
            return true;
        }

        DataTable = new(tableName, StringComparison.OrdinalIgnoreCase);

        if (sqlCommand == null)
        {
            sqlCommand = manager.CreateCommand();
            sqlCommand.CommandText = new SqlSelect
            {
                SelectColumns = { SqlValues.Star() },

                From = new SqlName(tableName)
            }.ToString(manager.Syntax);
        }

        // Opened once and left open until Dispose, so rows are streamed rather than loaded at
        // once.
        sqlDataReader ??= await sqlCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        EtlDataTable primaryDataTable = new("PrimaryKeys", StringComparison.OrdinalIgnoreCase);
        PrimaryKeys = primaryDataTable.Columns;

        EtlDataTable? sourceTable = schemaTracker?.GetSchema(tableName);

        foreach (EtlDataColumn enumerateColumn in EnumerateColumns())
        {
            // The lookup is by name; a column missing from the tracked schema keeps its
            // reader-derived type and is never a primary key.
            EtlDataColumn? columnSchema = sourceTable?.Columns[enumerateColumn.ColumnName];

            if (columnSchema != null)
            {
                enumerateColumn.DataType = columnSchema.DataType;
                enumerateColumn.IsAutoIncrement = columnSchema.IsAutoIncrement;
                enumerateColumn.IsUnique = columnSchema.IsUnique;
                enumerateColumn.IsNullable = columnSchema.IsNullable;
                enumerateColumn.IsPrimaryKey = columnSchema.IsPrimaryKey;

                if (enumerateColumn.IsPrimaryKey)
                {
                    PrimaryKeys.Add(enumerateColumn);
                }
            }

            // Every enumerated column is added, whether or not the schema had an entry for it.
            DataTable.Columns.Add(enumerateColumn);
        }

        Columns = DataTable.Columns;

        return true;
    }

    /// <inheritdoc />
    public async Task<bool> ReadAsync(CancellationToken cancellationToken = default)
    {
        await PreProcess(cancellationToken).ConfigureAwait(false);

        // At the end of the result set CurrentRow is cleared, so callers do not see the last row
        // again.
        if (!await sqlDataReader!.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            CurrentRow = null;
            return false;
        }

        CurrentRow = DataTable!.NewRow();

        foreach (EtlDataColumn column in DataTable.Columns)
        {
            string columnName = column.ColumnName;
            object? value = sqlDataReader[column.ColumnName];
            // DBNull from the reader becomes null before conversion.
            value = value == DBNull.Value ? null : value;
            // The target is the column's DataType, which the schema tracker may have replaced with
            // its own type.
            CurrentRow[columnName] = EtlTypeConverter.ChangeType(value, Columns[columnName].DataType);
        }

        return true;
    }

    /// <inheritdoc />
    public EtlDataRow? CurrentRow
    {
        get => currentDataRow;

        private set => currentDataRow = value;
    }

    /// <inheritdoc />
    public EtlDataColumnCollection Columns { get; private set; }

    /// <inheritdoc />
    public EtlDataColumnCollection PrimaryKeys
    {
        get => primaryKeys!;

        private set => primaryKeys = value;
    }

    /// <inheritdoc />
    protected virtual IEnumerable<EtlDataColumn> EnumerateColumns()
    {
        for (int i = 0; i < sqlDataReader!.FieldCount; i++)
        {
            string name = sqlDataReader.GetName(i);

            Type type = sqlDataReader.GetFieldType(i);

            // Columns named last_update_timestamp or starting with two underscores, in any letter
            // case, are left out of both Columns and every row.
            if (string.Equals(name, "last_update_timestamp", StringComparison.OrdinalIgnoreCase) || name.StartsWith("__", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The reader's field type is only a default; PreProcess may overwrite it from the
            // tracked schema.
            EtlDataColumn col = new(name, new EtlColumnDataType(type));
            yield return col;
        }
    }
}
