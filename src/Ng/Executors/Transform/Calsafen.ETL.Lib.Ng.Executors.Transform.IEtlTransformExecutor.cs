/*
 * Runs transformation asynchronously, returning a list of StepResult, and inherits the step
 * events. The cancellation token comes first and the optional EtlProgress reporter second, both
 * defaulting to none.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Calsafen.ETL.Lib.Etl;
using static Calsafen.ETL.Lib.Etl.Etl;
using Calsafen.ETL.Lib.Etl.Transform.Result;

namespace Calsafen.ETL.Lib.Ng.Executors.Transform
{
    public interface IEtlTransformExecutor : IEtlStepNotification
    {
        public Task<IList<StepResult>> TransformAsync(
            CancellationToken cancellationToken = default,
            IProgress<EtlProgress> progress = default);
    }
}
