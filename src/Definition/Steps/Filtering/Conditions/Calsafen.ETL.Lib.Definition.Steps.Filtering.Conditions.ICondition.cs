namespace Calsafen.ETL.Lib.Definition.Steps.Filtering.Conditions
{
    /// <summary>
    /// Represents a filter condition used during the filtering process of an ETL operation.
    /// </summary>
    public interface ICondition : ICloneable<ICondition>
    {
        /// <summary>
        /// Names the field or operator that this condition applies to.
        /// </summary>
        public string Key { get; }
    }
}
