/*
 * Runs the transformation steps of an ETL definition against a database in dependency order, and
 * can run the steps of an independent group at the same time up to a parallelism cap.
 * TransformAsync loads custom macros, marks which target steps may write virtual output, asks the
 * step graph resolver for ordered groups, and sends each step through ProcessStep. ProcessStep
 * checks that the tables the step needs exist, gets a processor from the subclass through
 * GetStepProcessor, and raises the start and finish events. All steps share one internal
 * cancellation source, so a failed parallel step cancels its siblings. Any exception is held until
 * the total time is logged, then rethrown with its original stack.
 */
using System.Collections;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using Calsafen.ETL.Lib.Database;
using Calsafen.ETL.Lib.Database.Macros;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Definition;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Sql;
using Calsafen.ETL.Lib.Definition.Steps;
using Calsafen.ETL.Lib.Definition.Steps.Joining;
using Calsafen.ETL.Lib.Etl;
using Calsafen.ETL.Lib.Etl.Debugging;
using static Calsafen.ETL.Lib.Etl.Etl;
using Calsafen.ETL.Lib.Etl.Graph;
using Calsafen.ETL.Lib.Etl.Tables;
using Calsafen.ETL.Lib.Etl.Transform;
using Calsafen.ETL.Lib.Etl.Transform.Result;
using Calsafen.ETL.Lib.Exceptions;
using Calsafen.ETL.Lib.Helpers;

namespace Calsafen.ETL.Lib.Ng.Executors.Transform;

/// <summary>
/// Subclasses must supply GetStepProcessor, and may override PreprocessStep, ProcessStep and
/// MarkStepsThatCanBeVirtual to change how steps are prepared, run or marked.
/// </summary>
public abstract class EtlTransformExecutor : IEtlTransformExecutor, IEtlStepNotification
{
    private readonly IDatabaseManager _databaseManager;
    /// <summary>
    /// Definition of extraction.
    /// </summary>
    protected readonly EtlDefinition Definition;
    /// <summary>
    /// Naming convention.
    /// </summary>
    protected readonly INamingConventions NamingConventions;
    /// <summary>
    /// Macro processor.
    /// </summary>
    protected readonly ISqlMacroProcessor MacroProcessor;
    /// <summary>
    /// Steps graph resolver.
    /// </summary>
    protected readonly IStepGraphResolver StepGraphResolver;
    /// <summary>
    /// Debugger.
    /// </summary>
    protected readonly IDebugger? Debugger;
    /// <summary>
    /// Database schema tracker.
    /// </summary>
    protected readonly ISchemaTracker SchemaTracker;
    /// <summary>
    /// Caps how many step tasks of one parallel group are in flight at once; with the default of 1,
    /// a multi-step group still runs one step at a time, even though it is logged as a fork.
    /// </summary>
    private readonly int _maxParallelism;

    /// <summary>
    /// EtlTransformExecutor.
    /// </summary>
    /// <param name="definition">Definition of the transformation.</param>
    /// <param name="databaseManager">Database manager.</param>
    /// <param name="namingConventions">Naming conventions.</param>
    /// <param name="schemaTracker">Schema tracker.</param>
    /// <param name="macroProcessor">Macro processor.</param>
    /// <param name="stepGraphResolver">Steps graph resolver.</param>
    /// <param name="debugger">Debugger receives messages from during transformation (can be stopped). To allow step-by-step execution.</param>
    /// <param name="maxParallelism">Maximum number of parallel steps.</param>
    protected EtlTransformExecutor(EtlDefinition definition, IDatabaseManager databaseManager, INamingConventions namingConventions, ISchemaTracker schemaTracker, ISqlMacroProcessor macroProcessor, IStepGraphResolver stepGraphResolver, IDebugger? debugger = null, int maxParallelism = 1)
    {
        Definition = definition;
        NamingConventions = namingConventions;
        MacroProcessor = macroProcessor;
        StepGraphResolver = stepGraphResolver;
        Debugger = debugger;
        _maxParallelism = maxParallelism;
        _databaseManager = databaseManager;
        SchemaTracker = schemaTracker;
    }

    /// <summary>
    /// <see cref="IEtlStepNotification"/>
    /// </summary>
    public event EventHandler<TransformationStepFinishedEventArgs>? TransformationStepFinished;
    /// <summary>
    /// <see cref="IEtlStepNotification"/>
    /// </summary>
    public event EventHandler<TransformationStepStartedEventArgs>? TransformationStepStarted;
    
    /// <summary>
    /// <see cref="EtlTransformExecutor "/>
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <param name="progress">Progress reporter.</param>
    /// <returns>Transformation results.</returns>
    public async Task<IList<StepResult>> TransformAsync(CancellationToken cancellationToken = default, IProgress<EtlProgress>? progress = null)
    {
        // A separate source lets the executor cancel the remaining parallel steps after a failure,
        // which it cannot do through the caller's token; the next line forwards caller
        // cancellation into it.
        var splitCancellationTokenSource = new CancellationTokenSource();
        var splitCancellationToken = splitCancellationTokenSource.Token;
        
        // Disposing the registration when the method ends detaches the callback from the caller's
        // token.
        await using var cancellationTokenRegistration = cancellationToken.Register(() => splitCancellationTokenSource.Cancel());
        
        var steps = new List<StepResult>();

        // After wrapping, progress is never null, so later reports need no null checks, and once
        // cancellation is requested every report is dropped.
        progress = new ProgressFilter(progress, splitCancellationToken);

        progress.Report(new EtlProgress(0, "Starting"));
        var stopWatch = new Stopwatch();
        stopWatch.Start();

        Exception? exception = null;

        try
        {
            // custom macros path
            if (!string.IsNullOrEmpty(Definition.CustomMacroPath) && File.Exists(Definition.CustomMacroPath))
            {
                // A missing file is skipped silently; macros from the file are added before the
                // inline content, so both sets end up registered.
                foreach (var parsedMacro in new MacroTextParser().Parse(await File.ReadAllTextAsync(Definition.CustomMacroPath, splitCancellationToken).ConfigureAwait(false)))
                {
                    splitCancellationToken.ThrowIfCancellationRequested();
                    MacroProcessor.AddMacro(parsedMacro);
                }
            }
            
            // custom macros content
            if (!string.IsNullOrWhiteSpace(Definition.CustomMacroContent))
            {
                foreach (var parsedMacro in new MacroTextParser().Parse(Definition.CustomMacroContent))
                {
                    splitCancellationToken.ThrowIfCancellationRequested();
                    MacroProcessor.AddMacro(parsedMacro);
                }
            }
            
            await Log();
            await Log("PROCESS");
            await Log();

            var stepsCount = Definition.Steps.Count;
            var finishedStepsCount = 0;
            
            // Runs before the graph is ordered and any step is processed, so processors see the
            // final PreferVirtualOutput flags.
            MarkStepsThatCanBeVirtual(Definition.Steps);
            
            // Each element is a group of steps; groups run one after another, and steps within a
            // group may run concurrently.
            var stepsOrder = StepGraphResolver.GetOrderedSteps(Definition.Steps).ToList();
            foreach (var steps2 in stepsOrder)
            {
                splitCancellationToken.ThrowIfCancellationRequested();

                // A single-step group is awaited inline with no task throttling.
                if (steps2.Count == 1)
                {
                    // The counter is raised before the step runs, so the percentage counts started
                    // steps: with 4 steps, the first reports 25%.
                    Interlocked.Increment(ref finishedStepsCount);
                    progress.Report(new EtlProgress((int) (100d * finishedStepsCount / stepsCount), "Step " + (steps2[0].Name ?? "unnamed") + " running"));
                    await Log("[" + (steps2[0].Name ?? "unnamed") + "]");
                    
                    steps.Add(await ProcessStep(steps2.First(), splitCancellationToken).ConfigureAwait(false));
                }
                else
                {
                    if (_maxParallelism > 1)
                    {
                        await Log("FORK - " + steps2.Count + " steps processing in parallel (max degree: " + _maxParallelism + ")");
                    }
                    else
                    {
                        await Log("FORK - " + steps2.Count + " steps processing in parallel");
                    }

                    var processingTasks = new List<Task<StepResult>>();
                    // Reported before any step of the group is counted, so it shows the percentage
                    // reached by earlier groups.
                    progress.Report(new EtlProgress((int) (100d * finishedStepsCount / stepsCount), "Step " + steps2.Count + " queue"));

                    foreach (var step in steps2)
                    {
                        splitCancellationToken.ThrowIfCancellationRequested();

                        Interlocked.Increment(ref finishedStepsCount);
                        // Example: with 10 steps, 3 already counted and a group of 2, this reports
                        // 40% "Step 4/10" and then 50% "Step 5/10".
                        progress.Report(new EtlProgress((int)(100d * finishedStepsCount / Definition.Steps.Count), "Step " + finishedStepsCount+ "/"+ Definition.Steps.Count));

                        // Throttle: once the cap is reached, one running task must finish before
                        // the next starts; with a cap of 2 and a group of 5, the third step waits
                        // for the first finisher.
                        if (processingTasks.Count >= _maxParallelism)
                        {
                            // wait for one task to finish
                            Task<StepResult> finishedTask;
                            try
                            {
                                // WhenAny does not throw for a faulted task; awaiting the finished
                                // task on the next line rethrows its exception.
                                finishedTask = await Task.WhenAny(processingTasks).ConfigureAwait(false);
                                steps.Add(await finishedTask.ConfigureAwait(false));
                            }
                            catch (OperationCanceledException)
                            {
                                await Log("Task cancelled", Importance.Warning);
                                throw;
                            }
                            catch (Exception)
                            {
                                await Log("Task failed", Importance.Warning);
                                try
                                {
                                    // Cancels the shared token so the other in-flight steps of
                                    // this group stop instead of running on after the failure.
                                    splitCancellationTokenSource.Cancel();
                                }
                                catch (Exception)
                                {
                                    // ignore cancellation error, we want original error
                                }
                                throw;
                            }
                            
                            splitCancellationToken.ThrowIfCancellationRequested();
                            // The task is removed only after its result has been recorded, so each
                            // result is added exactly once.
                            processingTasks.Remove(finishedTask);
                        }
                        
                        // add new task
                        var processingTask = ProcessStep(step, splitCancellationToken);
                        processingTasks.Add(processingTask);
                    }

                    splitCancellationToken.ThrowIfCancellationRequested();

                    // wait for all tasks to finish
                    try
                    {
                        // WhenAll rethrows the first failure; results are then added in start
                        // order, after any that were already collected in completion order by the
                        // throttle.
                        await Task.WhenAll(processingTasks).ConfigureAwait(false);

                        foreach (var processingTask in processingTasks)
                        {
                            steps.Add(await processingTask.ConfigureAwait(false));
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        await Log("Task cancelled", Importance.Warning);
                        throw;
                    }
                    catch (Exception)
                    {
                        await Log("Task failed", Importance.Warning);
                        try
                        {
                            splitCancellationTokenSource.Cancel();
                        }
                        catch (Exception)
                        {
                            // ignore cancellation error, we want original error
                        }
                        
                        throw;
                    }
                }
            }

            // Cleanup runs only after every group has succeeded; any exception skips it.
            await _databaseManager.Cleanup(NamingConventions, splitCancellationToken).ConfigureAwait(false);
            await Log("Done", Importance.Success);
        }
        catch (Exception ex)
        {
            // Capturing instead of rethrowing here lets the total time be logged on both success
            // and failure.
            exception = ex;
        }

        await Log("Total time: " + stopWatch.Elapsed, Importance.Technical);
        stopWatch.Stop();

        if (exception != null)
        {
            // Rethrows through ExceptionDispatchInfo so the original stack trace is kept.
            ExceptionDispatchInfo.Capture(exception).Throw();
        }

        // Reached only on success; a cancelled or failed run never reports 100%.
        progress.Report(new EtlProgress(100, "Done"));

        return steps;
    }

    /// <summary>
    /// Executed before a step is processed.
    /// </summary>
    protected virtual Task PreprocessStep(IStep step, CancellationToken cancellationToken)
    {
        // Called inside ProcessStep's try block, so an override's exceptions are logged and
        // wrapped as EtlStepException like processor failures.
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Process a step, it also prepares a debugger output.
    /// </summary>
    /// <param name="step">Step to process.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Operation result.</returns>
    protected virtual async Task<StepResult> ProcessStep(IStep step, CancellationToken cancellationToken = default)
    {
        // In parallel groups this event can be raised from several steps at once, so handlers must
        // tolerate concurrent calls.
        TransformationStepStarted?.Invoke(this, new TransformationStepStartedEventArgs(step));

        await Log("[" + step).ConfigureAwait(false);
        // With a debugger attached, this blocks until the debugger releases it, which gives the
        // step-by-step execution described for the constructor.
        Debugger?.WaitOne();
            
        // Checked before the processor is created; the resulting InvalidOperationException is
        // thrown outside the try, so it is neither logged as critical nor wrapped in
        // EtlStepException.
        var requirementsCheckResult = await new DatabaseTableNamesReader(_databaseManager, NamingConventions).GetMissingRequiredTables(step, cancellationToken).ConfigureAwait(false);
        if (requirementsCheckResult.Any())
        {
            throw new InvalidOperationException("Missing required tables from previous steps! Problematic tables: " + string.Join(", ", requirementsCheckResult));
        }

        var processor = GetStepProcessor(step);

        StepResult result;
        try
        {
            new Stopwatch().Start();

            await PreprocessStep(step, cancellationToken).ConfigureAwait(false);
            
            result = await processor.InvokeAsync(cancellationToken).ConfigureAwait(false);
            // Timing comes from the processor's own result and goes to the console whether or not
            // a debugger is attached.
            Console.WriteLine($"Step {step.Id} ({step.Type} - {step.Name}) processed in {result.ProcessingTime.TotalMilliseconds}ms");
            if (result.Target?.Any() == true)
            {
                Console.WriteLine("Target: " + string.Join(", ", result.Target.Select(t => t.Name + (t.IsTemporary ? " (temporary)" : string.Empty))));
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through unlogged and unwrapped, so callers can still tell it
            // apart from a failure.
            throw;
        }
        catch (EtlStepException stepException)
        {
            // An EtlStepException already identifies its step, so it is only logged and rethrown;
            // Verbose chooses the full ToString output over the bare message.
            if (Debugger?.Verbose == true)
            {
                await Log(stepException.ToString(), Importance.Critical);
            }
            else
            {
                await Log(stepException.Message, Importance.Critical);
            }

            throw;

        }
        catch (Exception exception)
        {
            if (Debugger?.Verbose == true)
            {
                await Log(exception.ToString(), Importance.Critical);
            }
            else
            {
                await Log(exception.Message, Importance.Critical);
            }

            // Any other failure is wrapped with the step, so callers always receive an
            // EtlStepException for processor errors.
            throw new EtlStepException(step, exception);
        }

        // Raised only on success; failed or cancelled steps raise no finish event.
        TransformationStepFinished?.Invoke(this, new TransformationStepFinishedEventArgs(step, result));
        
        if (Debugger != null)
        {
            // The table summary query is built only when a debugger exists, and only a non-empty
            // result is logged.
            var (tableSummarySql, _) = await new TableSummaryGenerator(_databaseManager, NamingConventions, Debugger).GenerateTableSummary(step, stepResult: result).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(tableSummarySql))
            {
                await Log(tableSummarySql, Importance.Technical).ConfigureAwait(false);
            }
        }

        return result;
    }

    /// <summary>
    /// Get processor for a step.
    /// </summary>
    /// <param name="step">Step to get the processor.</param>
    /// <returns>Processor</returns>
    protected abstract IEtlStepProcessor GetStepProcessor(IStep step);

    /// <summary>
    /// Mark steps that can be virtual (do not execute yet).
    /// </summary>
    /// <param name="steps">Steps to mark.</param>
    protected virtual void MarkStepsThatCanBeVirtual(IEnumerable<IStep> steps)
    {
        // Maps each step id to the number of steps that read from it through a StepSource.
        var parentCounts = new Dictionary<int, int>();
        foreach (var step in steps)
        {
            // Distinct makes a step that reads the same parent twice count once for that parent.
            foreach (var dependsOnStepId in step.EnumerateDependencies().OfType<StepSource>().Select(s => s.ParentStepId).Distinct())
            {
                if (!parentCounts.ContainsKey(dependsOnStepId))
                {
                    parentCounts[dependsOnStepId] = 1;
                }
                else
                {
                    parentCounts[dependsOnStepId]++;
                }
            }
        }
        
        // mark for writting to virtual table
        foreach (var step in steps.OfType<ITargetStep>())
        {
            if (step is JoinStep)
            {
                // Join steps are skipped and keep whatever PreferVirtualOutput value they already
                // have.
                continue;
            }

            // A step is virtual unless two or more steps consume it: if step 5 feeds steps 7 and
            // 8, its count is 2 and it is written out; if it feeds only 7, or nothing, it becomes
            // virtual.
            step.PreferVirtualOutput = !(parentCounts.TryGetValue(step.Id, out var parentCount) && parentCount >= 2);
        }
    }

    /// <summary>
    /// Progress reporter, wrapping another progress reporter and filtering out reports when the cancellation is requested.
    /// </summary>
    private class ProgressFilter : IProgress<EtlProgress>
    {
        private readonly IProgress<EtlProgress>? _progress;
        private readonly CancellationToken _cancellationToken;

        /// <summary>
        /// Progress reporter.
        /// </summary>
        /// <param name="progress">Progress reporter to wrap.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public ProgressFilter(IProgress<EtlProgress>? progress, CancellationToken cancellationToken)
        {
            _progress = progress;
            _cancellationToken = cancellationToken;
        }

        /// <summary>
        /// <see cref="IProgress{T}"/>
        /// </summary>
        /// <param name="value">Progress report.</param>
        public void Report(EtlProgress value)
        {
            // Drops the report when there is no inner reporter or cancellation has been requested,
            // so nothing is reported after a failure cancels the run.
            if (_progress == null || _cancellationToken.IsCancellationRequested)
            {
                return;
            }

            _progress?.Report(value);
        }
    }

    /// <summary>
    /// Write a log to the debugger.
    /// </summary>
    /// <param name="log">Log that will be sent to the debugger.</param>
    /// <param name="importanceLevel">Importance of the log.</param>
    /// <returns>Task</returns>
    private async Task Log(string log = "", Importance importanceLevel = Importance.Information)
    {
        if (Debugger != null)
        {
            await Debugger.Log(log, importanceLevel).ConfigureAwait(false);
        }
    }
}
