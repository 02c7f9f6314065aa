using System.Collections.Generic;

namespace Calsafen.ETL.Lib.Definition.Steps.Filtering.Conditions
{
    /// <summary>
    /// Represents a filter condition containing an array of multiple ICondition objects.
    /// </summary>
    public interface IConditionArray : ICondition, ICloneable<ICondition>
    {
        /// <summary>
        /// A mutable list of child conditions, which can nest to any depth.
        /// </summary>
        public IList<ICondition> Objects { get; }
    }
}
