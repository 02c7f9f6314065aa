/*
 * Tears down the temporary SQLite store and the data writer after a run, and performs a dry run
 * that logs the source and target table layouts that EtlDryRun derives for ETL steps. CleanUp
 * flushes the SQLite write-ahead log before disposing the writer and the manager, then waits until
 * the temporary database file is available. RunAsyncDryRun logs each source table and each target
 * table together with their columns.
 */
using MySqlConnector;
using Calsafen.ETL.Lib.Adapters;
using Calsafen.ETL.Lib.Definition;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Definition.Steps;
using Calsafen.ETL.Lib.Exceptions;
using System.Diagnostics;
using System.Xml.Serialization;
using static Calsafen.ETL.Lib.Etl.Debugging.Importance;
using Enumerable = System.Linq.Enumerable;

namespace Calsafen.ETL.Lib.Etl
{
    /// <summary>
    /// Allows to execute ETLDefinitions.
    /// </summary>
    public partial class Etl : IDisposable, IAsyncDisposable
    {
        public async ValueTask CleanUp()
        {
            try
            {
                if (_tmpSqliteManager != null)
                {
                    await using var cmd = _tmpSqliteManager.CreateCommand();
                    // A TRUNCATE checkpoint copies all write-ahead log pages into the main
                    // database file and truncates the WAL file to zero bytes, so the data sits in
                    // one file before the connection is closed.
                    cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }

                // Asynchronous disposal is used when the writer supports it; otherwise synchronous
                // Dispose is called, and a null or non-disposable writer is skipped.
                if (dataWriter is IAsyncDisposable asyncDataWriter)
                {
                    await asyncDataWriter.DisposeAsync().ConfigureAwait(false);
                }
                else
                {
                    (dataWriter as IDisposable)?.Dispose();
                }

                if (_tmpSqliteManager != null)
                {
                    await _tmpSqliteManager.DisposeAsync().ConfigureAwait(false);
                    // Clearing the field makes a second CleanUp call skip both the checkpoint and
                    // the disposal.
                    _tmpSqliteManager = null;
                }

                if (tmpDbPath != null && File.Exists(tmpDbPath))
                {
                    await Misc.WaitForFileAvailabilityAsync(tmpDbPath).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Cleanup errors are logged as a warning and swallowed instead of propagating to
                // the caller.
                await this.LogAsync("Error while cleaning temporary data! " + Environment.NewLine + ex, Debugging.Importance.Warning).ConfigureAwait(false);
            }
        }

        public async Task RunAsyncDryRun(IEnumerable<int> stepIds, IDataReaderAdapter dataReader, string outputTablePrefix, CancellationToken cancellationToken)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            try
            {
                await this.LogAsync("", Information);

                await this.LogAsync("Starting dry run", Information);

                cancellationToken.ThrowIfCancellationRequested();

                var etlDryRun = new DryRun.EtlDryRun(this.etlDefinition, NamingConventions, null);
                // The step ids are materialised once because the sequence is tested and passed
                // twice; an empty selection falls back to every step in the definition.
                var stepIdsArray = stepIds.ToArray();
                var dataTables = stepIdsArray.Any() ? etlDryRun.GetSourceTables(dataReader, stepIdsArray, cancellationToken) : etlDryRun.GetSourceTables(dataReader, this.etlDefinition.Steps, cancellationToken);
                var targetCreateTableSqls = stepIdsArray.Any() ? etlDryRun.GetTargetTables(dataReader, stepIdsArray, cancellationToken) : etlDryRun.GetTargetTables(dataReader, this.etlDefinition.Steps, cancellationToken);

                await foreach (var dataTable in dataTables.ConfigureAwait(false))
                {
                    await this.LogAsync($"\t\t\t{dataTable.TableName}", Information);
                    foreach (var c in dataTable.Columns)
                        await this.LogAsync($"\t\t\t\t{c.ColumnName} ({c.DataType})", Technical);
                }

                await this.LogAsync("", Technical);
                await foreach (var t in targetCreateTableSqls.ConfigureAwait(false))
                {
                    // Temporary tables keep their name. For other tables, the first
                    // OutputPrefix.Length characters are replaced by outputTablePrefix: for
                    // example, with OutputPrefix "out_" and outputTablePrefix "stg_", "out_Orders"
                    // becomes "stg_Orders".
                    if (t.IsTemporary)
                        await this.LogAsync($"\t\t\t{t.TableName}", Information);
                    else
                        await this.LogAsync($"\t\t\t{outputTablePrefix}{t.TableName.Remove(0, NamingConventions.OutputPrefix.Length)}", Information);

                    foreach (var c in t.Columns)
                        await this.LogAsync($"\t\t\t\t{c.ColumnName} ({c.DataType})", Information);
                }

                await this.LogAsync("", Success);

            }
            finally
            {
                // This runs on success, cancellation or failure, so the elapsed time is reported
                // in each case.
                await this.LogAsync($"Dry run finished. Elapsed time: {stopwatch.Elapsed}", Information);
                stopwatch.Stop();
            }
        }
    }
}
