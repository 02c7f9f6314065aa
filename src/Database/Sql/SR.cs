namespace Calsafen.ETL.Lib.Database.Sql
{
    /// <summary>
    /// Texts that the SQL builder puts between tokens.
    /// </summary>
    internal static class SR
    {
        /// <summary>
        /// Joins two selects that stand one after the other.
        /// </summary>
        public const string empty_WhiteSpace = " ";
    }
}
