using System.Text.Json.Serialization;

namespace Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns
{
    /// <summary>
    /// Represents a column mapping that links a single source column to a target column.
    /// </summary>
    public interface ISingleColumnMapping : IPrimitiveColumnMapping, ICloneable<IColumnMapping>, ICompactableColumnMapping
    {
        /// <summary>
        /// The single source column for this mapping.
        /// </summary>
        public string SourceName { get; set; }

        /// <summary>
        /// A primitive mapping used as the fallback for this column.
        /// </summary>
        public IPrimitiveColumnMapping Fallback { get; set; }
    }
}
