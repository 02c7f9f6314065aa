/*
 * Builds a SQL expression that lowercases a column and casts the result to a string type, and
 * reports the column type the caller should expect.
 */
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Types;
using System;

namespace Calsafen.ETL.Lib.Etl.Transform.Mapping.ValueTransforms
{
    public class LowercaseValueTransform : IValueTransform
    {
        public ISqlToken ConvertToSql(string columnName, EtlColumnDataType originalType, out EtlColumnDataType preferredType)
        {
            // Forwards with a null table name.
            return ConvertToSql(columnName, null, originalType, out preferredType);
        }

        public ISqlToken ConvertToSql(string columnName, string? tableName, EtlColumnDataType originalType, out EtlColumnDataType preferredType)
        {
            // A null Type falls back to plain string; any other original type is passed through
            // unchanged.
            preferredType = originalType.Type == null ? new EtlColumnDataType(typeof(string)) : originalType;

            return SqlMethods.Lower(new SqlColumn(tableName, columnName))
                .Cast(new SqlType(new EtlColumnDataType(typeof(string))));
        }
    }
}
