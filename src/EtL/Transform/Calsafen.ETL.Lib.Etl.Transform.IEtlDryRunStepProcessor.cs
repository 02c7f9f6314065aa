/*
 * Declares a processor that yields EtlDataTable schemas as an async stream, taking only a
 * cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Definition.DataTable;

namespace Calsafen.ETL.Lib.Etl.Transform
{
    public interface IEtlDryRunStepProcessor
    {
        public IAsyncEnumerable<EtlDataTable> GetSchema(
            CancellationToken cancellationToken = default);
    }
}
