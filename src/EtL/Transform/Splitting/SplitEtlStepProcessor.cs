/*
 * Runs a split step against the database and reports the table it produced. It first validates the
 * step and stops with a validation exception if any required table is missing. It then resolves
 * the first source table and collects every column except the split column. The physical build is
 * delegated to the subclass's CreateSplitTable, after which the tracked schema of the source is
 * copied to the target. The target is recorded as temporary when the step has no Target and as
 * persistent otherwise, with a row count only if the object exists.
 */
using Calsafen.ETL.Lib.Definition.Steps.Splitting;
using Calsafen.ETL.Lib.Etl.Tables;
using Calsafen.ETL.Lib.Database;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Definition.Validation;
using Calsafen.ETL.Lib.Etl.Debugging;
using Calsafen.ETL.Lib.Etl.Transform.Result;
using Calsafen.ETL.Lib.Exceptions;
using Calsafen.ETL.Lib.Helpers;

namespace Calsafen.ETL.Lib.Etl.Transform.Splitting;

public abstract class SplitEtlStepProcessor : IEtlStepProcessor
{
    protected readonly SplitStep SplitStep;
    protected readonly IDatabaseManager Manager;
    protected readonly INamingConventions NamingConventions;
    protected readonly ISchemaTracker SchemaTracker;
    protected readonly IDebugger Debugger;

    protected SplitEtlStepProcessor(SplitStep splitStep, IDatabaseManager databaseManager, INamingConventions namingConventions, ISchemaTracker schemaTracker, IDebugger debugger = null)
    {
        Manager = databaseManager;
        SplitStep = splitStep;
        NamingConventions = namingConventions;
        SchemaTracker = schemaTracker;
        Debugger = debugger;
    }

    public async Task<StepResult> InvokeAsync(CancellationToken cancellationToken = default)
    {
        // Validation runs before any database access, so an invalid step fails without querying
        // anything.
        StepValidator.ThrowIfInvalid(SplitStep);

        var result = new StepResultBuilder();

        var unknownTables = await new DatabaseTableNamesReader(Manager, NamingConventions).GetMissingRequiredTables(SplitStep, cancellationToken).ConfigureAwait(false);

        // All missing names go into one message; for tables a and b it reads "Unknown database
        // table(s): 'a', 'b'".
        if (unknownTables.Any())
            throw ExceptionGenerator.GenerateValidationException(SplitStep, "Unknown database table(s): '{0}'", string.Join("', '", unknownTables));

        string sourceTable = TableNamesEnumerator.EnumerateSourceTableNames(SplitStep.Source, NamingConventions, new DatabaseTableNamesReader(Manager, NamingConventions)).FirstOrDefault();

        // With no resolvable source, an empty result is returned and nothing is created or
        // tracked.
        if (sourceTable == null)
            return result.Build();

        // The comparison ignores case, so a column named "TAGS" is excluded when the split column
        // is "tags"; the rest are passed on as the untouched columns.
        IEnumerable<string> columns = (await Manager.GetColumnNames(sourceTable, cancellationToken).ConfigureAwait(false))
            .Except(new[] { SplitStep.Column }, StringComparer.OrdinalIgnoreCase);

        string targetName = NamingConventions.GetTargetTableName(SplitStep);

        // The separator falls back to "," when Options is null or has no Separator.
        await CreateSplitTable(sourceTable, targetName, columns, SplitStep.Column, SplitStep.Options?.Separator ?? ",", SplitStep.PreferVirtualOutput).ConfigureAwait(false);
        SchemaTracker.CopySchema(sourceTable, targetName);

        if (await Manager.ObjectExists(targetName).ConfigureAwait(false))
        {
            // The row count is only requested once the target object is confirmed to exist;
            // otherwise the table is reported without a count.
            long rows = await Manager.CountRows(targetName).ConfigureAwait(false);

            if (SplitStep.Target == null)
                result.AddTemporaryTable(targetName, rows);
            else
                result.AddPersistentTable(targetName, rows);
        }
        else
        {
            if(SplitStep.Target == null)
                result.AddTemporaryTable(targetName);
            else
                result.AddPersistentTable(targetName);
        }

        return result.Build();
    }

    /// <summary>
    /// Subclasses build the target from the source, splitting splitColumn on separator and carrying
    /// untouchedColumns over; preferView carries the step's PreferVirtualOutput flag.
    /// </summary>
    protected abstract Task CreateSplitTable(string sourceTable, string targetTable, IEnumerable<string> untouchedColumns, string splitColumn, string separator, bool preferView);
}
