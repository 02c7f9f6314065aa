/*
 * Defines a source that takes its data from another step, identified by that step's integer id,
 * with Type fixed to SourceType.AnotherStep by both constructors. Implicit conversions let an int
 * and a StepSource stand in for each other, and both clone paths build a new instance copying the
 * id and the required flag.
 */
using System;

namespace Calsafen.ETL.Lib.Definition.Source
{
    /// <summary>
    /// Data source that points to another step
    /// </summary>
    public class StepSource : SingleSource, ICloneable<StepSource>
    {
        /// <summary>
        /// Defaults to 0 when the parameterless constructor is used and nothing sets it afterwards.
        /// </summary>
        private int parentStepId;
        private readonly SourceType type;

        public StepSource()
        {
            this.type = SourceType.AnotherStep;
        }

        public StepSource(int parentStepId)
        {
            this.type = SourceType.AnotherStep;
            this.ParentStepId = parentStepId;
        }

        /// <summary>
        /// Gets or sets the parent Step Id.
        /// </summary>
        public int ParentStepId
        {
            get { return this.parentStepId; }
            set { this.parentStepId = value; }
        }

        /// <summary>
        /// Gets the type of the source
        /// </summary>
        public override SourceType Type
        {
            get { return type; }
        }

        public override string ToString()
        {
            return "Step " + this.ParentStepId.ToString();
        }

        public static implicit operator int(StepSource tableSource)
        {
            return tableSource.ParentStepId;
        }

        public static implicit operator StepSource(int stepId)
        {
            return new StepSource(stepId);
        }

        /// <summary>
        /// Delegates to the typed clone below so both clone paths return the same kind of copy.
        /// </summary>
        public override Source Clone()
        {
            return ((ICloneable<StepSource>)this).Clone();
        }

        StepSource ICloneable<StepSource>.Clone()
        {
            return new StepSource()
            {
                ParentStepId = ParentStepId,
                IsRequired = IsRequired
            };
        }
    }
}
