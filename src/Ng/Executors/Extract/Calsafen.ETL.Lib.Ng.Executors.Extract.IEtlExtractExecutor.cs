/*
 * Declares a single asynchronous extract call that takes a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Calsafen.ETL.Lib.Ng.Executors.Extract
{
    public interface IEtlExtractExecutor
    {
        public Task ExtractAsync(CancellationToken cancellationToken = default);
    }
}
