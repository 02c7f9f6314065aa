using System.Linq;
using Calsafen.ETL.Lib.Definition;
using Calsafen.ETL.Lib.Definition.Steps;

#pragma warning disable 1591

namespace Calsafen.ETL.Lib.Etl.TreeShaking
{
        /// <summary>
        /// Reduces <see cref="EtlDefinition"/> to only those steps that are prerequisites for steps
        /// specified by the provided predicate and the step-s themselves.
        /// </summary>
        public class TreeShakerByStepPredicate : TreeShaker
        {
                private readonly System.Predicate<IStep> _stepPredicate;

                public TreeShakerByStepPredicate(EtlDefinition etlDefinition, System.Predicate<IStep> stepPredicate) : base(etlDefinition)
                {
                        _stepPredicate = stepPredicate;
                }

                /// <summary>
                /// Roots are the steps for which the predicate returns true; the predicate is
                /// called once per step during TreeShake.
                /// </summary>
                public override EtlDefinition TreeShake()
                {
                        // filter out the requested steps, these will be the root nodes
                        var rootSteps = EtlDefinition.Steps.Where(a => _stepPredicate(a));
                        return TreeShake(rootSteps);
                }
        }
}
