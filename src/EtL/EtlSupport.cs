using Calsafen.ETL.Lib.Adapters;
using Calsafen.ETL.Lib.Definition.Steps;
using Calsafen.ETL.Lib.Etl.Debugging;

namespace Calsafen.ETL.Lib.Etl
{
    /// <summary>
    /// The members that the parts of <see cref="Etl"/> share and that none of them declares.
    /// </summary>
    public partial class Etl
    {
        /// <summary>
        /// The writer of the last load; <see cref="CleanUp"/> disposes it.
        /// </summary>
        private IDataWriterAdapter? dataWriter;

        /// <summary>
        /// The SQLite functions registered on the temporary database's connection.
        /// </summary>
        private IDisposable? FunctionsInstances;

        /// <summary>
        /// Makes sure the temporary database that the definition runs in exists.
        /// </summary>
        private Task LoadDefinitionFile(CancellationToken cancellationToken) => InitializeAsync(cancellationToken);

        /// <summary>
        /// Refreshes the statistics SQLite plans the steps' queries with.
        /// </summary>
        private void UpdateDatabaseStatistics(IEnumerable<IStep> steps)
        {
            using var command = _tmpSqliteManager!.CreateCommand();
            command.CommandText = "ANALYZE;";
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Removes the temporary columns of the temporary database's tables before they are written.
        /// </summary>
        private Task CleanupAsync(CancellationToken cancellationToken) => _tmpSqliteManager!.RemoveTemporaryColumns(NamingConventions, cancellationToken);

        private static bool IsConsoleLine(string line) => !string.IsNullOrEmpty(line);

        /// <summary>
        /// A console line is cut to the console's width.
        /// </summary>
        private static string FormatConsoleLine(IConsoleDebugger debugger, string line)
            => line.Length > debugger.ConsoleWidth ? line.Remove(Math.Max(0, debugger.ConsoleWidth - 15)) + "...(truncated)" : line;

        private static bool IsLogLine(string line) => !string.IsNullOrEmpty(line);

        private static string FormatLogLine(string line) => line;
    }

    /// <summary>
    /// Progress texts of a transformation.
    /// </summary>
    internal static class Labels
    {
        public const string EtlLoadStarted = "Transformation started";
        public const string EtlLoadCleanupStarted = "Loading macros and cleaning up";
        public const string EtlLoadStatsStarted = "Updating statistics";
        public const string EtlLoadFinished = "Transformation finished";
    }

    /// <summary>
    /// Bookkeeping tables of the temporary database, which are never written to a target.
    /// </summary>
    internal static class EtlTemplateTables
    {
        public const string ExecutedStepChainsLog = "__executed_step_chains";
    }

    /// <summary>
    /// Helpers on files.
    /// </summary>
    internal static class Misc
    {
        /// <summary>
        /// Waits, a few seconds at most, until no other handle holds the file.
        /// </summary>
        public static async Task WaitForFileAvailabilityAsync(string path)
        {
            for (var attempt = 0; attempt < 50; attempt++)
            {
                try
                {
                    await using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    return;
                }
                catch (IOException)
                {
                    await Task.Delay(100).ConfigureAwait(false);
                }
            }
        }
    }
}
