/*
 * Declares an ETL run as four asynchronous phases: extract, transform, load and cleanup. Transform
 * returns a list of StepResult, and the run is disposable both ways and raises step start and
 * finish events.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using static Calsafen.ETL.Lib.Etl.Etl;
using Calsafen.ETL.Lib.Etl.Transform.Result;

namespace Calsafen.ETL.Lib.Ng
{
    public interface IEtl : IDisposable, IAsyncDisposable, IEtlStepNotification
    {
        public Task ExtractAsync(CancellationToken cancellationToken = default);

        public Task<IList<StepResult>> TransformAsync(CancellationToken cancellationToken = default);

        public Task LoadAsync(CancellationToken cancellationToken = default);

        public Task CleanupAsync(CancellationToken cancellationToken = default);
    }
}
