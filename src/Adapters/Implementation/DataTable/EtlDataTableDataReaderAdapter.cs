using Calsafen.ETL.Lib.Definition.DataTable;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Calsafen.ETL.Lib.Adapters.Implementation.DataTable
{
    /// <summary>
    /// Represents a class for reading data from data tables.
    /// </summary>
    public class EtlDataTableDataReaderAdapter : IDataReaderAdapter
    {
        /// <summary>
        /// The collection is built here and compares table names ignoring case, so lookups,
        /// existence checks and duplicates follow that rule.
        /// </summary>
        private readonly EtlDataTableCollection _dataTables;

        /// <summary>
        /// Initializes a new instance of the EtlDataTableDataReaderAdapter class with the specified data.
        /// </summary>
        /// <param name="dataSet">The data set.</param>
        public EtlDataTableDataReaderAdapter(EtlDataTableCollection dataSet) : this((IEnumerable<EtlDataTable>)dataSet)
        {
        }

        /// <summary>
        /// Initializes a new instance of the EtlDataTableDataReaderAdapter class with the specified data tables.
        /// </summary>
        /// <param name="dataTables">An array of data tables to be stored in the adapter.</param>
        public EtlDataTableDataReaderAdapter(params EtlDataTable[] dataTables) : this((IEnumerable<EtlDataTable>)dataTables)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EtlDataTableDataReaderAdapter"/> class with the specified data tables.
        /// </summary>
        /// <param name="dataTables">An enumerable collection of data tables to be stored in the adapter.</param>
        public EtlDataTableDataReaderAdapter(IEnumerable<EtlDataTable> dataTables)
        {
            // Tables passed in are copied into this new case-insensitive collection; later changes
            // to the caller's collection are not seen here.
            _dataTables = new EtlDataTableCollection(StringComparison.OrdinalIgnoreCase);

            // Tables are added in the order given, so table names come back in that order.
            foreach (var table in dataTables)
            {
                // Each table goes through Insert, so adding by constructor and adding later behave
                // the same way.
                Insert(table);
            }
        }

        /// <summary>
        /// Inserts a data table into the collection.
        /// </summary>
        /// <param name="dataTable">The data table to be inserted.</param>
        public void Insert(EtlDataTable dataTable)
        {
            // What happens when a name is already present, ignoring case, is decided by
            // EtlDataTableCollection.Add.
            _dataTables.Add(dataTable);
        }

        /// <summary>
        /// Retrieves the names of all the tables asynchronously.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>An array of strings representing the names of the tables.</returns>
        public Task<string[]> GetTableNames(CancellationToken cancellationToken = default) => Task.FromResult(_dataTables.Select(t => t.TableName).ToArray());

        /// <summary>
        /// Retrieves the names of the tables in the data source that match the specified wildcard pattern.
        /// </summary>
        /// <param name="wildcard">The wildcard pattern to match the table names against.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>An asynchronous task that returns an array of table names matching the specified wildcard pattern.</returns>
        public Task<string[]> GetTableNames(string wildcard, CancellationToken cancellationToken = default)
        {
            // Each part split on ";" is escaped, so "*" and "?" match only themselves; "a;b"
            // becomes the regex "a|b". The pattern is not anchored, so "ord" matches "Orders" and
            // "Backorder". An empty part gives an empty alternative that matches every name.
            var regex = string.Join("|", wildcard.Split(";").Select(Regex.Escape));
            // The pattern is rebuilt from the joined string for each table name. Matching ignores
            // case, the same way the collection compares names.
            return Task.FromResult(_dataTables.Select(t => t.TableName).Where(c => Regex.IsMatch(c, regex, RegexOptions.IgnoreCase)).ToArray());
        }

        /// <summary>
        /// Determines whether a table with the specified name exists in the data source.
        /// </summary>
        /// <param name="tableName">The name of the table to check.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>true if the table exists; otherwise, false.</returns>
        public Task<bool> TableExists(string tableName, CancellationToken cancellationToken = default) => Task.FromResult(_dataTables.Contains(tableName));

        /// <summary>
        /// Retrieves the table with the specified name and returns an <see cref="IDataRowEnumerator"/> for iterating over the rows of the table asynchronously.
        /// </summary>
        /// <param name="tableName">The name of the table.</param>
        /// <param name="cancellationToken">An optional cancellation token.</param>
        /// <returns>A task representing the asynchronous operation, containing an <see cref="IDataRowEnumerator"/> for iterating over the rows of the table.</returns>
        public Task<IDataRowEnumerator> ReadRows(string tableName, CancellationToken cancellationToken = default) => Task.FromResult((IDataRowEnumerator)new EtlDataTableRowEnumerator(_dataTables[tableName]));

        /// <summary>
        /// Retrieves the data of the specified table and returns an <see cref="IDataRowEnumerator"/> for iterating over the rows.
        /// </summary>
        /// <param name="tableName">The name of the table.</param>
        /// <param name="maxNumberRows">The maximum number of rows to retrieve.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains an <see cref="IDataRowEnumerator"/> for iterating over the rows.</returns>
        public Task<IDataRowEnumerator> ReadRows(string tableName, int maxNumberRows, CancellationToken cancellationToken = default) => Task.FromResult((IDataRowEnumerator)new EtlDataTableRowEnumerator(_dataTables[tableName], maxNumberRows));
    }
}
