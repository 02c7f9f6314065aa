using System.Data.Common;

namespace Calsafen.ETL.Lib.Database
{
    /// <summary>
    /// A database call that failed, with the provider's error inside.
    /// </summary>
    public class DatabaseOperationException : Exception
    {
        public DatabaseOperationException(string message, Exception? innerException = null)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Names that every database manager shares.
    /// </summary>
    public static class DatabaseManager
    {
        /// <summary>
        /// Identity column that numbers a table's rows.
        /// </summary>
        public const string EtlRowId = "__etl_row_id";
    }

    /// <summary>
    /// Runs a database call again when the provider reports an error, a few times with a growing
    /// pause.
    /// </summary>
    public static class RetryPolicy
    {
        public const int Attempts = 3;

        public static async Task ExecuteAsync<T>(Func<T> action) where T : Task
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    await action().ConfigureAwait(false);
                    return;
                }
                catch (DbException) when (attempt < Attempts)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(100 * attempt)).ConfigureAwait(false);
                }
            }
        }
    }
}
