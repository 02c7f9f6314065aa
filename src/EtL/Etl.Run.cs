/*
 * Runs an ETL definition from start to finish. It loads the definition and registers custom SQL
 * macros from a file and from inline content, then updates database statistics. It resolves the
 * steps into ordered groups and runs the groups one after another. A group with one step is
 * awaited directly, while a larger group starts its steps concurrently, up to maxParallelism at a
 * time. An internal cancellation source, driven by the caller's token and by a failing step, stops
 * work still running, and the results of finished steps are returned in the order they were
 * collected.
 */
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Sqlite;
using Calsafen.ETL.Lib.Definition;
using Calsafen.ETL.Lib.Definition.Steps;
using Calsafen.ETL.Lib.Definition.Sql;
using Calsafen.ETL.Lib.Etl.Cleanup;
using Calsafen.ETL.Lib.Etl.Debugging;
using Calsafen.ETL.Lib.Etl.Transform;
using Calsafen.ETL.Lib.Etl.Transform.Result;
using System.Diagnostics;

namespace Calsafen.ETL.Lib.Etl;

/// <summary>
/// Main class of ETL process
/// </summary>
public partial class Etl : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Execute ETL definition file
    /// </summary>
    /// <param name="maxParallelism"></param>
    /// <param name="progress"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    /// <exception cref="AggregateException"></exception>
    /// <exception cref="Exception"></exception>
    public async Task<IList<StepResult>> Run(int maxParallelism = 1, IProgress<EtlProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        List<StepResult> cleanupResults = new();
        // A separate source lets a failing step cancel its sibling steps, which the caller's token
        // alone could not do.
        CancellationTokenSource cancellationTokenSource = new();
        CancellationToken token = cancellationTokenSource.Token;
        // The caller's token is forwarded to the internal source, and the registration is disposed
        // when the method exits. Any exception thrown during Cancel is swallowed, so it cannot
        // reach the code that cancelled the caller's token.
        await using CancellationTokenRegistration tokenRegistration = cancellationToken.Register(() =>
        {
            try
            {
                cancellationTokenSource.Cancel();
            }
            catch (Exception)
            {
            }
        });

        // From here on, every progress report goes through this wrapper, which is given the
        // internal token.
        progress = new CancellableProgress(progress, token);
        progress.Report(new EtlProgress(0, Labels.EtlLoadStarted));
        // The definition must be loaded before etlDefinition is read below, and it loads before
        // the stopwatch starts, so load time is not part of the logged elapsed time.
        await LoadDefinitionFile(token).ConfigureAwait(false);

        Stopwatch sw = new Stopwatch();
        sw.Start();

        try
        {
            // Load custom sql macros
            string customMacroPath = etlDefinition.CustomMacroPath;
            // A path that is empty or points to a missing file is skipped without any error.
            if (!string.IsNullOrEmpty(customMacroPath) && File.Exists(customMacroPath))
            {
                string customMacro = await File.ReadAllTextAsync(customMacroPath, token).ConfigureAwait(false);
                foreach (Macro macro in new MacroTextParser().Parse(customMacro))
                {
                    token.ThrowIfCancellationRequested();
                    SqlMacroProcessor.AddMacro(macro);
                }
            }

            // Inline macros are registered after the file macros, and whitespace-only content is
            // ignored.
            string customMacroContent = etlDefinition.CustomMacroContent;
            if (!string.IsNullOrWhiteSpace(customMacroContent))
            {
                foreach (Macro macro in new MacroTextParser().Parse(customMacroContent))
                {
                    token.ThrowIfCancellationRequested();
                    SqlMacroProcessor.AddMacro(macro);
                }
            }

            await LogAsync(string.Empty, Importance.Information).ConfigureAwait(false);
            await LogAsync(Labels.EtlLoadCleanupStarted).ConfigureAwait(false);
            await LogAsync(Labels.EtlLoadStatsStarted).ConfigureAwait(false);

            // Percentages below are truncated; for example, 3 of 8 steps gives (int)37.5 = 37.
            int totalSteps = etlDefinition.Steps.Count;
            int processedSteps = 0;

            this.UpdateDatabaseStatistics(etlDefinition.Steps);

            // Resolve graph and divide into groups, steps in each group can be performed in parallel
            List<IList<IStep>> orderedSteps = GraphResolver.GetOrderedSteps(etlDefinition.Steps).ToList();

            // Load cleanup module
            SqliteEtlDatabaseCleanup sqliteEtlDatabaseCleanup = new SqliteEtlDatabaseCleanup(_tmpSqliteManager, NamingConventions, orderedSteps.SelectMany(s => s).ToList());

            // Groups run strictly in order, and a group starts only after every task of the
            // previous group has finished.
            foreach (IList<IStep> stepGroup in orderedSteps)
            {
                token.ThrowIfCancellationRequested();

                // Execute single step
                if (stepGroup.Count == 1)
                {
                    // The counter is increased before the step runs, so the reported percentage
                    // includes the step being started.
                    Interlocked.Increment(ref processedSteps);
                    progress.Report(new EtlProgress((int)(100.0 * processedSteps / totalSteps), $"Performing processing step '{stepGroup[0].Name ?? string.Empty}'"));

                    await LogAsync($"Performing processing step '{stepGroup[0].Name ?? string.Empty}'", Importance.Information);
                    StepResult result = await TransformAsync(stepGroup.First(), sqliteEtlDatabaseCleanup, token).ConfigureAwait(false);

                    cleanupResults.Add(result);
                    continue;
                }

                if (maxParallelism > 1)
                {
                    await LogAsync($"Performing processing step group with {stepGroup.Count} steps, parallelism is {maxParallelism}");
                }
                else
                {
                    await LogAsync($"Performing processing step group with {stepGroup.Count} steps");
                }

                // Execute parallel steps in group
                List<Task<StepResult>> parallelTasks = new();
                // This report uses the count from before the group, because each step's increment
                // happens in the loop below.
                progress.Report(new EtlProgress((int)(100.0 * processedSteps / totalSteps), $"Performing parallel processing steps group with {stepGroup.Count} steps"));

                foreach (IStep step in stepGroup)
                {
                    token.ThrowIfCancellationRequested();

                    Interlocked.Increment(ref processedSteps);
                    progress.Report(new EtlProgress((int)(100d * processedSteps / totalSteps), $"{processedSteps}/{etlDefinition.Steps.Count}"));

                    // When the limit is reached, the loop waits for any running task, collects its
                    // result and removes it to free a slot. With maxParallelism 2 and five steps,
                    // the third step starts only after one of the first two finishes. With
                    // maxParallelism 1, the steps run one at a time.
                    if (parallelTasks.Count >= maxParallelism)
                    {
                        Task<StepResult> res;
                        try
                        {
                            res = await Task.WhenAny(parallelTasks).ConfigureAwait(false);
                            // Awaiting the finished task rethrows its exception, which is then
                            // handled by the catch blocks below.
                            cleanupResults.Add(await res.ConfigureAwait(false));
                        }
                        catch (OperationCanceledException)
                        {
                            await LogAsync("Steps terminated by external cancellation token", Importance.Warning);
                            throw;
                        }
                        catch (Exception)
                        {
                            await LogAsync("Step terminated by exception", Importance.Warning);
                            try
                            {
                                // The failure cancels the sibling steps, and the code waits for
                                // them to stop, ignoring their errors, before rethrowing the
                                // original exception.
                                cancellationTokenSource.Cancel();
                            }
                            catch (Exception)
                            {
                            }
                            try
                            {
                                await Task.WhenAll(parallelTasks).ConfigureAwait(false);
                            }
                            catch (Exception)
                            {
                            }
                            throw;
                        }

                        // Cancellation is checked before the slot is freed, so no new step starts
                        // after an external cancel.
                        token.ThrowIfCancellationRequested();
                        parallelTasks.Remove(res);
                    }

                    // The task is started without being awaited, so it runs alongside the other
                    // tasks in the list.
                    Task<StepResult> transformTask = TransformAsync(step, sqliteEtlDatabaseCleanup, token);
                    parallelTasks.Add(transformTask);
                }

                token.ThrowIfCancellationRequested();

                try
                {
                    // The loop then adds results only for tasks still in the list, because tasks
                    // removed while throttling were already collected.
                    await Task.WhenAll(parallelTasks).ConfigureAwait(false);

                    foreach (Task<StepResult> task in parallelTasks)
                    {
                        cleanupResults.Add(await task.ConfigureAwait(false));
                    }
                }
                catch (OperationCanceledException)
                {
                    await LogAsync("Steps terminated by external cancellation token", Importance.Warning);
                    throw;
                }
                catch (Exception)
                {
                    await LogAsync("Step terminated by exception", Importance.Warning);
                    try
                    {
                        // All tasks have already completed by the time WhenAll throws, so
                        // cancelling here affects only the remaining groups. The exception is then
                        // rethrown.
                        cancellationTokenSource.Cancel();
                    }
                    catch (Exception)
                    {
                    }
                    throw;
                }
            }

            // Drop work tables after all steps are finished
            await _tmpSqliteManager.Cleanup(NamingConventions, token).ConfigureAwait(false);

            // This line is reached only when every group has succeeded and the work tables have
            // been dropped.
            await LogAsync("Elt finished successfully", Importance.Success);
        }
        finally
        {
            // The elapsed time is logged whether the run succeeds, fails or is cancelled.
            await LogAsync($"Elt time elapsed: {sw.Elapsed}", Importance.Technical);
            sw.Stop();
        }

        // The final 100% report is made only on success, because any exception skips it.
        progress.Report(new EtlProgress(100, Labels.EtlLoadFinished));

        return cleanupResults;
    }
}
