/*
 * Holds a column mapping that pairs a source column with a ColumnMapTransform value and a target
 * name, plus an optional type, a fallback primitive mapping and a compact flag; it stores settings
 * only.
 */
namespace Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns
{
    public class TransformColumnMapping : ISingleColumnMapping, ICloneable<TransformColumnMapping>
    {
        public ColumnMapTransform Transform { get; set; }

        public string? TargetName { get; set; }

        public string? SourceName { get; set; }

        public string? DbType { get; set; }

        public bool CompactValue { get; set; }

        public IPrimitiveColumnMapping? Fallback { get; set; }

        public override string ToString()
        {
            // Shows the source, or the target when the source is null, then the transform's string
            // form and the target; for example, "Name.T as Name" when the transform renders as T.
            return $"{this.SourceName ?? this.TargetName}.{this.Transform} as {this.TargetName}";
        }

        #region ICloneable implementation
        IColumnMapping ICloneable<IColumnMapping>.Clone()
        {
            return Clone();
        }
        #endregion

        #region ICloneable<TransformColumnMapping> implementation

        /// <summary>
        /// Transform is assigned directly instead of being cloned, while Fallback gets its own
        /// Clone result.
        /// </summary>
        public TransformColumnMapping Clone()
        {
            return new TransformColumnMapping
            {
                SourceName = this.SourceName,
                TargetName = this.TargetName,
                Transform = this.Transform,
                DbType = this.DbType,
                Fallback = (IPrimitiveColumnMapping?)this.Fallback?.Clone(),
                CompactValue = this.CompactValue,
            };
        }

        #endregion ICloneable<TransformColumnMapping> implementation
    }
}
