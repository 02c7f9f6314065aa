/*
 * Holds the settings of a column mapping that pairs a source column with a regular expression and
 * a target name, plus an optional type, a fallback primitive mapping and a compact flag; it does
 * no matching itself.
 */
namespace Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns
{
    public class RegexpColumnMapping : ISingleColumnMapping, ICloneable<RegexpColumnMapping>
    {
        public string? TargetName { get; set; }

        public string? SourceName { get; set; }

        public string? DbType { get; set; }

        public string? RegularExpression { get; set; }

        public IPrimitiveColumnMapping? Fallback { get; set; }

        public override string ToString()
        {
            // When SourceName is null the target name takes its place; TargetName "Code" with
            // expression "\d+" gives "Code.\d+ as Code".
            return $"{this.SourceName ?? this.TargetName}.{this.RegularExpression} as {this.TargetName}";
        }

        #region ICloneable implementation
        IColumnMapping ICloneable<IColumnMapping>.Clone()
        {
            return Clone();
        }
        #endregion

        #region ICompactableColumnMapping implementation

        public bool CompactValue { get; set; }

        #endregion ICompactableColumnMapping implementation

        #region ICloneable<RegexpColumnMapping> implementation

        /// <summary>
        /// Copies every setting. Fallback gets its own Clone result, cast back to the primitive
        /// interface, while the strings are shared because strings are immutable.
        /// </summary>
        public RegexpColumnMapping Clone()
        {
            return new RegexpColumnMapping
            {
                SourceName = this.SourceName,
                TargetName = this.TargetName,
                RegularExpression = this.RegularExpression,
                DbType = this.DbType,
                Fallback = (IPrimitiveColumnMapping?)this.Fallback?.Clone(),
                CompactValue = this.CompactValue
            };
        }
        #endregion ICloneable<RegexpColumnMapping> implementation
    }
}
