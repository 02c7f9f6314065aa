/*
 * Runs the export phase of an ETL and transforms single steps against a temporary SQLite staging
 * database. RunInternalAsync first cleans up, then streams each staging table through a row
 * enumerator into the supplied writer. Normally that means the tables with the output prefix; in
 * verbose mode it means every table and view. It times the run and rethrows any failure only after
 * logging the elapsed time. TransformAsync checks that a step's required tables exist and picks a
 * processor by step type. It then drops tables no longer needed, runs the processor and raises
 * start and finish events. When a Debugger is set, it waits on it first and logs a dump of the
 * result afterwards.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using Calsafen.ETL.Lib.Adapters;
using Calsafen.ETL.Lib.Adapters.Implementation.Sqlite;
using Calsafen.ETL.Lib.Definition.Steps;
using Calsafen.ETL.Lib.Definition.Steps.Deduplicate;
using Calsafen.ETL.Lib.Definition.Steps.Enrich;
using Calsafen.ETL.Lib.Definition.Steps.Filtering;
using Calsafen.ETL.Lib.Definition.Steps.Group;
using Calsafen.ETL.Lib.Definition.Steps.Joining;
using Calsafen.ETL.Lib.Definition.Steps.Mapping;
using Calsafen.ETL.Lib.Definition.Steps.Splitting;
using Calsafen.ETL.Lib.Definition.Target;
using Calsafen.ETL.Lib.Etl.Cleanup;
using Calsafen.ETL.Lib.Etl.Debugging;
using Calsafen.ETL.Lib.Etl.Tables;
using Calsafen.ETL.Lib.Etl.Transform;
using Calsafen.ETL.Lib.Etl.Transform.Custom;
using Calsafen.ETL.Lib.Etl.Transform.Deduplication;
using Calsafen.ETL.Lib.Etl.Transform.Enrich;
using Calsafen.ETL.Lib.Etl.Transform.Filtering;
using Calsafen.ETL.Lib.Etl.Transform.Group;
using Calsafen.ETL.Lib.Etl.Transform.Joining;
using Calsafen.ETL.Lib.Etl.Transform.Mapping;
using Calsafen.ETL.Lib.Etl.Transform.Result;
using Calsafen.ETL.Lib.Etl.Transform.Splitting;
using Calsafen.ETL.Lib.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace Calsafen.ETL.Lib.Etl
{
    public partial class Etl : IDisposable, IAsyncDisposable
    {
        private async Task RunInternalAsync(IDataWriterAdapter dataWriter, bool includeVerboseTables, CancellationToken cancellationToken)
        {
            // Awaited before the stopwatch starts, so cleanup time is not part of the logged
            // total.
            await CleanupAsync(cancellationToken).ConfigureAwait(false);

            Stopwatch stopwatch = new();
            stopwatch.Start();
            // Holds a failure from the try block so the elapsed time is still logged before the
            // exception is rethrown.
            Exception? cse = null;

            try
            {
                await LogAsync("", Importance.Information);
                await LogAsync($"---------------------  RUNNING ETL  ---------------------", Importance.Information);
                // Keys compare case-insensitively, so two target steps whose names differ only in
                // case share one entry, and the later step wins.
                Dictionary<string, TableTarget> targets = new(StringComparer.OrdinalIgnoreCase);
                foreach (ITargetStep targetStep in etlDefinition.Steps.OfType<ITargetStep>().Where(s => s.Type != StepType.Select))
                {
                    TableTarget target = targetStep.Target;
                    string targetTableName = NamingConventions.GetTargetTableName(targetStep);
                    targets[targetTableName] = target;
                }

                // Export is driven by the staging tables that actually exist with the output
                // prefix, not by the targets dictionary built above; the executed-step-chains log
                // shares the prefix and is excluded here.
                // With the verbose tables, every table and view of the database comes, the source
                // and interim ones too.
                IEnumerable<string> exportedTables = (await _tmpSqliteManager.GetTableNames(includeVerboseTables ? null : NamingConventions.OutputPrefix + "%", cancellationToken).ConfigureAwait(false)).Where(t => t != EtlTemplateTables.ExecutedStepChainsLog);
                foreach (string table in exportedTables)
                {
                    // In verbose mode a listed name that is neither a table nor a view is skipped
                    // without logging or writing.
                    if (includeVerboseTables && !await _tmpSqliteManager.TableExists(table).ConfigureAwait(false) && !await _tmpSqliteManager.ViewExists(table).ConfigureAwait(false))
                        continue;

                    // The prefix is stripped only when present at the start (ordinal match), so
                    // prefix plus Customers is written as Customers, while a verbose-mode source
                    // table keeps its full name.
                    string targetName = table.StartsWith(NamingConventions.OutputPrefix, StringComparison.Ordinal) ? table.Remove(0, NamingConventions.OutputPrefix.Length) : table;
                    await LogAsync($"Writing {targetName}", Importance.Information);

                    // Verbose mode reads rows unfiltered; otherwise the filtered enumerator gets
                    // the naming conventions as well. Each enumerator is disposed after its table
                    // is written.
                    using (var enumerator = includeVerboseTables
                        ? new SqliteDataRowEnumerator(table, _tmpSqliteManager, schemaTracker)
                        : new SqliteDataFilteredRowEnumerator(table, _tmpSqliteManager, schemaTracker, NamingConventions))
                    {
                        // A false result skips the table: its "Writing" line is already logged,
                        // but the writer is never called.
                        if (!await enumerator.PreProcess(cancellationToken).ConfigureAwait(false))
                        {
                            continue;
                        }

                        // Cancellation is checked between preparing a table and writing it, in
                        // addition to the token passed to each call.
                        cancellationToken.ThrowIfCancellationRequested();

                        await dataWriter.Write(targetName, enumerator, cancellationToken).ConfigureAwait(false);
                    }
                }

                await LogAsync("ETL successfully ended", Importance.Success);
            }
            catch (Exception ex)
            {
                // Catches cancellation as well, so even a cancelled run logs its elapsed time.
                cse = ex;
            }

            await LogAsync($"Total elapsed: {stopwatch.Elapsed.ToString()}", Importance.Technical);
            stopwatch.Stop();

            if (cse != null)
                ExceptionDispatchInfo.Capture(cse).Throw();
        }

        private async Task<StepResult> TransformAsync(IStep step, EtlDatabaseCleanup cleanup, CancellationToken cancellationToken)
        {
            TransformationStepStarted?.Invoke(this, new TransformationStepStartedEventArgs(step));
            await LogAsync($"Transforming step: {step?.ToString()}", Importance.Information).ConfigureAwait(false);
            Debugger?.WaitOne();

            // This check and the processor selection run outside the try, so their exceptions
            // reach the caller unwrapped and are not logged as critical here.
            string[] missingTables = await new DatabaseTableNamesReader(_tmpSqliteManager, NamingConventions).GetMissingRequiredTables(step, cancellationToken).ConfigureAwait(false);
            if (missingTables.Any())
            {
                throw new InvalidOperationException("Missing required tables. Unable to process step: " + string.Join(", ", missingTables));
            }

            // Each step type maps to exactly one processor, and the cast must match the declared
            // type; any other type throws NotSupportedException.
            IEtlStepProcessor processor = step.Type switch
            {
                StepType.Map => new SqliteMapEtlStepProcessor((MapStep)step, _tmpSqliteManager, SqlMacroProcessor, NamingConventions, schemaTracker, Debugger),
                StepType.Filter => new SqliteFilterEtlStepProcessor((FilterStep)step, _tmpSqliteManager, NamingConventions, schemaTracker),
                StepType.Join => new SqliteJoinEtlStepProcessor((JoinStep)step, _tmpSqliteManager, NamingConventions, schemaTracker, Debugger),
                StepType.Deduplicate => new SqlServerDeduplicateEtlStepProcessor((DeduplicateStep)step, _tmpSqliteManager, NamingConventions, schemaTracker),
                StepType.Group => new SqliteGroupEtlStepProcessor((GroupStep)step, _tmpSqliteManager, NamingConventions, schemaTracker, Debugger),
                StepType.Sql => new SqliteCustomQueryEtlStepProcessor((Definition.Steps.Custom.SqlStep)step, _tmpSqliteManager, NamingConventions),
                StepType.Enrich => new SqliteEnrichEtlStepProcessor((EnrichStep)step, _tmpSqliteManager, SqlMacroProcessor, NamingConventions, schemaTracker, Debugger),
                StepType.Split => new SqliteSplitEtlStepProcessor((SplitStep)step, _tmpSqliteManager, NamingConventions, schemaTracker, Debugger),
                _ => throw new NotSupportedException()
            };

            StepResult? result;

            try
            {
                // Cleanup runs before the processor and inside the try, so its failures are logged
                // and wrapped like processor failures.
                await cleanup.CleanupUnnecessaryTables(step, cancellationToken).ConfigureAwait(false);
                result = await processor.InvokeAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation passes through unlogged and unwrapped.
                throw;
            }
            catch (EtlStepException ex)
            {
                if (Debugger?.Verbose == true)
                    await LogAsync(ex.ToString(), Importance.Critical);
                else
                    await LogAsync(ex.Message, Importance.Critical);

                // Rethrows the step exception with its stack intact instead of wrapping it again;
                // the following throw exists only because C# flow analysis does not know Throw
                // never returns.
                ExceptionDispatchInfo.Capture(ex).Throw();
                throw;
            }
            catch (Exception e)
            {
                if (Debugger?.Verbose == true)
                    await LogAsync(e.ToString(), Importance.Critical);
                else
                    await LogAsync(e.Message, Importance.Critical);

                // Any other failure is wrapped with the step, so callers see a single
                // EtlStepException type that carries the failing step.
                throw new EtlStepException(step, e);
            }

            // Raised only on success; a failed step gets a started event with no matching finished
            // event.
            TransformationStepFinished?.Invoke(this, new TransformationStepFinishedEventArgs(step, result));

            if (Debugger != null)
            {
                // An empty or null query text means nothing is logged.
                string query = await DumpTargetTableAsync(step, 3, result).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(query))
                    await LogAsync(query, Importance.Technical).ConfigureAwait(false);
            }

            return result;
        }
    }
}
