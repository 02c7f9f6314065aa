using System.Linq;
using Calsafen.ETL.Lib.Definition;
using Calsafen.ETL.Lib.Definition.Steps;

#pragma warning disable 1591

namespace Calsafen.ETL.Lib.Etl.TreeShaking
{
        /// <summary>
        /// Reduces <see cref="EtlDefinition"/> to only those steps that are prerequisites for steps
        /// specified by the provided id-s and the step-s themselves.
        /// </summary>
        public class TreeShakerByStepId : TreeShaker
        {
                private readonly int[] _rootStepsIds;

                public TreeShakerByStepId(EtlDefinition etlDefinition, params int[] rootStepsIds) : base(etlDefinition)
                {
                        _rootStepsIds = rootStepsIds;
                }

                /// <summary>
                /// Ids with no matching step are ignored; if none match, the result has no steps.
                /// </summary>
                public override EtlDefinition TreeShake()
                {
                        // filter out the requested steps, these will be the root nodes
                        var rootSteps = EtlDefinition.Steps.Where(a => _rootStepsIds.Contains(a.Id));
                        return TreeShake(rootSteps);
                }
        }
}
