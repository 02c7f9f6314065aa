/*
 * Emits a SQL md5 call over a column and reports a fixed-length ANSI string of 32 characters as
 * the resulting type.
 */
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Types;
using System.Data;

namespace Calsafen.ETL.Lib.Etl.Transform.Mapping.ValueTransforms
{
    public class Md5ValueTransform : IValueTransform
    {
        public ISqlToken ConvertToSql(string columnName, EtlColumnDataType originalType, out EtlColumnDataType preferredType)
        {
            // Forwards with a null table name.
            return ConvertToSql(columnName, null, originalType, out preferredType);
        }

        public ISqlToken ConvertToSql(string columnName, string? tableName, EtlColumnDataType originalType, out EtlColumnDataType preferredType)
        {
            // Ignores originalType; 32 is the length of a hex MD5 digest.
            preferredType = new EtlColumnDataType(typeof(string), DbType.AnsiStringFixedLength, 32);

            return new SqlMethod("md5", new SqlColumn(tableName, columnName));
        }
    }
}
