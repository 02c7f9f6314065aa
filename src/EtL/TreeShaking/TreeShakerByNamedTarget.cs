using System.Linq;
using Calsafen.ETL.Lib.Definition;
using Calsafen.ETL.Lib.Definition.Steps;

#pragma warning disable 1591

namespace Calsafen.ETL.Lib.Etl.TreeShaking
{
        /// <summary>
        /// Simple tree shaker implementation that searches for all steps with nonzero <see cref="ITargetStep.Target"/>.
        /// </summary>
        public class TreeShakerByNamedTarget : TreeShaker
        {
                public TreeShakerByNamedTarget(EtlDefinition etlDefinition) : base(etlDefinition)
                {
                }

                /// <summary>
                /// Roots are all target steps whose Target has a non-null TableName, including an
                /// empty name.
                /// </summary>
                public override EtlDefinition TreeShake()
                {
                        // filtering out all steps which directly contain nonzero Target attributes
                        var rootSteps =
                                EtlDefinition.Steps
                                        .OfType<ITargetStep>()
                                        .Where(t => t.Target?.TableName != null);

                        // tree shake the filtered steps
                        return TreeShake(rootSteps);
                }
        }
}
