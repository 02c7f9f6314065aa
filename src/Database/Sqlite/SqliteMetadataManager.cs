namespace Calsafen.ETL.Lib.Database.Sqlite
{
    /// <summary>
    /// Names of the sandbox's bookkeeping tables.
    /// </summary>
    public static class SqliteMetadataManager
    {
        /// <summary>
        /// Records which source instance each table was created from.
        /// </summary>
        public const string SourceTableDefName = "__SourceTableDefinitions";
    }
}
