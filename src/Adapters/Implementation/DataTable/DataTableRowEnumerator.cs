/*
 * Exposes a DataTable as a forward-only row enumerator, rebuilding its columns, keys and each row
 * as the library's own table types. Each ReadAsync call advances an index and copies the next
 * source row into a fresh row, until the table ends or the optional row limit is reached.
 */
using Calsafen.ETL.Lib.Types;
using Calsafen.ETL.Lib.Definition.DataTable;

namespace Calsafen.ETL.Lib.Adapters.Implementation.DataTable;

public class DataTableRowEnumerator: IDataRowEnumerator, IDisposable
{
    private readonly System.Data.DataTable _mDataTable;
    private readonly int _mNumberOfRowsToRead;
    private int _mCurrentRowIndex;

    private readonly EtlDataTable _mTableBase;

    /// <summary>
    /// Passes -1 as the limit, which ReadAsync treats as no limit because only positive limits are
    /// checked.
    /// </summary>
    public DataTableRowEnumerator(System.Data.DataTable dataTable)
        : this(dataTable, -1)
    { }
    public DataTableRowEnumerator(System.Data.DataTable dataTable, int maxNumberOfRows)
    {
        // Starts before the first row, so the first ReadAsync lands on index 0.
        _mCurrentRowIndex = -1;

        _mDataTable = dataTable;
        _mNumberOfRowsToRead = maxNumberOfRows;

        _mTableBase = new EtlDataTable(dataTable.TableName, StringComparison.OrdinalIgnoreCase);

        Columns = _mTableBase.Columns;

        foreach (System.Data.DataColumn c in dataTable.Columns.OfType<System.Data.DataColumn>())
        {
            Columns.Add(new EtlDataColumn(c.ColumnName, new EtlColumnDataType(c.DataType))
            {
                IsNullable = c.AllowDBNull, IsUnique = c.Unique
            });
        }

        // Key columns sit in a collection tied to a separate helper table, but its entries are the
        // same column objects as in Columns, and key names not found there are skipped.
        var t = new EtlDataTable("Primaries from table", StringComparison.OrdinalIgnoreCase);

        PrimaryKeys = new EtlDataColumnCollection(t);

        foreach (var primaryKeyColumnName in dataTable.PrimaryKey.Select(c => c.ColumnName))
        {
            var column = Columns[primaryKeyColumnName];
            if (column != null)
                PrimaryKeys.Add(column);
        }
    }
    public void Dispose()
    {
    }
    public EtlDataRow CurrentRow { get; private set; }
    public EtlDataColumnCollection Columns { get; private set; }
    public EtlDataColumnCollection PrimaryKeys { get; private set; }

    public Task<bool> ReadAsync(CancellationToken cancellationToken = default)
    {
        _mCurrentRowIndex++;

        if (_mCurrentRowIndex >= _mDataTable.Rows.Count)
        {
            CurrentRow = null;

            return Task.FromResult(false);
        }
            

        // With a limit of 2, indexes 0 and 1 are returned and the third call returns false.
        if (_mNumberOfRowsToRead > 0 && _mCurrentRowIndex >= _mNumberOfRowsToRead)
        {
            CurrentRow = null;

            return Task.FromResult(false);
        }            

        var row = _mDataTable.Rows[_mCurrentRowIndex];
        CurrentRow = _mTableBase.NewRow();

        // Values are copied by column name into a new row of the rebuilt table.
        for (int i = 0; i < row.Table.Columns.Count; i++)
        {
            var c = row.Table.Columns[i].ColumnName;
            CurrentRow[c] = row[c];
        }

        return Task.FromResult(true);
    }
}
