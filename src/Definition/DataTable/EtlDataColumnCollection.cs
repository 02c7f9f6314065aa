/*
 * Keeps a table's columns in order, along with two name lookups that follow that order: one from
 * name to column and one from name to position. Every insert, removal, replacement and clear goes
 * through the overridden Collection<T> hooks. These update both lookups and, when this is the
 * table's own column collection, reshape each row's cell array so that cell i still belongs to
 * column i. EtlDataRow reads and writes cells through GetOrdinal, so a position in the ordinal
 * lookup must match the column's place in the list. Column names stay unique under the chosen
 * comparison.
 */
using System.Collections.ObjectModel;
using System.Data;

namespace Calsafen.ETL.Lib.Definition.DataTable;


public class EtlDataColumnCollection : Collection<EtlDataColumn>
{
    private readonly EtlDataTable  _parentTable;
    private readonly StringComparison _comparison;
    private readonly IDictionary<string, EtlDataColumn> _columnsDictionary;
    /// <summary>
    /// Maps each name to its zero-based place in the list; it must equal IndexOf for every column,
    /// because a row's cell at that position holds the column's value.
    /// </summary>
    private readonly IDictionary<string, int>              _ordinalDictionary;
    // Only the table's own column collection reshapes its rows; a copy or a key list that shares
    // the parent table leaves them alone.
    private bool OwnsRows => ReferenceEquals(_parentTable.Columns, this);

    public EtlDataColumnCollection(EtlDataTable parentTable, StringComparison columnNamesComparer)
    {
        _parentTable = parentTable;
        _comparison  = columnNamesComparer;
        // Both lookups get the same comparer, so Contains, the name indexer and GetOrdinal agree
        // on which names match; any StringComparison outside these six values throws.
        switch (columnNamesComparer)
        {
            case StringComparison.CurrentCulture:
                _columnsDictionary = new Dictionary<string, EtlDataColumn>(StringComparer.CurrentCulture);
                _ordinalDictionary = new SortedDictionary<string, int>(StringComparer.CurrentCulture);
                break;
            case StringComparison.CurrentCultureIgnoreCase:
                _columnsDictionary = new Dictionary<string, EtlDataColumn>(StringComparer.CurrentCultureIgnoreCase);
                _ordinalDictionary = new SortedDictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
                break;
            case StringComparison.InvariantCulture:
                _columnsDictionary = new Dictionary<string, EtlDataColumn>(StringComparer.InvariantCulture);
                _ordinalDictionary = new SortedDictionary<string, int>(StringComparer.InvariantCulture);
                break;
            case StringComparison.InvariantCultureIgnoreCase:
                _columnsDictionary = new Dictionary<string, EtlDataColumn>(StringComparer.InvariantCultureIgnoreCase);
                _ordinalDictionary = new SortedDictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
                break;
            case StringComparison.Ordinal:
                _columnsDictionary = new Dictionary<string, EtlDataColumn>(StringComparer.Ordinal);
                _ordinalDictionary = new SortedDictionary<string, int>(StringComparer.Ordinal);
                break;
            case StringComparison.OrdinalIgnoreCase:
                _columnsDictionary = new Dictionary<string, EtlDataColumn>(StringComparer.OrdinalIgnoreCase);
                _ordinalDictionary = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(columnNamesComparer), columnNamesComparer, null);
        }
    }

    /// <summary>
    /// Columns pass through base.Add, which still calls the overridden InsertItem, so a duplicate
    /// name throws and both lookups are filled.
    /// </summary>
    public EtlDataColumnCollection(EtlDataTable            parentTable,
                                 IEnumerable<EtlDataColumn> columns,
                                 StringComparison          columnNamesComparer) : this(parentTable, columnNamesComparer)
    {
        foreach (EtlDataColumn item in columns)
        {
            base.Add(item);
        }
    }

    public EtlDataColumnCollection(EtlDataTable parentTable, IEnumerable<EtlDataColumn> columns) : this(parentTable,
        columns, StringComparison.OrdinalIgnoreCase)
    {
    }

    /// <summary>
    /// Names compare ordinally and ignore case by default, so "Id" and "ID" count as the same
    /// column.
    /// </summary>
    public EtlDataColumnCollection(EtlDataTable parentTable) : this(parentTable, StringComparison.OrdinalIgnoreCase)
    {
    }

    public bool Contains(string name) => _columnsDictionary.ContainsKey(name);

    /// <summary>
    /// Returns false when no column has that name; otherwise removal runs through RemoveItem, which
    /// shifts later positions down.
    /// </summary>
    public bool Remove(string name)
    {
        EtlDataColumn item = this[name];
        return item is not null && base.Remove(item);
    }
    
    public EtlDataColumn? this[string name] => _columnsDictionary.TryGetValue(name, out EtlDataColumn? value) ? value : null;

    public EtlDataColumn Add(string columnName, Type dataType)
    {
        EtlDataColumn res = new(columnName, dataType);
        Add(res);
        return res;
    }

    /// <summary>
    /// Each column is copied with its own Clone, in order, into a collection with the same table
    /// and comparer.
    /// </summary>
    public EtlDataColumnCollection Clone()
    {
        EtlDataColumnCollection result = new(_parentTable, _comparison);
        foreach (EtlDataColumn c in this.Select(c => c.Clone()))
        {
            result.Add(c);
        }

        return result;
    }

    public override string ToString() => "Columns:\n" + string.Join("\n", this.Select(c => c.ToString()));

    internal int GetOrdinal(string columnName) => _ordinalDictionary.TryGetValue(columnName, out int value)? value : -1;

    /// <summary>
    /// Every owned row's cells become an empty array, matching a table with no columns.
    /// </summary>
    protected override void ClearItems()
    {
        foreach (EtlDataRow row in _parentTable.Rows)
        {
            if (OwnsRows && row._cells is not null)
            {
                row._cells = [];
            }
        }

        _columnsDictionary.Clear();
        _ordinalDictionary.Clear();
        base.ClearItems();
    }

    protected override void InsertItem(int index, EtlDataColumn item)
    {
        if (item == null)
        {
            throw new ArgumentNullException(nameof(item));
        }

        // Checked before any row changes, so a duplicate leaves the rows and lookups as they were.
        if (this.Contains(item.ColumnName))
        {
            throw new ArgumentException("Column " + item.ColumnName + " already exists in this table");
        }

        foreach (EtlDataRow row in _parentTable.Rows)
        {
            if (OwnsRows && row._cells is not null)
            {
                // The new array has one slot more than the current column count: cells before
                // index keep their place, index gets null, and the rest move one right, so [a,b,c]
                // with index 1 becomes [a,null,b,c].
                object[] newCells = new object[_columnsDictionary.Count + 1];
                for (int i = 0; i < index && i < row._cells.Length; i++)
                {
                    newCells[i] = row._cells[i];
                }

                newCells[index] = null;

                for (int i = index; i < row._cells.Length; i++)
                {
                    newCells[i + 1] = row._cells[i];
                }

                row._cells = newCells;
            }
        }

        // Columns at or after the insert point move up by one before the new name takes index;
        // with A:0, B:1, C:2 and an insert at 1, B becomes 2 and C becomes 3. ToArray takes the
        // keys before the loop writes to the dictionary.
        foreach (string columnKey in _ordinalDictionary.Keys.Where(k => _ordinalDictionary[k] >= index).ToArray())
        {
            _ordinalDictionary[columnKey]++;
        }

        _ordinalDictionary[item.ColumnName] = index;
        _columnsDictionary[item.ColumnName] = item;
        base.InsertItem(index, item);
    }

    protected override void RemoveItem(int index)
    {
        foreach (EtlDataRow row in _parentTable.Rows)
        {
            if (OwnsRows && row._cells is not null)
            {
                // Cells before index keep their place and those after it move one left, dropping
                // the removed column's value, so [a,b,c] with index 1 becomes [a,c].
                object[] newCells = new object[_columnsDictionary.Count - 1];
                for (int i = 0; i < index && i < row._cells.Length; i++)
                {
                    newCells[i] = row._cells[i];
                }

                for (int i = index + 1; i < row._cells.Length; i++)
                {
                    newCells[i - 1] = row._cells[i];
                }

                row._cells = newCells;
            }
        }

        // Read before base.RemoveItem so that its name can be dropped from both lookups.
        EtlDataColumn toBeRemoved = base[index];
        _ordinalDictionary.Remove(toBeRemoved.ColumnName);
        _columnsDictionary.Remove(toBeRemoved.ColumnName);

        // Only positions greater than the removed one shift down; removing B at 1 from A:0, B:1,
        // C:2 leaves A:0, C:1.
        foreach (string columnKey in _ordinalDictionary.Keys.Where(k => _ordinalDictionary[k] > index).ToArray())
        {
            _ordinalDictionary[columnKey]--;
        }

        base.RemoveItem(index);
    }

    protected override void SetItem(int index, EtlDataColumn item)
    {
        if (item == null)
        {
            throw new ArgumentNullException(nameof(item));
        }

        // Replacing a column clears that cell in every row; old values are never carried over to
        // the new column. The new name must not match any other column's name.
        EtlDataColumn oldItem = base[index];
        if (this.Contains(item.ColumnName) && !ReferenceEquals(this[item.ColumnName], oldItem))
        {
            throw new ArgumentException("Column " + item.ColumnName + " already exists in this table");
        }

        // The old name goes first so that a rename does not leave it behind; the position is
        // unchanged, so no other ordinal moves.
        _ordinalDictionary.Remove(oldItem.ColumnName);
        _columnsDictionary.Remove(oldItem.ColumnName);
        _ordinalDictionary[item.ColumnName] = index;
        _columnsDictionary[item.ColumnName] = item;
        foreach (EtlDataRow row in _parentTable.Rows)
        {
            if (OwnsRows && row._cells is not null && row._cells.Length > index)
            {
                row._cells[index] = null;
            }
        }

        base.SetItem(index, item);
    }

    /// <summary>
    /// As in the constructor, each column goes through InsertItem; a duplicate throws partway
    /// through, leaving the earlier columns added.
    /// </summary>
    public void AddRange(IEnumerable<EtlDataColumn> columns)
    {
        foreach (EtlDataColumn item in columns)
        {
            base.Add(item);
        }
    }
}
