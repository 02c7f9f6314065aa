/*
 * Shrinks an ETL definition to chosen root steps plus every step they depend on through step
 * sources, and drops the rest. Subclasses pick the roots and call the protected TreeShake, which
 * walks each root depth-first with VisitAndReturnStep over a working copy of the step list. The
 * result is a new definition with the kept steps ordered by id, carrying over only the custom
 * macro content and path.
 */
using System.Collections.Generic;
using System.Linq;
using Calsafen.ETL.Lib.Definition;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps;

#pragma warning disable 1591

namespace Calsafen.ETL.Lib.Etl.TreeShaking
{
        /// <summary>
        /// Base class for tree shakers.
        /// </summary>
        /// <remarks>
        /// Tree shaking is an elimination of unwanted steps.
        /// </remarks>
        /// <seealso href="https://en.wikipedia.org/wiki/Tree_shaking"/>
        public abstract class TreeShaker
        {
                /// <summary>
                /// Lazily yields the step, then recursively each step whose Id equals the
                /// ParentStepId of one of its StepSource dependencies. Other dependency kinds, and
                /// ids with no matching step, are skipped. Lookups use processingQueue when it is
                /// given, otherwise all steps.
                /// </summary>
                private IEnumerable<IStep> VisitAndReturnStep(
                        IStep step,
                        IList<IStep>? processingQueue = null)
                {
                        if (step is null)
                        {
                                yield break;
                        }

                        yield return step;

                        // process dependant steps too
                        foreach (var dependency in step.EnumerateDependencies().OfType<StepSource>())
                        {
                                var dependantStep = (processingQueue ?? EtlDefinition.Steps).FirstOrDefault(s => s.Id == dependency.ParentStepId);
                                if (dependantStep is null)
                                {
                                        continue;
                                }

                                foreach (var dependantStepVisited in VisitAndReturnStep(dependantStep, processingQueue))
                                {
                                        yield return dependantStepVisited;
                                }
                        }
                }

                /// <summary>Executes tree shaking. (I.e. eliminates all unnecessary steps.)</summary>
                /// <returns>EtlDefinition containing filtered IStep-s and all other settings.</returns>
                public abstract EtlDefinition TreeShake();

		protected readonly EtlDefinition EtlDefinition;

		protected TreeShaker(EtlDefinition etlDefinition)
                {
                        EtlDefinition = etlDefinition;
		}

		protected EtlDefinition TreeShake(IEnumerable<IStep> rootSteps)
                {
                        var stepsToLeave = new HashSet<IStep>();
                        var processingQueue = EtlDefinition.Steps.ToList();

                        foreach (var s in rootSteps)
                        {
                                foreach (var step in VisitAndReturnStep(s, processingQueue))
                                {
                                        stepsToLeave.Add(step);
                                        // Removal runs while the iterator is paused after a yield,
                                        // before it looks up that step's dependencies. A visited
                                        // step is therefore never found again, which stops repeat
                                        // walks of shared dependencies and ends cycles. A root
                                        // reached earlier as a dependency is still yielded itself,
                                        // and the HashSet drops the duplicate.
                                        processingQueue.Remove(step);
                                }
                        }

                        var definition =
                                new EtlDefinition
                                {
                                        CustomMacroContent = EtlDefinition.CustomMacroContent,
                                        CustomMacroPath = EtlDefinition.CustomMacroPath
                                };
                        // Ordering by Id makes the output step order independent of root order and
                        // traversal order.
                        foreach (var step in stepsToLeave.OrderBy(k => k.Id))
                        {
                                definition.Steps.Add(step);
                        }
                        return definition;
                }
        }
}
