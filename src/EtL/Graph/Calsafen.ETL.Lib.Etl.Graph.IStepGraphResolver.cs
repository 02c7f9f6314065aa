/*
 * Arranges a set of steps into a sequence of IStep lists.
 */
using System.Collections.Generic;
using Calsafen.ETL.Lib.Definition.Steps;

namespace Calsafen.ETL.Lib.Etl.Graph
{
    public interface IStepGraphResolver
    {
        public IEnumerable<IList<IStep>> GetOrderedSteps(IEnumerable<IStep> steps);
    }
}
