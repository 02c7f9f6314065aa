/*
 * Runs a filter step against a live database and reports which tables it read and wrote. The step
 * is validated, required source tables are checked, and the first resolved source table is chosen.
 * Its tracked schema is copied to the target name. The target is then either a view built from a
 * SELECT with the step's conditions, ordering and row limit, or a new table holding the filtered
 * rows. The result lists the source with its row count and the target as temporary or persistent.
 */
using Calsafen.ETL.Lib.Database;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Database.SqlServer;
using Calsafen.ETL.Lib.Definition.Steps.Filtering;
using Calsafen.ETL.Lib.Definition.Validation;
using Calsafen.ETL.Lib.Etl.Tables;
using Calsafen.ETL.Lib.Etl.Transform.Result;
using Calsafen.ETL.Lib.Exceptions;
using Calsafen.ETL.Lib.Helpers;

namespace Calsafen.ETL.Lib.Etl.Transform.Filtering;

public abstract class FilterEtlStepProcessor : IEtlStepProcessor
{
    readonly IDatabaseManager database;
    readonly FilterStep filterStep;
    readonly INamingConventions namingConventions;
    readonly ISchemaTracker schemaTracker;

    protected FilterEtlStepProcessor(FilterStep filterStep, IDatabaseManager manager, INamingConventions namingConventions,
        ISchemaTracker schemaTracker)
    {
        database = manager;
        this.filterStep = filterStep;
        this.namingConventions = namingConventions;
        this.schemaTracker = schemaTracker;
    }

    public async Task<StepResult> InvokeAsync(CancellationToken cancellationToken = default)
    {
        // Validation runs before any database access, so an invalid step throws without starting a
        // result.
        StepValidator.ThrowIfInvalid(filterStep);

        var resultBuilder = new StepResultBuilder();

        resultBuilder.Start();

        var tableNamesReader = new DatabaseTableNamesReader(database, namingConventions);

        var missingTables = await tableNamesReader.GetMissingRequiredTables(filterStep, cancellationToken).ConfigureAwait(false);

        // Each missing name is joined with commas into the message, for example "a,b", and the
        // step aborts.
        if (missingTables.Any())
        {
            throw ExceptionGenerator.GenerateValidationException(filterStep, "The source has missing required tables: {0}",
                string.Join(",", missingTables));
        }

        var target = namingConventions.GetTargetTableName(filterStep);
        // Only the first resolved name is used; if none resolves, the result holds nothing but its
        // start.
        var sourceTable = TableNamesEnumerator.EnumerateSourceTableNames(filterStep.Source, namingConventions, new DatabaseTableNamesReader(database, namingConventions)).FirstOrDefault();

        if (sourceTable == null)
        {
            return resultBuilder.Build();
        }


        // The source row count is taken before the target is created.
        resultBuilder
            .AddExistingSource(sourceTable, await database.CountRows(sourceTable).ConfigureAwait(false));

        // The schema is copied to the target name before either branch creates it.
        schemaTracker.CopySchema(sourceTable, target);

        if (filterStep.PreferVirtualOutput)
        {
            var select = new SqlSelect();

            if (filterStep.OrderBy != null)
            {
                foreach (var orderByColumn in filterStep.OrderBy)
                {
                    // Every listed column gets the same direction, taken from the single
                    // OrderMode.
                    select.OrderBy.Add(new SqlSelect.OrderByStatement(orderByColumn, filterStep.OrderMode == OrderMode.Descending));
                }
            }

            // A null or negative TakeRows leaves MaxItems unset, so all rows are selected.
            // TakeRows 0 sets MaxItems to 0.
            if (filterStep.TakeRows is >= 0)
            {
                select.MaxItems = filterStep.TakeRows;
            }

            select.From = new SqlName(sourceTable);

            select.Conditions.Add(ConditionConverter.ConvertConditionToSql(filterStep.Conditions));

            // On SQLite, rowid is added explicitly unless the source already has a column of that
            // name (case-insensitive) or is a view, which has no rowid, so the view keeps a rowid column.
            if (database.Syntax == Syntax.SQLite)
            {
                var columns = await database.GetColumnNames(sourceTable, cancellationToken) .ConfigureAwait(false);

                if (!columns.Contains("rowid", StringComparer.OrdinalIgnoreCase) && !await database.ViewExists(sourceTable).ConfigureAwait(false))
                {
                    select.WithColumn(new SqlColumn(new SqlName("rowid", true)));
                }

                // This runs after the optional rowid column, so on SQLite the select lists rowid
                // first, then all source columns.
                select.WithAllColumns();
            }

            await database.CreateView(namingConventions.GetTargetTableName(filterStep), select.ToString(database.Syntax))
                .ConfigureAwait(false);
        }
        else
        {
            // A null TakeRows is passed as -1, which the copy receives as its row-limit argument.
            await database.CopyTable(sourceTable, namingConventions.GetTargetTableName(filterStep),
                ConditionConverter.ConvertConditionToSql(filterStep.Conditions).ToString(database.Syntax), null,
                filterStep.OrderBy, filterStep.OrderMode == OrderMode.Descending, filterStep.TakeRows ?? -1, cancellationToken).ConfigureAwait(false);
        }

        var tableName = namingConventions.GetTargetTableName(filterStep);

        // The row count is recorded only when TableExists reports the target. Otherwise the target
        // is listed without a count.
        if (await database.TableExists(tableName).ConfigureAwait(false))
        {
            var rowCount = await database.CountRows(tableName);

            // A step without an explicit Target produces a temporary table. One with a Target is
            // reported as persistent.
            if (filterStep.Target is null)
            {
                resultBuilder.AddTemporaryTable(tableName, rowCount);
            }
            else
            {
                resultBuilder.AddPersistentTable(tableName, rowCount);
            }
        }
        else
        {
            if (filterStep.Target is null)
            {
                resultBuilder.AddTemporaryTable(tableName);
            }
            else
            {
                resultBuilder.AddPersistentTable(tableName);
            }
        }

        return resultBuilder.Build();
    }
}
