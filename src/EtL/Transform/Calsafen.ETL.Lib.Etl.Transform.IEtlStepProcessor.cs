/*
 * Declares a processor run through InvokeAsync, whose task yields a StepResult.
 */
using System.Threading;
using System.Threading.Tasks;
using Calsafen.ETL.Lib.Etl.Transform.Result;

namespace Calsafen.ETL.Lib.Etl.Transform
{
    public interface IEtlStepProcessor
    {
        public Task<StepResult> InvokeAsync(CancellationToken cancellationToken = default);
    }
}
