/*
 * Holds a column mapping that pairs a source column name with a target column name, plus an
 * optional type, a fallback primitive mapping and a compact flag; it stores settings only.
 */
namespace Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns
{
    public class SimpleColumnMapping : ISingleColumnMapping, ICloneable<SimpleColumnMapping>
    {
        public SimpleColumnMapping()
        {
        }

        /// <summary>
        /// Uses one name for both sides, so new SimpleColumnMapping("Id") maps Id to Id.
        /// </summary>
        public SimpleColumnMapping(string column)
            : this(column, column)
        {
        }

        public SimpleColumnMapping(string sourceColumn, string targetColumn)
        {
            SourceName = sourceColumn;
            TargetName = targetColumn;
        }

        public string? SourceName { get; set; }

        public bool CompactValue { get; set; }

        public IPrimitiveColumnMapping? Fallback { get; set; }

        public string? TargetName { get; set; }
        public string? DbType { get; set; }

        public override string ToString()
        {
            // A null SourceName shows the target name in its place, giving for example "Id as Id".
            return $"{SourceName ?? TargetName} as {TargetName}";
        }

        #region ICloneable implementation
        IColumnMapping ICloneable<IColumnMapping>.Clone()
        {
            return Clone();
        }
        #endregion

        #region ICloneable<SimpleColumnMapping> implementation

        /// <summary>
        /// Fallback gets its own Clone result instead of the same reference; the remaining members
        /// are strings and a bool, which are copied as they are.
        /// </summary>
        public SimpleColumnMapping Clone()
        {
            return new SimpleColumnMapping
            {
                TargetName = this.TargetName,
                SourceName = this.SourceName,
                DbType = this.DbType,
                Fallback = (IPrimitiveColumnMapping?)this.Fallback?.Clone(),
                CompactValue = CompactValue
            };
        }
        #endregion ICloneable<SimpleColumnMapping> implementation
    }
}
