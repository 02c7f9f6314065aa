/*
 * Builds a SQL CASE yielding 0 when a column is NULL or an empty string and 1 otherwise, and
 * reports bool as the preferred type.
 */
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Types;

namespace Calsafen.ETL.Lib.Etl.Transform.Mapping.ValueTransforms
{
	public class IsNotNullOrEmptyValueTransform : IValueTransform
	{
		public ISqlToken ConvertToSql(string columnName, EtlColumnDataType originalType, out EtlColumnDataType preferredType)
		{
			// Passing a null table name leaves the column reference unqualified by any table.
			return ConvertToSql(columnName, null, originalType, out preferredType);
		}

		public ISqlToken ConvertToSql(string columnName, string? tableName, EtlColumnDataType originalType, out EtlColumnDataType preferredType)
		{
			preferredType = new EtlColumnDataType(typeof(bool));

			// The first matching WHEN wins, so NULL gives 0, '' gives 0, and any other value, such
			// as 'x', falls through to 1.
			return new SqlCase(
				new SqlWhen(
					new SqlOperand(tableName, columnName, "==", null), new SqlValue(0)),
				new SqlWhen(
					new SqlOperand(tableName, columnName, "==", new SqlValue(string.Empty)), new SqlValue(0)),
				new SqlValue(1));

		}
	}
}
