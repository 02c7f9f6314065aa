/*
 * Copies rows from a row enumerator into named tables kept in the DataSet exposed as Data. A write
 * reuses the table of that name if it exists, and otherwise builds one from the enumerator's
 * columns, so repeated writes to one name append rows to the same table.
 */
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Calsafen.ETL.Lib.Definition.DataTable;

namespace Calsafen.ETL.Lib.Adapters.Implementation.DataTable;

public class DataTableDataWriterAdapter : IDataWriterAdapter
{
    public Task Write(string tableName, IDataRowEnumerator rowEnumerator,
        CancellationToken cancellationToken = default)
    {
        // Zero means no row limit.
        return Write(tableName, rowEnumerator, 0, cancellationToken);
    }

    public async Task Write(string tableName, IDataRowEnumerator rowEnumerator, uint maxRows,
        CancellationToken cancellationToken = default)
    {
        System.Data.DataTable tableToFill;

        if (!Data.Tables.Contains(tableName))
        {
            var c = new EtlDataTable(tableName, StringComparison.OrdinalIgnoreCase);
            c.Columns.AddRange(rowEnumerator.Columns);

            tableToFill = c.ToDataTable(false);
            
            Data.Tables.Add(tableToFill);
        }
        else
        {
            tableToFill = Data.Tables[tableName];
        }

        while (await rowEnumerator.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The limit counts every row in the table, earlier writes included: with maxRows 3 and
            // 3 rows already present, 3 + 1 > 3 stops the loop without adding the row just read.
            if (maxRows > 0 && tableToFill.Rows.Count + 1 > maxRows) break;

            tableToFill.Rows.Add(rowEnumerator.CurrentRow.ToDataRow(tableToFill));
        }

        if (tableToFill.Columns.Count == 0 && rowEnumerator.Columns.Any())
        {
            foreach (var c in rowEnumerator.Columns)
                tableToFill.Columns.Add(c.ToDataColumn());
        }
    }

    public DataSet Data { get; }

    public DataTableDataWriterAdapter()
    {
        Data = new DataSet();
    }
}
