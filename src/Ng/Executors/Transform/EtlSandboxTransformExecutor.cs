/*
 * Runs the transform steps of an ETL definition against a SQLite database, with the base executor
 * driving the run. Before each step the base executor's preprocessing runs, then tables that are
 * no longer needed are dropped, judged against the full ordered step list. GetStepProcessor picks
 * a processor for each step by its type. Every processor shares the one SqliteManager that is also
 * handed to the base constructor.
 */
using Calsafen.ETL.Lib.Database.Macros;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Definition;
using Calsafen.ETL.Lib.Database.Sqlite;
using Calsafen.ETL.Lib.Definition.Steps;
using Calsafen.ETL.Lib.Definition.Steps.Mapping;
using Calsafen.ETL.Lib.Definition.Steps.Filtering;
using Calsafen.ETL.Lib.Definition.Steps.Joining;
using Calsafen.ETL.Lib.Definition.Steps.Deduplicate;
using Calsafen.ETL.Lib.Definition.Steps.Group;
using Calsafen.ETL.Lib.Definition.Steps.Custom;
using Calsafen.ETL.Lib.Definition.Steps.Enrich;
using Calsafen.ETL.Lib.Definition.Steps.Splitting;
using Calsafen.ETL.Lib.Etl.Cleanup;
using Calsafen.ETL.Lib.Etl.Graph;
using Calsafen.ETL.Lib.Etl.Transform;
using Calsafen.ETL.Lib.Etl.Debugging;
using Calsafen.ETL.Lib.Etl.Transform.Mapping;
using Calsafen.ETL.Lib.Etl.Transform.Filtering;
using Calsafen.ETL.Lib.Etl.Transform.Joining;
using Calsafen.ETL.Lib.Etl.Transform.Deduplication;
using Calsafen.ETL.Lib.Etl.Transform.Group;
using Calsafen.ETL.Lib.Etl.Transform.Custom;
using Calsafen.ETL.Lib.Etl.Transform.Enrich;
using Calsafen.ETL.Lib.Etl.Transform.Splitting;

namespace Calsafen.ETL.Lib.Ng.Executors.Transform;

public class EtlSandboxTransformExecutor : EtlTransformExecutor
{
    /// <summary>
    /// Kept as the concrete SqliteManager so each processor and the cleanup can be built with it.
    /// It is the same instance passed to the base.
    /// </summary>
    private readonly SqliteManager sqliteManager;

    public EtlSandboxTransformExecutor(EtlDefinition definition, SqliteManager sqliteManager, INamingConventions namingConventions, ISqlMacroProcessor macroProcessor,
        IStepGraphResolver stepGraphResolver, ISchemaTracker schemaTracker, IDebugger? debugger = null, int maxParallelism = 1) :
        base(definition, sqliteManager, namingConventions, schemaTracker, macroProcessor, stepGraphResolver, debugger, maxParallelism)
    {
        this.sqliteManager = sqliteManager;
    }

    /// <summary>
    /// The base preprocessing is awaited first, so table cleanup runs only after it finishes and is
    /// skipped if it throws.
    /// </summary>
    protected override async Task PreprocessStep(IStep step, CancellationToken cancellationToken)
    {
        await base.PreprocessStep(step, cancellationToken).ConfigureAwait(false);
        
        // The step graph is resolved again on every call and returns groups of steps. SelectMany
        // flattens them in order, so groups [[A,B],[C]] become [A,B,C], the list cleanup checks
        // table use against.
        var orderedSteps = StepGraphResolver.GetOrderedSteps(Definition.Steps).ToList();
        var cleanup = new SqliteEtlDatabaseCleanup(this.sqliteManager, this.NamingConventions, orderedSteps.SelectMany(s => s).ToList());

        // Cleanup is relative to the step about to run.
        await cleanup.CleanupUnnecessaryTables(step, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Casts with "as" and "!", so step.Type must match the step's runtime class, or the processor
    /// gets null. Any type not listed throws NotSupportedException naming the runtime class.
    /// </summary>
    protected override IEtlStepProcessor GetStepProcessor(IStep step)
    {
        return step.Type switch
        {
            StepType.Map => new SqliteMapEtlStepProcessor((step as MapStep)!, sqliteManager, this.MacroProcessor, this.NamingConventions, this.SchemaTracker, this.Debugger),
            StepType.Filter => new SqliteFilterEtlStepProcessor((step as FilterStep)!, sqliteManager, this.NamingConventions, this.SchemaTracker),
            StepType.Join => new SqliteJoinEtlStepProcessor((step as JoinStep)!, sqliteManager, this.NamingConventions, this.SchemaTracker, this.Debugger),
            StepType.Deduplicate => new SqlServerDeduplicateEtlStepProcessor((step as DeduplicateStep)!, sqliteManager, this.NamingConventions, this.SchemaTracker),
            StepType.Group => new SqliteGroupEtlStepProcessor((step as GroupStep)!, sqliteManager, this.NamingConventions, this.SchemaTracker, this.Debugger),
            StepType.Sql => new SqliteCustomQueryEtlStepProcessor((step as SqlStep)!, sqliteManager, this.NamingConventions, this.MacroProcessor),
            StepType.Enrich => new SqliteEnrichEtlStepProcessor((step as EnrichStep)!, sqliteManager, this.MacroProcessor, this.NamingConventions, this.SchemaTracker, this.Debugger),
            StepType.Split => new SqliteSplitEtlStepProcessor((step as SplitStep)!, sqliteManager, this.NamingConventions, this.SchemaTracker, this.Debugger),
            _ => throw new NotSupportedException("Step type " + step.GetType().Name + " is not supported.")
        };
    }
}
