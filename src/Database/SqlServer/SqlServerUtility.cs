using Calsafen.ETL.Lib.Types;

namespace Calsafen.ETL.Lib.Database.SqlServer
{
    /// <summary>
    /// SQL Server column types of .NET types.
    /// </summary>
    public static class SqlServerUtility
    {
        public static string GetSqlType(Type type)
            => Syntax.SqlServer.GetColumnType(new EtlColumnDataType(type));

        /// <summary>
        /// The column type of the value type inside a nullable type.
        /// </summary>
        public static string GetNullableSqlType(Type type)
            => GetSqlType(Nullable.GetUnderlyingType(type) ?? type);
    }
}
