/*
 * Splits steps into successive batches so that each batch only reads from steps in earlier
 * batches. Each round, ResolveChainSteps picks the remaining steps whose step-source parents are
 * all in the shared resolved-id set. GetOrderedSteps yields that batch, adds its ids to the set
 * and drops its steps from the working list. Batches come out lazily, so a later failure surfaces
 * partway through enumeration.
 */
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps;
using Calsafen.ETL.Lib.Definition.Steps.Enrich;

namespace Calsafen.ETL.Lib.Etl.Graph; 

public class StepGraphResolver : IStepGraphResolver {
    public IEnumerable<IList<IStep>> GetOrderedSteps(IEnumerable<IStep> steps) {
        var stepsList = steps.ToList();
        var resolvedStepIds = new HashSet<int>();

        // With an empty set, only steps without a step-source parent qualify; ToList fixes the
        // batch before the list and the set change.
        var oneByOne = ResolveChainSteps(stepsList, resolvedStepIds)
            .ToList();
        
        yield return oneByOne;

        foreach (var oneByOneStep in oneByOne) {
            resolvedStepIds.Add(oneByOneStep.Id);
            stepsList.Remove(oneByOneStep);
        }

        while (stepsList.Any()) {
            var chain = ResolveChainSteps(stepsList, resolvedStepIds).ToList();

            // No progress means every remaining step waits on ids that are never resolved, such as
            // in a cycle or with a parent outside the input.
            if (!chain.Any()) {
                throw new ArgumentException(@"Can't resolve execution plan for steps");
            }

            yield return chain;

            foreach (var chainStep in chain) {
                resolvedStepIds.Add(chainStep.Id);
            }
            
            // remove chained steps from the stepsList
            for (var i = stepsList.Count - 1; i >= 0; i--) {
                if (chain.Contains(stepsList[i]))
                    stepsList.RemoveAt(i);
            }
        }
    }
    
    private IEnumerable<IStep> ResolveChainSteps(IEnumerable<IStep> steps, HashSet<int> resolvedStepIds) {
        foreach (var step in steps) {
            if (step is EnrichStep es) {
                if (es.Source is StepSource es1 && !resolvedStepIds.Contains(es1.ParentStepId))
                    continue;
                if (es.Lookups.Any(l => l.In != null && l.In.Any(t => t is StepSource ss && !resolvedStepIds.Contains(ss.ParentStepId))))
                    continue;
                yield return es;
            }
            else if (step is ISourcesStep ss1) {
                if (!ss1.Sources.OfType<StepSource>().All(ss => resolvedStepIds.Contains(ss.ParentStepId)))
                    continue;
                yield return step;
            }
            else if (step is ISourceStep s1) {
                if (s1.Source is StepSource s2) {
                    if (!resolvedStepIds.Contains(s2.ParentStepId))
                        continue;
                    yield return step;
                }
                else if (s1.Source is TableSource or TablesSource)
                    yield return step;
            }
            else
                yield return step;
        }
    }
}
