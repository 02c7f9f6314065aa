/*
 * Runs the transform steps of an ETL definition against SQL Server, with the base executor driving
 * the run. Before each step the base executor's preprocessing runs, then tables no longer needed
 * are dropped, judged against the full ordered step list. When steps are marked as able to have
 * virtual output, this class keeps the base decision but turns the preference off for any target
 * step that names a target table. GetStepProcessor then builds the SQL Server processor for each
 * step type. All of these share the one SqlServerManager that is also handed to the base
 * constructor.
 */
using Calsafen.ETL.Lib.Database.Macros;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.SqlServer;
using Calsafen.ETL.Lib.Definition;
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
using Calsafen.ETL.Lib.Etl.Debugging;
using Calsafen.ETL.Lib.Etl.Graph;
using Calsafen.ETL.Lib.Etl.Transform;
using Calsafen.ETL.Lib.Etl.Transform.Mapping;
using Calsafen.ETL.Lib.Etl.Transform.Filtering;
using Calsafen.ETL.Lib.Etl.Transform.Joining;
using Calsafen.ETL.Lib.Etl.Transform.Deduplication;
using Calsafen.ETL.Lib.Etl.Transform.Group;
using Calsafen.ETL.Lib.Etl.Transform.Custom;
using Calsafen.ETL.Lib.Etl.Transform.Enrich;
using Calsafen.ETL.Lib.Etl.Transform.Splitting;

namespace Calsafen.ETL.Lib.Ng.Executors.Transform;

public class EtlSqlServerTransformExecutor : EtlTransformExecutor
{
    /// <summary>
    /// Kept as the concrete SqlServerManager so the processors and the cleanup can be built with
    /// it. It is the same instance passed to the base.
    /// </summary>
    private readonly SqlServerManager sqlServerManager;

    public EtlSqlServerTransformExecutor(EtlDefinition definition, SqlServerManager sqlServerManager, INamingConventions namingConventions, ISqlMacroProcessor macroProcessor,
            IStepGraphResolver stepGraphResolver, ISchemaTracker schemaTracker, IDebugger? debugger = null, int maxParallelism = 1) :
        base(definition, sqlServerManager, namingConventions, schemaTracker, macroProcessor, stepGraphResolver, debugger, maxParallelism)
    {
        this.sqlServerManager = sqlServerManager;
    }
    
    /// <summary>
    /// The base preprocessing is awaited first, so table cleanup runs only after it finishes and is
    /// skipped if it throws.
    /// </summary>
    protected override async Task PreprocessStep(IStep step, CancellationToken cancellationToken)
    {
        await base.PreprocessStep(step, cancellationToken).ConfigureAwait(false);
        
        // The graph is resolved again on every call and flattened in order. Groups [[A,B],[C]]
        // become [A,B,C] for the cleanup to judge table use against.
        var orderedSteps = StepGraphResolver.GetOrderedSteps(Definition.Steps).ToList();
        var cleanup = new EtlDatabaseCleanup(this.sqlServerManager, this.NamingConventions, orderedSteps.SelectMany(s => s).ToList());

        await cleanup.CleanupUnnecessaryTables(step, cancellationToken).ConfigureAwait(false);
    }
    
    /// <summary>
    /// The base marking runs first and this loop then overrides it. A target step whose
    /// Target.TableName is "Orders" ends with PreferVirtualOutput false, whatever the base chose. A
    /// step with a null Target or a null TableName keeps the base value.
    /// </summary>
    protected override void MarkStepsThatCanBeVirtual(IEnumerable<IStep> steps)
    {
        base.MarkStepsThatCanBeVirtual(steps);

        foreach (var targetStep in steps.OfType<ITargetStep>().Where(t => t.Target?.TableName != null))
        {
            // SQLServer does not support virtual output when there is target and virtual output is set.
            targetStep.PreferVirtualOutput = false;
        }
    }

    /// <summary>
    /// Casts with "as" and "!", so step.Type must match the step's runtime class, or the processor
    /// gets null. Any type not listed throws NotSupportedException naming the runtime class.
    /// </summary>
    protected override IEtlStepProcessor GetStepProcessor(IStep step)
    {
        return step.Type switch
        {
            StepType.Map => new SqlServerMapEtlStepProcessor((step as MapStep)!, sqlServerManager, this.MacroProcessor, this.NamingConventions, this.SchemaTracker, this.Debugger),
            StepType.Filter => new SqlServerFilterEtlStepProcessor((step as FilterStep)!, sqlServerManager, this.NamingConventions, this.SchemaTracker),
            StepType.Join => new SqlServerJoinEtlStepProcessor((step as JoinStep)!, sqlServerManager, this.NamingConventions, this.SchemaTracker, this.Debugger),
            StepType.Deduplicate => new SqlServerDeduplicateEtlStepProcessor((step as DeduplicateStep)!, sqlServerManager, this.NamingConventions, this.SchemaTracker),
            StepType.Group => new SqlServerGroupEtlStepProcessor((step as GroupStep)!, sqlServerManager, this.NamingConventions, this.SchemaTracker, this.Debugger),
            StepType.Sql => new SqlServerCustomQueryEtlStepProcessor((step as SqlStep)!, sqlServerManager, this.NamingConventions, this.MacroProcessor),
            StepType.Enrich => new SqlServerEnrichEtlStepProcessor((step as EnrichStep)!, sqlServerManager, this.MacroProcessor, this.NamingConventions, this.SchemaTracker, this.Debugger),
            StepType.Split => new SqlServerSplitEtlStepProcessor((step as SplitStep)!, sqlServerManager, this.NamingConventions, this.SchemaTracker, this.Debugger),
            _ => throw new NotSupportedException("Step type " + step.GetType().Name + " is not supported.")
        };
    }
}
