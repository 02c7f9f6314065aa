/*
 * Turns a column, optionally qualified by a table name, into an ISqlToken given the column's
 * original EtlColumnDataType. Its out parameter reports the type it prefers for the result.
 */
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Types;

namespace Calsafen.ETL.Lib.Etl.Transform.Mapping.ValueTransforms
{
    public interface IValueTransform
    {
        public ISqlToken ConvertToSql(string columnName, EtlColumnDataType originalType, out EtlColumnDataType preferredType);

        public ISqlToken ConvertToSql(string columnName, string tableName, EtlColumnDataType originalType, out EtlColumnDataType preferredType);
    }
}
