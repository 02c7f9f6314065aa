/*
 * Holds an in-memory table made of a name, a column collection and a row collection, each created
 * with a reference back to this table. It converts to and from System.Data.DataTable, adding all
 * columns before any row, and deep-clones by copying the columns and rebuilding each row against
 * the new table.
 */
using System.Data;

namespace Calsafen.ETL.Lib.Definition.DataTable;

public class EtlDataTable {
    public EtlDataTable(string tableName, StringComparison columnNameComparison) {
        this.TableName = tableName;
        this.Columns = new EtlDataColumnCollection(this, columnNameComparison);
        this.Rows = new EtlDataRowCollection(this);
    }

    /// <summary>
    /// Any given rows are handed to the row collection together with this table; with null, the
    /// collection starts empty.
    /// </summary>
    public EtlDataTable(string tableName, StringComparison columnNameComparison = StringComparison.OrdinalIgnoreCase,
        IEnumerable<EtlDataRow>? rows = null) {
        this.TableName = tableName;
        this.Columns = new EtlDataColumnCollection(this, columnNameComparison);
        if (rows != null)
            this.Rows = new EtlDataRowCollection(this, rows);
        else
            this.Rows = new EtlDataRowCollection(this);
    }

    public static EtlDataTable FromDataTable(System.Data.DataTable dataTable, bool schemaOnly = false) {
        // This call resolves to the second constructor, so column names compare ordinal
        // ignore-case whatever the source table's settings.
        var result_table = new EtlDataTable(dataTable.TableName);

        foreach (var dataColumn in dataTable.Columns.OfType<DataColumn>()) {
            var c = EtlDataColumn.FromDataColumn(dataColumn);
            result_table.Columns.Add(c);
        }

        // With schemaOnly set, only the columns are copied and the result has zero rows.
        if (!schemaOnly) {
            foreach (var dataRow in dataTable.Rows.OfType<DataRow>()) {
                var r = result_table.NewRow();
                r.SetValue(dataRow);
                result_table.Rows.Add(r);
            }
        }

        return result_table;
    }

    /// <summary>
    /// Table name
    /// </summary>
    public string TableName { get; private set; }

    /// <summary>
    /// Table column structure
    /// </summary>
    public EtlDataColumnCollection Columns { get; private set; }

    /// <summary>
    /// Table rows 
    /// </summary>
    public EtlDataRowCollection Rows { get; private set; }

    public override string ToString() {
        return $"{TableName} Contains {Columns.Count} Columns & {Rows.Count} Rows";
    }

    public EtlDataTable Clone(string newName) {
        // The clone takes the default ordinal ignore-case column comparison, not the comparison
        // this table was built with.
        var resultTable = new EtlDataTable(newName);
        resultTable.Columns.AddRange(this.Columns.Clone());
        // Each row is cloned against resultTable, so the copy belongs to the new table and not to
        // this one.
        resultTable.Rows.AddRange(this.Rows.Select((r) => r.Clone(resultTable)));
        return resultTable;
    }

    public EtlDataTable Clone() {
        return this.Clone(this.TableName);
    }

    public System.Data.DataTable ToDataTable(bool onlySchema = false) {
        var dataTable = new System.Data.DataTable(TableName);

        foreach (var c in Columns) {
            dataTable.Columns.Add(c.ToDataColumn());
        }

        // The primary key is set only when at least one column is flagged. The flagged names are
        // matched back to the new DataColumns ignoring case.
        var pkColumns = Columns.Where((c) => c.IsPrimaryKey).Select((c) => c.ColumnName).ToArray();

        if (pkColumns.Any()) {
            dataTable.PrimaryKey =
                dataTable.Columns.OfType<DataColumn>().Where((c) => pkColumns.Any((pk) => string.Equals(pk, c.ColumnName, StringComparison.OrdinalIgnoreCase))).ToArray();
        }

        if (!onlySchema) {
            foreach (var r in Rows) {
                // Each row is built against the target dataTable, so it fits that table's column
                // set.
                dataTable.Rows.Add(r.ToDataRow(dataTable));
            }
        }

        return dataTable;
    }

    /// <summary>
    /// Primary key columns, or null when the table has none.
    /// </summary>
    public EtlDataColumn[]? PrimaryKeys => Columns.Where(c => c.IsPrimaryKey).ToArray() is { Length: > 0 } keys ? keys : null;

    /// <summary>
    /// Identifies a table that is backed by a source; null for a table that lives only in memory.
    /// </summary>
    public string? InstanceID { get; set; }

    public void AddColumn(EtlDataColumn column) => Columns.Add(column);

    public EtlDataRow NewRow() {
        return new EtlDataRow(this);
    }
}
