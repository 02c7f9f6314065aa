namespace Calsafen.ETL.Lib.Database.Sql
{
    /// <summary>
    /// Words that the SQL builder takes as arguments.
    /// </summary>
    public static class SqlConstants
    {
        /// <summary>
        /// Join type of a plain (inner) join.
        /// </summary>
        public const string Join = "INNER";
    }
}
