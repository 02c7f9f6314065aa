/*
 * Declares an asynchronous source contract. Callers list table names, optionally narrowed by a
 * wildcard string, test whether a table exists, and open a table as an IDataRowEnumerator,
 * optionally capped at a maximum row count.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Calsafen.ETL.Lib.Adapters
{
    public interface IDataReaderAdapter
    {
        public Task<string[]> GetTableNames(CancellationToken cancellationToken = default);

        public Task<string[]> GetTableNames(string wildcard, CancellationToken cancellationToken = default);

        public Task<bool> TableExists(string tableName, CancellationToken cancellationToken = default);

        public Task<IDataRowEnumerator> ReadRows(string tableName, CancellationToken cancellationToken = default);

        public Task<IDataRowEnumerator> ReadRows(string tableName, int maxNumberRows, CancellationToken cancellationToken = default);
    }
}
