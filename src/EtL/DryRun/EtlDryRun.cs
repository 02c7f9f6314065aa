/*
 * Works out the table schemas an ETL definition would read and produce, using only column metadata
 * from the data reader and never transforming rows. The requested steps are checked against the
 * definition, put in dependency order and flattened, and their source table names are gathered.
 * Each distinct source table is opened through the reader, but only its columns are kept.
 * GetTargetTables loads every source schema into one shared collection and then runs each ordered
 * step's schema processor over it. It yields the tables of requested steps, marking them temporary
 * unless the step has a target table name. The overloads that take ids or a single step all route
 * into the IEnumerable<IStep> versions.
 */
using System.Runtime.CompilerServices;
using Calsafen.ETL.Lib.Definition.Steps.Deduplicate;
using Calsafen.ETL.Lib.Etl.Transform.Deduplication;
using Calsafen.ETL.Lib.Adapters;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Definition;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Definition.Steps;
using Calsafen.ETL.Lib.Definition.Steps.Enrich;
using Calsafen.ETL.Lib.Definition.Steps.Filtering;
using Calsafen.ETL.Lib.Definition.Steps.Group;
using Calsafen.ETL.Lib.Definition.Steps.Joining;
using Calsafen.ETL.Lib.Definition.Steps.Mapping;
using Calsafen.ETL.Lib.Definition.Steps.Splitting;
using Calsafen.ETL.Lib.Etl.Graph;
using Calsafen.ETL.Lib.Etl.Tables;
using Calsafen.ETL.Lib.Etl.Transform;
using Calsafen.ETL.Lib.Etl.Transform.Enrich;
using Calsafen.ETL.Lib.Etl.Transform.Filtering;
using Calsafen.ETL.Lib.Etl.Transform.Group;
using Calsafen.ETL.Lib.Etl.Transform.Joining;
using Calsafen.ETL.Lib.Etl.Transform.Mapping;
using Calsafen.ETL.Lib.Etl.Transform.Splitting;
using Calsafen.ETL.Lib.Helpers;

namespace Calsafen.ETL.Lib.Etl.DryRun;

/// <inheritdoc />
public class EtlDryRun : IEtlDryRun
{
    private readonly EtlDefinition _definition;
    /// <summary>
    /// The naming conventions are shared by table-name enumeration and by every step processor, so
    /// both resolve names the same way.
    /// </summary>
    protected readonly INamingConventions NamingConventions;
    protected readonly IStepGraphResolver StepGraphResolver;

    public EtlDryRun(EtlDefinition etlDefinition,
        INamingConventions? namingConventions = null,
        IStepGraphResolver? stepGraphResolver = null)
    {
        _definition = etlDefinition;
        // By default the conventions are built from the same definition that this instance
        // queries.
        NamingConventions = namingConventions ?? new DefaultNamingConventions(etlDefinition);
        StepGraphResolver = stepGraphResolver ?? new StepGraphResolver();
    }

    public async IAsyncEnumerable<EtlDataTable> GetSourceTables(IDataReaderAdapter dataReader,
        IEnumerable<IStep> steps,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The steps are materialized once so that Any, the ordering and the later Contains checks
        // all see the same list; an empty input means every defined step.
        List<IStep> passedSteps = steps.ToList();

        if (!passedSteps.Any()) // if no steps are defined, use all steps
            passedSteps = _definition.Steps.ToList();

        // This call throws ArgumentException if any passed step is not part of the definition,
        // before any table is read.
        var orderedSteps = OrderStepsByDependencies(passedSteps);

        if (!orderedSteps.Any())
            yield break;

        // Table names are compared case-insensitively, so "Orders" and "orders" from two steps
        // lead to a single read.
        IEnumerable<string> tableNames = orderedSteps
            .SelectMany(s => TableNamesEnumerator.EnumerateSourceTableNames(s, NamingConventions,
                new DataReaderAdapterTableNamesReader(dataReader, NamingConventions)))
            .Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (var tableName in tableNames.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var table = new EtlDataTable(tableName, StringComparison.OrdinalIgnoreCase);
            
            // Only the reader's Columns are used; the reader is disposed at the end of each
            // iteration, which happens after the consumer asks for the next table.
            using var reader = await dataReader.ReadRows(tableName, 0, cancellationToken)
                .ConfigureAwait(continueOnCapturedContext: false);

            EtlDataColumn[] columns = reader.Columns.ToArray();

            foreach (var column in columns)
                table.Columns.Add(column);

            // On cancellation the table just read is not yielded, and the sequence ends without
            // throwing.
            if (cancellationToken.IsCancellationRequested)
                yield break;

            yield return table;
        }
    }

    public IAsyncEnumerable<EtlDataTable> GetSourceTables(IDataReaderAdapter dataReader,
        IReadOnlyCollection<int> steps,
        CancellationToken cancellationToken = default)
    {
        return GetSourceTables(dataReader, _definition.Steps.Where(s => steps.Contains(s.Id)), cancellationToken);
    }

    public IAsyncEnumerable<EtlDataTable> GetSourceTables(IDataReaderAdapter dataReader,
        CancellationToken cancellationToken = default)
    {
        return GetSourceTables(dataReader, _definition.Steps, cancellationToken);
    }

    public async IAsyncEnumerable<EtlDryRunDataTable> GetTargetTables(IDataReaderAdapter dataReader,
        IEnumerable<IStep> steps,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        List<IStep> passedSteps = steps.ToList();

        if (!passedSteps.Any()) // if no steps are defined, use all steps
            passedSteps = _definition.Steps.ToList();

        var orderedSteps = OrderStepsByDependencies(passedSteps);

        if (!orderedSteps.Any())
            yield break;

        // The list is materialized so that the step enumeration, and the reader calls it makes
        // through the names reader, run once.
        var tableNames = orderedSteps
            .SelectMany(s => TableNamesEnumerator.EnumerateSourceTableNames(s, NamingConventions,
                new DataReaderAdapterTableNamesReader(dataReader, NamingConventions)))
            .ToList();

        // This collection holds every source schema and is handed to each processor, so a step can
        // look up any table listed by the ordered steps.
        var allTables = new EtlDataTableCollection();

        foreach (var tableName in tableNames.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var table = new EtlDataTable(tableName, StringComparison.OrdinalIgnoreCase);

            using var reader = await dataReader.ReadRows(tableName, 0, cancellationToken)
                .ConfigureAwait(continueOnCapturedContext: false);

            EtlDataColumn[] columns = reader.Columns.ToArray();

            foreach (var column in columns)
                table.Columns.Add(column);

            // Once cancellation is requested, the loop keeps opening the remaining names but adds
            // none of them, and the check below then ends the sequence before any step runs.
            if (!cancellationToken.IsCancellationRequested)
                allTables.Add(table);
        }

        if (cancellationToken.IsCancellationRequested)
            yield break;

        // Steps run in dependency order, so a step's inputs are resolved before the step itself.
        foreach (var step in orderedSteps)
        {
            await foreach (var table in GetProcessor(step, allTables)
                               .GetSchema(cancellationToken)
                               .ConfigureAwait(continueOnCapturedContext: false))
            {
                // Only tables from steps the caller passed (or all steps, when none were passed)
                // reach the caller.
                if (!passedSteps.Contains(step))
                    continue;

                // For example, a step with Target.TableName set yields a non-temporary table,
                // while a step with no target, or a null table name, yields a temporary one.
                bool isTargetEnabled = step is ITargetStep { Target.TableName: not null };

                yield return new EtlDryRunDataTable(table, isTemporary: !isTargetEnabled);
            }
        }
    }

    public Task<EtlDryRunDataTable> GetTargetTables(IDataReaderAdapter dataReader,
        int stepId,
        CancellationToken cancellationToken = default)
    {
        // An id that is not in the definition throws ArgumentException instead of producing an
        // empty result.
        return GetTargetTables(dataReader, 
            _definition.Steps.FirstOrDefault(s => s.Id == stepId) ?? throw new ArgumentException($"Step with id {stepId} was not defined in definition."), 
            cancellationToken);
    }

    public IAsyncEnumerable<EtlDryRunDataTable> GetTargetTables(IDataReaderAdapter dataReader,
        IReadOnlyCollection<int> steps,
        CancellationToken cancellationToken = default)
    {
        // Ids that match no step are dropped here; if none match, the empty sequence falls back to
        // all steps.
        return GetTargetTables(dataReader, _definition.Steps.Where(s => steps.Contains(s.Id)), cancellationToken);
    }

    public async Task<EtlDryRunDataTable> GetTargetTables(IDataReaderAdapter dataReader,
        IStep step,
        CancellationToken cancellationToken = default)
    {
        // Only the first schema the step produces is returned, and the enumeration stops there.
        await foreach (var table in GetTargetTables(dataReader, new[] { step }, cancellationToken)
                           .ConfigureAwait(continueOnCapturedContext: false))
            return table;

        // This returns null when the step produces no schema, despite the non-nullable return
        // type.
        return null!;
    }

    /// <summary>
    /// Returns a flat list of the batches the graph resolver produces, ordered so that each step
    /// follows the steps it depends on.
    /// </summary>
    private IList<IStep> OrderStepsByDependencies(IReadOnlyCollection<IStep> steps)
    {
        // use all steps if collection is empty
        if (!steps.Any())
            steps = _definition.Steps.ToList();

        foreach (var step in steps)
        {
            if (!_definition.Steps.Contains(step)) // cannot process step not included in definition
                throw new ArgumentException($"Step with id {step.Id} was not defined in definition.");
        }

        // The resolver is given the whole definition so that dependencies can be looked up among
        // all defined steps, not only the requested ones.
        var graphResolver = new DryRunStepGraphResolver(StepGraphResolver, 
            _definition.Steps);

        return graphResolver
            .GetOrderedSteps(steps)
            .SelectMany(b => b)
            .ToList();
    }

    /// <summary>
    /// Picks a schema processor by the step's runtime type and gives it the shared table
    /// collection; any other step type throws NotSupportedException.
    /// </summary>
    private IEtlDryRunStepProcessor GetProcessor(IStep step, EtlDataTableCollection collection)
    {
        if (step is GroupStep groupStep)
        {
            return new GroupEtlDryRunStepProcessor(groupStep, collection, NamingConventions);
        }

        if (step is FilterStep filterStep)
        {
            return new FilterEtlDryRunStepProcessor(filterStep, collection, NamingConventions);
        }

        if (step is MapStep mapStep)
        {
            return new MapEtlDryRunStepProcessor(mapStep, collection, NamingConventions);
        }

        if (step is JoinStep joinStep)
        {
            return new JoinEtlDryRunStepProcessor(joinStep, collection, NamingConventions);
        }

        if (step is EnrichStep enrichStep)
        {
            return new EnrichEtlDryRunStepProcessor(enrichStep, collection, NamingConventions);
        }

        if (step is SplitStep splitStep)
        {
            return new SplitEtlDryRunStepProcessor(splitStep, collection, NamingConventions);
        }

        if (step is DeduplicateStep deduplicateStep)
        {
            return new DeduplicateEtlDryRunStepProcessor(deduplicateStep, collection, NamingConventions);
        }

        throw new NotSupportedException();
    }
}
