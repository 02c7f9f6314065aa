/*
 * Declares a disposable row cursor: each ReadAsync call returns a bool, and CurrentRow, Columns
 * and PrimaryKeys expose the row and its schema collections.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Calsafen.ETL.Lib.Definition.DataTable;

namespace Calsafen.ETL.Lib.Adapters
{
    public interface IDataRowEnumerator : IDisposable
    {
        public Task<bool> ReadAsync(CancellationToken cancellationToken = default);
        public EtlDataRow CurrentRow { get; }
        public EtlDataColumnCollection Columns { get; }
        public EtlDataColumnCollection PrimaryKeys { get; }
    }
}
