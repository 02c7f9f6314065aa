/*
 * Wraps each step in its own single-item list, in input order, with no dependency analysis.
 */
using Calsafen.ETL.Lib.Definition.Steps;

namespace Calsafen.ETL.Lib.Etl.Graph; 

public class SimpleStepGraphResolver : IStepGraphResolver {
    public IEnumerable<IList<IStep>> GetOrderedSteps(IEnumerable<IStep> steps) {
        return steps.Select(s => new List<IStep>() { s });
    }
}
