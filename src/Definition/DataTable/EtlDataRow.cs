/*
 * Holds one row of values in one of two modes. A row attached to an EtlDataTable stores its cells
 * in an array indexed by the position that the table's column collection reports through
 * GetOrdinal, and that collection reshapes the array when columns change. A standalone row stores
 * its values in a dictionary keyed by name under its own comparer. Reads and writes go through
 * GetValue and SetValue, which choose the mode by whether the row has a parent table. The row also
 * converts to and from System.Data rows and clones itself, copying primitives and cloning or
 * sharing other values.
 */
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using System.Text;

namespace Calsafen.ETL.Lib.Definition.DataTable;

public partial class EtlDataRow
{
    /// <summary>
    /// Name comparer of a standalone row, reused when Clone rebuilds the dictionary.
    /// </summary>
    private readonly StringComparer                    _cellComparison;

    private readonly IDictionary<string, object      ?> _detachedCells;
    /// <summary>
    /// Null for a standalone row; when set, _cells holds the values and the dictionary is not used.
    /// </summary>
    internal readonly        EtlDataTable              _parent;

    /// <summary>
    /// One slot per column, at the position GetOrdinal gives; it may be shorter than the column
    /// count, and both GetValue and SetValue handle that case.
    /// </summary>
    internal object?[] _cells;

    /// <summary>
    /// The cells are copied under comparer, so later changes to the passed dictionary do not reach
    /// the row; keys that collide under comparer make ToDictionary throw.
    /// </summary>
    public EtlDataRow(IDictionary<string, object?> cells, StringComparer comparer)
    {
        _detachedCells = cells.ToDictionary(d => d.Key, d => d.Value, comparer);
        _cellComparison = comparer;
    }

    /// <summary>
    /// A standalone row whose names compare case-insensitively, as its clones' names do.
    /// </summary>
    public EtlDataRow() : this(new Dictionary<string, object?>(), StringComparer.OrdinalIgnoreCase)
    {
    }

    /// <summary>
    /// A row of <paramref name="parentTable"/> holding <paramref name="cells"/> in column order.
    /// </summary>
    public EtlDataRow(EtlDataTable parentTable, object?[] cells)
    {
        _parent = parentTable;
        _cells = cells;
    }

    /// <summary>
    /// Names of the row's cells: its table's columns, or the names it holds when standalone.
    /// </summary>
    public IEnumerable<string> ColumnNames => _parent != null ? _parent.Columns.Select(c => c.ColumnName) : _detachedCells.Keys;

    /// <summary>
    /// Values of the row's cells, in the order of <see cref="ColumnNames"/>.
    /// </summary>
    public IEnumerable<object?> Values => ColumnNames.Select(GetValue);

    /// <summary>
    /// The position indexes into ColumnNames, which is walked on each access; for a standalone row
    /// that order is the dictionary's enumeration order.
    /// </summary>
    public object? this[int index]
    {
        get => GetValue(ColumnNames.ElementAt(index));
        set => SetValue(ColumnNames.ElementAt(index), value);
    }

    public EtlDataRow(StringComparer cellNameComparison)
    {
        _detachedCells = new Dictionary<string, object?>(cellNameComparison);
        _cellComparison = cellNameComparison;
    }

    /// <summary>
    /// A fresh array sized to the current column count, with every cell null.
    /// </summary>
    internal EtlDataRow(EtlDataTable parentTable)
    {
        this._parent = parentTable;
        _cells        = new object[parentTable.Columns.Count];
    }

    /// <summary>
    /// Builds a standalone row in which each item becomes one cell named by keySelector; a later
    /// item with an equal key overwrites an earlier one.
    /// </summary>
    public static EtlDataRow FromEnumerable<T>(IEnumerable<T>  objects,
                                              Func<T, string> keySelector,
                                              Func<T, object> valueSelector,
                                              StringComparer  comparer)
    {
        EtlDataRow result = new(comparer);
        result.SetValue(objects, keySelector, valueSelector, comparer);
        return result;
    }

    public static EtlDataRow FromEnumerable<T>(IEnumerable<T> objects,
                                              Func<T, string> keySelector,
                                              Func<T, object>? valueSelector)
    {
        EtlDataRow result = new();
        result.SetValue(objects, keySelector, valueSelector, StringComparer.OrdinalIgnoreCase);
        return result;
    }

    /// <summary>
    /// The row comes from the table's NewRow, and its items go through SetValue&lt;T&gt;, which
    /// keeps only keys that name a column when the row has a parent table.
    /// </summary>
    public static EtlDataRow FromEnumerable<T>(EtlDataTable    parentTable,
                                              IEnumerable<T>  objects,
                                              Func<T, string> keySelector,
                                              Func<T, object>? valueSelector)
    {
        EtlDataRow result = parentTable.NewRow();
        result.SetValue(objects, keySelector, valueSelector, StringComparer.OrdinalIgnoreCase);
        return result;
    }

    public override string ToString()
    {
        StringBuilder sb = new();

        if (_parent != null)
        {
            sb.Append("Table: " + _parent.TableName + "; Cells: " + _cells.Length + "\n");
            foreach (EtlDataColumn column in _parent.Columns)
            {
                if (sb.Length > 0)
                {
                    sb.AppendLine();
                }

                sb.AppendFormat("{0} = {1}", column.ColumnName, GetValue(column.ColumnName) );
            }
        }
        else
        {
            sb.Append("Cells: " + _detachedCells.Count + "\n");
            foreach (var cell in _detachedCells)
            {
                if (sb.Length > 0)
                {
                    sb.AppendLine();
                }

                sb.AppendFormat("{0} = {1}", cell.Key, cell.Value);
            }
        }

        return sb.ToString();
    }

    public object? this[string columnName]
    {
        get => GetValue(columnName);
        set => SetValue(columnName, value);
    }

    /// <summary>
    /// Copies every column of the System.Data row by name and turns DBNull into null; on a row of a
    /// table, a name with no matching column throws from SetValue.
    /// </summary>
    public void SetValue(DataRow row)
    {
        for (int i = 0; i < row.Table.Columns.Count; i++)
        {
            string columnName = row.Table.Columns[i].ColumnName;
            SetValue(columnName, row[columnName]==DBNull.Value?null:row[columnName]);
        }
    }

    public void SetValue<T>(IEnumerable<T>  objects,
                            Func<T, string> keySelector,
                            Func<T, object> valueSelector,
                            StringComparer  comparer)
    {
        if (objects == null)
        {
            throw new ArgumentNullException(nameof(objects));
        }

        if (valueSelector == null)
        {
            throw new ArgumentNullException(nameof(valueSelector));
        }

        if (keySelector == null)
        {
            throw new ArgumentNullException(nameof(keySelector));
        }

        foreach (T t in objects)
        {
            string key = keySelector(t);
            // On a row of a table, items are applied only when the key names an existing column.
            // A standalone row takes every item.
            if (_parent == null || _parent.Columns.Contains(key))
            {
                SetValue(key, valueSelector(t));
            }

        }

    }
    
    /// <summary>
    /// A standalone row adds or overwrites the named cell. A row of a table needs an existing
    /// column and throws ArgumentOutOfRangeException otherwise, unlike GetValue, which returns
    /// null.
    /// </summary>
    public void SetValue(string columnName, object? value)
    {
        if (columnName == null)
        {
            throw new ArgumentNullException(nameof(columnName));
        }

        if (_parent == null)
        {
            _detachedCells[columnName] = value;
            return;
        }

        int column = _parent.Columns.GetOrdinal(columnName);
        if (column == -1)
        {
            throw new ArgumentOutOfRangeException(nameof(columnName), "No column " + _parent.TableName + "." + columnName + " exists in this row");
        }

        // A short array can only happen when a column was added after the row was made; the array
        // then grows to the column count so the value has a slot.
        if (column < _cells.Length)
        {
            _cells[column] = value;
            return;
        }
        
        // Example: with three columns, a two-cell array and a write to position 2, a three-slot
        // array is made, cells 0 and 1 are copied, and the value goes into slot 2.
        object[] newCells = new object[_parent.Columns.Count];
        for (int i = 0; i < column && i < _cells.Length; i++)
        {
            newCells[i] = _cells[i];
        }

        newCells[column] = value;

        for (int i = column; i < _cells.Length; i++)
        {
            newCells[i + 1] = _cells[i];
        }

        _cells = newCells;

    }

    /// <summary>
    /// Walks the target table's columns, so source cells with no matching name are dropped and
    /// target columns missing here read as null. Null, DBNull and primitive values are copied;
    /// ICloneable values are cloned; anything else is shared by reference.
    /// </summary>
    public EtlDataRow Clone(EtlDataTable targetTable)
    {
        EtlDataRow newRow = targetTable.NewRow();

        foreach (EtlDataColumn column in targetTable.Columns)
        {
            object? val = GetValue(column.ColumnName);
            if (val is null or DBNull)
            {
                newRow[column.ColumnName] = val;
            }
            else if(val.GetType().IsPrimitive)
            {
                newRow[column.ColumnName] = val;
            }
            else if (val is ICloneable cloneable)
            {
                newRow[column.ColumnName] = cloneable.Clone();
            }
            else
            {
                newRow[column.ColumnName] = val;
            }
        }

        return newRow;
    }

    /// <summary>
    /// A row of a table clones into a new row of the same table; a standalone row clones its
    /// dictionary with the same comparer, under the value rules of Clone(EtlDataTable).
    /// </summary>
    public EtlDataRow Clone()
    {
        return _parent != null? this.Clone(_parent) : new EtlDataRow(_detachedCells
            .ToDictionary(d => d.Key, d=> d.Value is null or DBNull || d.Value.GetType().IsPrimitive ? d.Value : d.Value is ICloneable cloneable ? cloneable.Clone() : d.Value, _cellComparison), _cellComparison);
    }

    /// <summary>
    /// Nulls become DBNull.Value. The target must have a column for every name written, or the
    /// DataRow indexer throws; the row comes from NewRow and is not added to parentTable.Rows.
    /// </summary>
    public DataRow ToDataRow(System.Data.DataTable parentTable)
    {
        DataRow newRow = parentTable.NewRow();
        if (_parent != null!)
        {
          
            foreach (EtlDataColumn column in _parent.Columns)
            {
                newRow[column.ColumnName] = this[column.ColumnName] ?? DBNull.Value;
            }

            return newRow;
        }
        
        foreach (KeyValuePair<string, object?> dc in _detachedCells)
        {
            newRow[dc.Key] = dc.Value ?? DBNull.Value;
        }

        return newRow;
    }

    /// <summary>
    /// The result is standalone and compares names ordinally, ignoring case.
    /// </summary>
    public static EtlDataRow FromDataRow(DataRow row)
    {
        EtlDataRow result = new();
        result.SetValue(row);
        return result;
    }

    /// <summary>
    /// A missing name reads as null in both modes, so a read cannot tell an unknown column from a
    /// null cell.
    /// </summary>
    private object? GetValue(string columnName)
    {
        if (columnName == null)
        {
            throw new ArgumentNullException(nameof(columnName));
        }

        if (_parent != null && _cells != null)
        {
            int index = _parent.Columns.GetOrdinal(columnName);
            if (index == -1)
            {
                return null;
            }

            // A column added after the row was made has no cell yet and reads as null.
            return index < _cells.Length ? _cells[index] : null;
        }
        
        if (_detachedCells != null)
        {
            return _detachedCells.TryGetValue(columnName, out object? value) ? value : null;
        }

        // Reached when the row has no dictionary and no table cell array to read from.
        throw new NotSupportedException();
    }

}
