/*
 * Wraps an open SQL Server command and data reader as a row enumerator that produces typed ETL
 * rows. The constructor builds a column table from the reader's fields. It replaces each field's
 * type with one derived from the column schema and drops type parameters except for string, binary
 * and decimal kinds. It also gathers key columns. ReadAsync advances the reader one row at a time,
 * admitting one caller at a time, and copies each field into a fresh row converted to its column's
 * type. Dispose releases the command and reader only when this instance owns them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Types;


namespace Calsafen.ETL.Lib.Adapters.Implementation.SqlServer;


public class SqlServerDataRowReaderEnumerator
    : IDataRowEnumerator
{
    /// <summary>
    /// Starts signaled, so the first WaitOne passes at once. ReadAsync takes the signal and sets it
    /// again in its finally block.
    /// </summary>
    private readonly AutoResetEvent ReadLimiter = new(true);

    // Owned objects ...
    private readonly DbCommand CommandInstance;
    private readonly DbDataReader DataReaderInstance;
    /// <summary>
    /// Read by Dispose to decide whether the command and reader are released here or left to the
    /// caller.
    /// </summary>
    private readonly bool OwnsObjects;
    private readonly EtlDataTable SimpleTable;

    /// <param name="ownsObjects">
    /// If <c>true</c> then <paramref name="command" /> and <paramref name="reader" />
    /// will be disposed with this instance.
    /// </param>
    public SqlServerDataRowReaderEnumerator(SqlCommand command, SqlDataReader reader, bool ownsObjects = true)
    {
        this.CommandInstance    = command;
        this.DataReaderInstance = reader;
        this.OwnsObjects        = ownsObjects;

        // A fresh GUID name keeps each table distinct, and column lookups by name ignore case.
        this.SimpleTable = new(Guid.NewGuid().ToString("D"), StringComparison.OrdinalIgnoreCase);

        var columnSchema = reader.GetColumnSchema();
        var schemaTypes = GetSchemaTypes(columnSchema);

        // Add columns ...
        for (int x = 0; x < reader.FieldCount; x++)
        {
            var columnName = reader.GetName(x);

            // IsKey is nullable, so only an explicit true marks the column as a primary key; null
            // or false does not.
            var column = new EtlDataColumn(
                columnName: columnName,
                dataType: new EtlColumnDataType(reader.GetFieldType(x))
            ) { IsPrimaryKey = columnSchema[x].IsKey == true };

            // Replace type for one from schema
            if (schemaTypes.ContainsKey(column.ColumnName))
            {
               // Lookup ignores case. GetSchemaTypes writes through the indexer, so if two schema
               // columns share a name, the later one's type is used.
               column.DataType = schemaTypes[column.ColumnName];
            }

            // Keep type parameters only for strings, binaries and decimals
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
                default:
                    // Rebuilds the type with the same CLR and DbType but no parameters, discarding
                    // any size appended from ColumnSize in GetColumnType.
                    column.DataType = new(column.DataType.Type, column.DataType.DbType, Array.Empty<int>());
                    break;
            }

            this.SimpleTable.Columns.Add(column);
        }

        this.Columns = this.SimpleTable.Columns;

        // Primary keys
        var keysTable = new EtlDataTable(Guid.NewGuid().ToString("D"), StringComparison.OrdinalIgnoreCase);

        // Key columns are held in a collection bound to a separate table rather than SimpleTable.
        this.PrimaryKeys = new(keysTable);
        this.PrimaryKeys.AddRange(
            this.SimpleTable.Columns.Where(c => c.IsPrimaryKey));
    }

    /// <summary>
    /// Primary keys.
    /// </summary>
    public EtlDataColumnCollection PrimaryKeys { get; private set; }

    /// <summary>
    /// Reads next row asynchronously.
    /// </summary>
    /// <returns>
    /// Returns <c>true</c> if there is any next rows.
    /// If <c>false</c> then there are no more rows to read and the <see cref="CurrentRow"/>
    /// is null.
    /// </returns>
    public async Task<bool> ReadAsync(CancellationToken cancellationToken = default)
    {
        var hasLock = false;

        try
        {
            // Without a timeout, this blocks the calling thread until any other ReadAsync has set
            // the event again. hasLock keeps the finally block from setting an event it never
            // took.
            hasLock = this.ReadLimiter.WaitOne();

            // Proceed to another row
            var next = await this.DataReaderInstance.ReadAsync(cancellationToken).ConfigureAwait(false);

            if (next)
            {
                // Each successful read creates a new row, so a row returned earlier is not
                // overwritten.
                this.CurrentRow = new(this.SimpleTable);

                // Copy values
                for (int x = 0; x < this.DataReaderInstance.FieldCount; x++)
                {
                    var columnName = this.DataReaderInstance.GetName(x);
                    var value      = this.DataReaderInstance.GetValue(x);

                    // Database nulls become plain null before conversion.
                    if (value == DBNull.Value)
                    {
                        value = null;
                    }

                    // Converts to the column's final DataType, which may be the schema-derived
                    // type rather than the reader's field type.
                    this.CurrentRow[columnName] = EtlTypeConverter.ChangeType(value, this.Columns[columnName].DataType);
                }
            }
            else
            {
                this.CurrentRow = null;
            }
            return next;
        }
        finally
        {
            if (hasLock)
            {
                this.ReadLimiter.Set();
            }
        }
    }

    /// <summary>
    /// Columns to read from.
    /// </summary>
    public EtlDataColumnCollection Columns { get; private set; }

    /// <summary>
    /// Current row or null if there is no row which can be read.
    /// </summary>
    public EtlDataRow? CurrentRow { get; private set; }

    public void Dispose()
    {
        // When the instance does not own them, the command and reader stay open for the caller to
        // dispose.
        if (!this.OwnsObjects)
        {
            return;
        }

        this.DataReaderInstance.Dispose();
        this.CommandInstance.Dispose();
    }

    private static IDictionary<string, EtlColumnDataType> GetSchemaTypes(IReadOnlyCollection<DbColumn> schema)
    {
        // Case-insensitive keys match the lookups in the constructor.
        var schemaTypes = new Dictionary<string, EtlColumnDataType>(StringComparer.OrdinalIgnoreCase);

        foreach (var c in schema)
        {
            schemaTypes[c.ColumnName] = GetColumnType(c);
        }

        return schemaTypes;
    }

    private static EtlColumnDataType GetColumnType(DbColumn c)
    {
        // Precision and scale are each optional. For example, precision 18 with scale 2 gives
        // Decimal(18, 2), precision 10 alone gives (10, 0), scale 4 alone gives (38, 4), and
        // neither gives a plain Decimal.
        if (c.DataType == typeof(decimal))
        {
            if (c.NumericPrecision.HasValue)
            {
                if (c.NumericScale.HasValue)
                {
                    return new EtlColumnDataType(
                        DbType.Decimal,
                        c.NumericPrecision.Value, c.NumericScale.Value);
                }
            }

            if (c.NumericPrecision.HasValue)
            {
                return new EtlColumnDataType(
                    DbType.Decimal,
                    c.NumericPrecision.Value, 0);
            }

            if (c.NumericScale.HasValue)
            {
                return new EtlColumnDataType(
                    DbType.Decimal,
                    38, c.NumericScale.Value);
            }

            return new EtlColumnDataType(DbType.Decimal);
        }

        if (c.ColumnSize.HasValue)
        {
            // For example, a DataTypeName of nvarchar with ColumnSize 50 is parsed as
            // "nvarchar(50)".
            return EtlColumnDataType.FromString(c.DataTypeName + "(" + c.ColumnSize.Value + ")");
        }

        // Without a size, the bare type name is parsed.
        return EtlColumnDataType.FromString(c.DataTypeName);
    }
}
