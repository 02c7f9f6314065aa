using Calsafen.ETL.Lib.Definition.DataTable;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Calsafen.ETL.Lib.Adapters.Implementation.DataTable
{
    /// <summary>
    /// Represents an adapter for writing data to an ETL data table.
    /// </summary>
    public class EtlDataTableDataWriterAdapter : IDataWriterAdapter
    {
        /// <summary>
        /// Exposed through Data, so callers read the written tables from the same instance.
        /// </summary>
        private readonly EtlDataTableCollection _dataTables;

        /// <summary>
        /// Initializes a new instance of the EtlDataTableDataWriterAdapter class.
        /// </summary>
        public EtlDataTableDataWriterAdapter()
        {
            // Names compare ignoring case, so writes to "Orders" and "ORDERS" end up in one table.
            _dataTables = new EtlDataTableCollection(StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EtlDataTableDataWriterAdapter"/> class with the specified collection of data tables.
        /// </summary>
        /// <param name="tables">The collection of data tables.</param>
        public EtlDataTableDataWriterAdapter(EtlDataTableCollection tables)
        {
            // The given collection is used as it is, not copied, so rows written here show up in
            // it and its name comparison applies.
            _dataTables = tables;
        }

        /// <summary>
        /// Writes the data from the specified row enumerator to the specified table asynchronously.
        /// </summary>
        /// <param name="tableName">The name of the table to write the data to.</param>
        /// <param name="rowEnumerator">The enumerator that provides the data rows to be written.</param>
        /// <param name="cancellationToken">Optional. A cancellation token that can be used to cancel the asynchronous operation.</param>
        /// <returns>A task that represents the asynchronous write operation.</returns>
        public Task Write(string tableName, IDataRowEnumerator rowEnumerator, CancellationToken cancellationToken = default) => Write(tableName, rowEnumerator, 0, cancellationToken);

        /// <summary>
        /// Writes the data from the specified data row enumerator to the specified table asynchronously.
        /// </summary>
        /// <param name="tableName">The name of the table to write the data to.</param>
        /// <param name="rowEnumerator">The data row enumerator containing the data to be written.</param>
        /// <param name="maxRows">The maximum number of rows to write to the table.</param>
        /// <param name="cancellationToken">The cancellation token to cancel the operation.</param>
        /// <returns>A task representing the asynchronous write operation.</returns>
        public async Task Write(string tableName, IDataRowEnumerator rowEnumerator, uint maxRows, CancellationToken cancellationToken = default)
        {
            // Comes either from the collection or from a new table, and is set on both branches.
            EtlDataTable? table;

            // Construct table
            if (Data[tableName] == null)
            {
                // A new table takes its columns from the enumerator before any row is copied, so
                // cloned rows see those columns.
                table = new EtlDataTable(tableName, StringComparison.OrdinalIgnoreCase, null);
                table.Columns.AddRange(rowEnumerator.Columns);
                // Adding the table before the rows are written makes it visible in Data even when
                // no row follows.
                Data.Add(table);
            }
            else
                table = Data[tableName];

            // Insert Rows
            while (await rowEnumerator.ReadAsync(cancellationToken: cancellationToken).ConfigureAwait(false))
            {
                // Zero means no cap. The cap applies to the table's whole row count, including
                // rows already there, so with 8 existing rows and maxRows 10 only 2 more are
                // added. The loop stops at the first row over the cap.
                if (maxRows > 0 && (table.Rows.Count + 1) > maxRows)
                    break;

                // Each row is cloned with this table as its owner and not shared with the source
                // table.
                table.Rows.Add(rowEnumerator.CurrentRow.Clone(table));
            }

            // Set defintion of columns (only set it once on the first write/read)
            if (!table.Columns.Any() && rowEnumerator.Columns.Any())
                foreach (var col in rowEnumerator.Columns) table.Columns.Add(col);
        }

        /// <summary>
        /// Gets the data tables.
        /// </summary>
        public EtlDataTableCollection Data => _dataTables;
    }
}
