/*
 * Turns a column into a SQL CASE returning 1 for NULL or empty string and 0 for anything else,
 * with bool as the preferred type.
 */
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Types;

namespace Calsafen.ETL.Lib.Etl.Transform.Mapping.ValueTransforms
{
	public class IsNullOrEmptyValueTransform : IValueTransform
	{
		public ISqlToken ConvertToSql(string columnName, EtlColumnDataType originalType, out EtlColumnDataType preferredType)
		{
			// This overload forwards with no table name, so the column is used without a table
			// prefix.
			return ConvertToSql(columnName, null, originalType, out preferredType);
		}

		public ISqlToken ConvertToSql(string columnName, string? tableName, EtlColumnDataType originalType, out EtlColumnDataType preferredType)
		{
			preferredType = new EtlColumnDataType(typeof(bool));

			// The WHENs are tested in order: NULL gives 1, then '' gives 1. A value like 'abc'
			// reaches the ELSE and gives 0.
			return new SqlCase(
				new SqlWhen(new SqlOperand(tableName, columnName, "==", null), new SqlValue(1)),
				new SqlWhen(new SqlOperand(tableName, columnName, "==", new SqlValue(string.Empty)), new SqlValue(1)),
				new SqlValue(0));
		}
	}
}
