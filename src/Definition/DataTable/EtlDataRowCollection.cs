/*
 * Keeps a table's rows and refuses rows that belong to another table. Standalone rows and null
 * items pass through unchecked. Inserting also requires an attached row's cell array to match the
 * table's current column count, while replacing checks only the owning table.
 */
using System.Collections.ObjectModel;

namespace Calsafen.ETL.Lib.Definition.DataTable;

public class EtlDataRowCollection : Collection<EtlDataRow>
{
    private readonly EtlDataTable _parent;

    internal EtlDataRowCollection(EtlDataTable parent, IEnumerable<EtlDataRow> etlDataRows) : this(parent)
    {
        foreach (EtlDataRow item in etlDataRows)
        {
            this.Add(item);
        }
    }

    internal EtlDataRowCollection(EtlDataTable parent) => _parent = parent;

    public void AddRange(IEnumerable<EtlDataRow> rows)
    {
        foreach (EtlDataRow item in rows)
        {
            this.Add(item);
        }
    }

    protected override void InsertItem(int index, EtlDataRow item)
    {
        if (item?._parent != null)
        {
            if (!ReferenceEquals(item._parent, _parent))
            {
                throw new ArgumentException("This row belongs to table " + item._parent.TableName);
            }

            // A row made before a column was added has too few cells and is refused here, although
            // its own reads and writes handle the shorter array.
            if (item._parent.Columns.Count != item._cells.Length)
            {
                throw new ArgumentException(string.Concat("This row has ", item._cells.Length, " cells, but its parent table has ", item._parent.Columns.Count, " columns"));
            }
        }

        base.InsertItem(index, item);
    }

    protected override void SetItem(int index, EtlDataRow item)
    {
        if (item?._parent != null && !ReferenceEquals(item._parent, _parent))
        {
            throw new ArgumentException("This row belongs to table " + item._parent.TableName);
        }

        base.SetItem(index, item);
    }
}
