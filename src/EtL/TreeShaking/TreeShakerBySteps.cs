using System.Collections.Generic;
using Calsafen.ETL.Lib.Definition;
using Calsafen.ETL.Lib.Definition.Steps;

#pragma warning disable 1591

namespace Calsafen.ETL.Lib.Etl.TreeShaking
{
        /// <summary>
        /// Reduces <see cref="EtlDefinition"/> to only those steps that are prerequisites for steps passed in and the steps themselves.
        /// </summary>
        public class TreeShakerBySteps : TreeShaker
        {
                /// <summary>
                /// The sequence is enumerated only when TreeShake runs, so a lazy source reflects
                /// its state at that time.
                /// </summary>
                private readonly IEnumerable<IStep> _steps;

                public TreeShakerBySteps(EtlDefinition etlDefinition, IEnumerable<IStep> steps) : base(etlDefinition)
                {
                        _steps = steps;
                }

                public override EtlDefinition TreeShake()
                {
                        return TreeShake(_steps);
                }
        }
}
