/*
 * Declares a sink that takes a target table name and an IDataRowEnumerator, so a reader's rows can
 * be handed directly to a writer.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Calsafen.ETL.Lib.Adapters
{
    public interface IDataWriterAdapter
    {
        public Task Write(string tableName, IDataRowEnumerator rowEnumerator, CancellationToken cancellationToken = default);

        public Task Write(string tableName, IDataRowEnumerator rowEnumerator, uint maxRows, CancellationToken cancellationToken = default);
    }
}
