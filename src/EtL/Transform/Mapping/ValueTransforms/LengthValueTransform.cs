/*
 * Produces SQL that takes the length of a column and casts it to a long SQL type, while reporting
 * int as the preferred type.
 */
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Types;

namespace Calsafen.ETL.Lib.Etl.Transform.Mapping.ValueTransforms
{
	public class LengthValueTransform : IValueTransform
	{
		public ISqlToken ConvertToSql(string columnName, EtlColumnDataType originalType, out EtlColumnDataType preferredType)
		{
			// A null table name means the column is referenced without a table qualifier.
			return ConvertToSql(columnName, null, originalType, out preferredType);
		}

		public ISqlToken ConvertToSql(string columnName, string? tableName, EtlColumnDataType originalType, out EtlColumnDataType preferredType)
		{
			preferredType = new EtlColumnDataType(typeof(int));

			return SqlMethods
				.Length(new SqlColumn(tableName, columnName))
				.Cast(new SqlType(new EtlColumnDataType(typeof(long))));
		}
	}
}
