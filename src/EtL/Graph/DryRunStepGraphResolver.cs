using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps;
using Calsafen.ETL.Lib.Definition.Steps.Enrich;

namespace Calsafen.ETL.Lib.Etl.Graph; 

/// <summary>
/// Wraps another resolver and widens the requested steps with every step whose step sources are
/// already in the set, then hands the widened list to the wrapped resolver for ordering.
/// </summary>
public class DryRunStepGraphResolver : IStepGraphResolver {

    private readonly IStepGraphResolver _actualResolver;
    
    private readonly IList<IStep> _requiredSteps;
    
    public DryRunStepGraphResolver(IStepGraphResolver actualResolver, IList<IStep> requiredSteps) {
        _actualResolver = actualResolver;
        _requiredSteps = requiredSteps;
    }
    
    public IEnumerable<IList<IStep>> GetOrderedSteps(IEnumerable<IStep> steps) {
        var chainSteps = new List<IStep>();
        var resolvedStepIds = new HashSet<int>();
        
        var stepArray = steps.ToArray();
        
        chainSteps.AddRange(stepArray);

        // if some steps from required are missing in "steps" then we will add them here.
        if (!stepArray.Select(s => s.Id).OrderBy(i => i).SequenceEqual(_requiredSteps.Select(s => s.Id))) {
            // The loop bound is re-read each pass, so steps appended below are themselves expanded
            // in turn.
            for (var i = 0; i < chainSteps.Count; i++) {
                resolvedStepIds.Add(chainSteps[i].Id);
                foreach (var s in GetParentSteps(chainSteps[i])) {
                    // Membership is checked by step equality, while resolution is tracked by id.
                    if (!chainSteps.Contains(s)) {
                        chainSteps.Add(s);
                        resolvedStepIds.Add(s.Id);
                    }
                }
            }
        }

        return _actualResolver.GetOrderedSteps(chainSteps);
    }

    /// <summary>
    /// Yields the step only when all its step sources have ids in the resolved set; a single-source
    /// step whose source is neither a step nor a table source yields nothing.
    /// </summary>
    /// <summary>
    /// The steps of the definition that a step reads from, so a requested step brings its
    /// ancestors along.
    /// </summary>
    private IEnumerable<IStep> GetParentSteps(IStep step)
        => step.EnumerateDependencies().OfType<StepSource>()
            .Select(source => _requiredSteps.FirstOrDefault(s => s.Id == source.ParentStepId))
            .OfType<IStep>();

    private static IEnumerable<IStep> GetChain(IStep step, ICollection<int> resolvedStepIds) {
        if (step is EnrichStep es) {
            if (es.Source is StepSource es1 && !resolvedStepIds.Contains(es1.ParentStepId))
                yield break;
            if (es.Lookups.Any(l => l.In != null && l.In.Any(t => t is StepSource ss && !resolvedStepIds.Contains(ss.ParentStepId))))
                yield break;
            yield return es;
        }
        else if (step is ISourcesStep ss1) {
            if (!ss1.Sources.OfType<StepSource>().All(ss => resolvedStepIds.Contains(ss.ParentStepId)))
                yield break;
            yield return step;
        }
        else if (step is ISourceStep s1) {
            if (s1.Source is StepSource s2) {
                if (!resolvedStepIds.Contains(s2.ParentStepId))
                    yield break;
                yield return step;
            }
            else if (s1.Source is TableSource or TablesSource)
                yield return step;
        }
        else
            yield return step;
    }
}
