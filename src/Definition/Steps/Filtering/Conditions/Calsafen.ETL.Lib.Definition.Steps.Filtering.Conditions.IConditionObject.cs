namespace Calsafen.ETL.Lib.Definition.Steps.Filtering.Conditions
{
    /// <summary>
    /// Represents a filter condition that holds an object representing a comparison operator.
    /// </summary>
    public interface IConditionObject : ICondition, ICloneable<ICondition>
    {
        /// <summary>
        /// Holds exactly one nested condition.
        /// </summary>
        public ICondition Object { get; }
    }
}
