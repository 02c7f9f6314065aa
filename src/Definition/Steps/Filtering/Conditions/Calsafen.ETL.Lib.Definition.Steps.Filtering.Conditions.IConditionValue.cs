namespace Calsafen.ETL.Lib.Definition.Steps.Filtering.Conditions
{
    /// <summary>
    /// Represents a condition used to filter data in an ETL operation.
    /// </summary>
    public interface IConditionValue : ICondition, ICloneable<ICondition>
    {
        /// <summary>
        /// Boxed value; its type depends on the compared column.
        /// </summary>
        public object Value { get; }
    }
}
