namespace Calsafen.ETL.Lib
{
    /// <summary>
    /// Texts of the library's log messages.
    /// </summary>
    internal static class Strings
    {
        public const string Evaluating_custom_SQL_type = "Evaluating custom SQL type: ";
    }

    /// <summary>
    /// Columns that the library adds to tables for its own bookkeeping.
    /// </summary>
    public static class ETLMetaColumns
    {
        /// <summary>
        /// Hash of a row's primary key values.
        /// </summary>
        public const string PkHash = "__pk_hash";
    }
}
