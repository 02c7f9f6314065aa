/*
 * Holds a primitive column mapping that pairs a target column name with SQL expression text, plus
 * an optional type and a compact flag. It has no source column and no fallback. Cloning copies all
 * four settings.
 */
namespace Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns
{
    public class SqlColumnMapping : IPrimitiveColumnMapping, ICloneable<SqlColumnMapping>, ICompactableColumnMapping
    {
        public SqlColumnMapping()
        {
        }

        /// <summary>
        /// Leaves SqlExpression null, so ToString renders " as Name" with nothing before "as".
        /// </summary>
        public SqlColumnMapping(string column)
            : this(column, null)
        {
        }

        public SqlColumnMapping(string targetColumn, string? sqlExpression)
        {
            TargetName = targetColumn;
            SqlExpression = sqlExpression;
        }

        IColumnMapping ICloneable<IColumnMapping>.Clone()
        {
            return Clone();
        }

        #region ICompactableColumnMapping implementation

        public bool CompactValue { get; set; }

        #endregion ICompactableColumnMapping implementation

        #region ICloneable<SqlColumnMapping> implementation

        /// <summary>
        /// Built through the two-argument constructor, which sets the name and expression; the type
        /// and compact settings are then copied. All members are strings or a bool, so nothing
        /// mutable is shared.
        /// </summary>
        public SqlColumnMapping Clone()
        {
            return new SqlColumnMapping(TargetName, SqlExpression)
            {
                DbType = this.DbType,
                CompactValue = this.CompactValue
            };
        }

        #endregion ICloneable<SqlColumnMapping> implementation

        #region Implementation of IValueMapping

        public string? SqlExpression { get; set; }

        #endregion Implementation of IValueMapping

        #region Implementation of IColumnMapping

        public string? TargetName { get; set; }

        #endregion Implementation of IColumnMapping

        #region Implementation of ITypedColumnMapping

        public string? DbType { get; set; }

        #endregion Implementation of ITypedColumnMapping

        public override string ToString()
        {
            // The expression text is emitted as is; SqlExpression "a + b" with TargetName "Total"
            // gives "a + b as Total".
            return $"{SqlExpression} as {TargetName}";
        }
    }
}
