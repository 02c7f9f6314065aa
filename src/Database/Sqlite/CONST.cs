namespace Calsafen.ETL.Lib.Database.Sqlite
{
    /// <summary>
    /// Texts of the sandbox manager's errors.
    /// </summary>
    internal static class CONST
    {
        public const string BASE_ARGUMENT_EXCEPTION = "Invalid argument: ";
    }
}
