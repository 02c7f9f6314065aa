using Calsafen.ETL.Lib.Definition.DataTable;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Calsafen.ETL.Lib.Adapters.Implementation.DataTable
{
    /// <summary>
    /// Represents an enumerator for DataTable rows.
    /// </summary>
    public class EtlDataTableRowEnumerator : IDataRowEnumerator, IDisposable
    {
        /// <summary>
        /// The table is read in place, so rows added to it while reading are also returned.
        /// </summary>
        private readonly EtlDataTable _table;
        /// <summary>
        /// Any value of zero or below means no limit; only values above zero limit the rows.
        /// </summary>
        private readonly int maxNumberOfRows;
        /// <summary>
        /// Starts before the first row; ReadAsync moves forward first and then checks the bounds.
        /// </summary>
        private int _currentRow = -1;

        /// <summary>
        /// Initializes a new instance of the <see cref="EtlDataTableRowEnumerator"/> class with the specified data table.
        /// </summary>
        /// <param name="dataTable">The data table to enumerate rows from.</param>
        public EtlDataTableRowEnumerator(EtlDataTable dataTable) : this(dataTable, -1)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EtlDataTableRowEnumerator"/> class.
        /// </summary>
        /// <param name="dataTable">The data table to enumerate.</param>
        /// <param name="maxNumberOfRows">The maximum number of rows to enumerate. If set to -1, all rows will be enumerated.</param>
        public EtlDataTableRowEnumerator(EtlDataTable dataTable, int maxNumberOfRows)
        {
            _table = dataTable;
            this.maxNumberOfRows = maxNumberOfRows;

            // The table's own column collection is used, not a copy.
            Columns = dataTable.Columns;
            // Primary keys are held in a separate collection owned by a scratch table, so adding
            // keys here does not change the source table's columns.
            PrimaryKeys = new EtlDataColumnCollection(new EtlDataTable("tmp", StringComparison.OrdinalIgnoreCase, null));
            foreach (var colName in dataTable.Columns.Where(c => c.IsPrimaryKey).Select(c => c.ColumnName))
            {
                // The column is looked up again by name in Columns, and keys whose name lookup
                // returns null are left out.
                var col = Columns[colName];
                if (col != null)
                    PrimaryKeys.Add(col);
            }
        }

        /// <summary>
        /// Performs cleanup operations for the data table row enumerator.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Gets the current DataTable row.
        /// </summary>
        public EtlDataRow CurrentRow { get; private set; }

        /// <summary>
        /// Gets the columns of the data table.
        /// </summary>
        public EtlDataColumnCollection Columns { get; private set; }

        /// <summary>
        /// Gets the primary keys of the data table.
        /// </summary>
        public EtlDataColumnCollection PrimaryKeys { get; private set; }

        /// <summary>
        /// Asynchronously reads the next row from the data table.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token that can be used to cancel the operation.</param>
        /// <returns>True if a row was successfully read, false otherwise.</returns>
        public Task<bool> ReadAsync(CancellationToken cancellationToken = default)
        {
            // The index keeps growing on later calls after the end, so once it returns false it
            // never returns true again.
            _currentRow++;

            // Once no row is left, CurrentRow is set to null and must not be used.
            if (_currentRow >= _table.Rows.Count)
            {
                CurrentRow = null;
                return Task.FromResult(false);
            }
            else if (maxNumberOfRows > 0 && _currentRow >= maxNumberOfRows)
            {
                // With a limit of 3, rows 0 to 2 are returned and the fourth call returns false.
                CurrentRow = null;
                return Task.FromResult(false);
            }
            else
            {
                CurrentRow = _table.Rows[_currentRow];
                return Task.FromResult(true);
            }
        }
    }
}
