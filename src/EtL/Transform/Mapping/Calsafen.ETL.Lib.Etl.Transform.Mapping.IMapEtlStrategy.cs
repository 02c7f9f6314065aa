/*
 * Strategy pair for MapStep: CanHandle tests a step and Handle processes it asynchronously, so a
 * caller can check a strategy before using it.
 */
using System.Threading;
using System.Threading.Tasks;
using Calsafen.ETL.Lib.Definition.Steps.Mapping;

namespace Calsafen.ETL.Lib.Etl.Transform.Mapping
{
    public interface IMapEtlStrategy
    {
        public bool CanHandle(MapStep mapStep);

        public Task Handle(MapStep mapStep, CancellationToken cancellationToken);
    }
}
