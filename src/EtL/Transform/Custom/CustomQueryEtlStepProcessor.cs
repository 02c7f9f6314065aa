/*
 * Runs a user-defined SQL step. It expands the query, saves the result as a view or a table under
 * the name given by the naming conventions, and reports that name in a step result.
 */
using Calsafen.ETL.Lib.Database;
using Calsafen.ETL.Lib.Database.Macros;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Definition.Steps.Custom;
using Calsafen.ETL.Lib.Etl.Transform.Result;

namespace Calsafen.ETL.Lib.Etl.Transform.Custom;

public abstract class CustomQueryEtlStepProcessor(SqlStep sqlStep, IDatabaseManager manager, INamingConventions namingConventions, ISqlMacroProcessor? macroProcessor = null)
    : IEtlStepProcessor
{
    private readonly IDatabaseManager _manager = manager;

    public async Task<StepResult> InvokeAsync(CancellationToken cancellationToken = default)
    {
        var targetTableName =
            namingConventions.GetTargetTableName(sqlStep);
        // The macro processor expands the definition's macros and adapts the text to the platform.
        var query = macroProcessor?.GetExpression(sqlStep.Query) ?? _manager.Syntax.Polyfill(sqlStep.Query);

        // The flag chooses between a view and a materialized table for the query output.
        if (sqlStep.PreferVirtualOutput)
            await _manager.CreateView(targetTableName, query)
                .ConfigureAwait(false);
        else
            await _manager.CreateTable(targetTableName, query)
                .ConfigureAwait(false);

        var result = new StepResultBuilder();

        // A step with no target gives a temporary result and one with a target gives a persistent
        // result. Only tables are counted with CountRows; views are recorded without a row count.
        if (sqlStep.Target == null)
        {
            if (sqlStep.PreferVirtualOutput)
                result.AddTemporaryTable(targetTableName);
            else
                result.AddTemporaryTable(targetTableName, await _manager.CountRows(targetTableName));
        }
        else
        {
            if (sqlStep.PreferVirtualOutput)
                result.AddPersistentTable(targetTableName);
            else
                result.AddPersistentTable(targetTableName, await _manager.CountRows(targetTableName));
        }

        return result.Build();
    }
}
