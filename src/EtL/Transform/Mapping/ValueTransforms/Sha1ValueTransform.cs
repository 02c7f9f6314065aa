/*
 * Emits a SQL sha1 call over a column and reports a fixed-length ANSI string of 40 characters as
 * the resulting type.
 */
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Types;
using System.Data;

namespace Calsafen.ETL.Lib.Etl.Transform.Mapping.ValueTransforms
{
    public class Sha1ValueTransform : IValueTransform
    {
        public ISqlToken ConvertToSql(string columnName, EtlColumnDataType originalType, out EtlColumnDataType preferredType)
        {
            // Forwards with a null table name.
            return ConvertToSql(columnName, null, originalType, out preferredType);
        }

        public ISqlToken ConvertToSql(string columnName, string? tableName, EtlColumnDataType originalType, out EtlColumnDataType preferredType)
        {
            // Ignores originalType; 40 is the length of a hex SHA-1 digest.
            preferredType = new EtlColumnDataType(typeof(string), DbType.AnsiStringFixedLength, 40);

            return new SqlMethod("sha1", new SqlColumn(tableName, columnName));
        }
    }
}
