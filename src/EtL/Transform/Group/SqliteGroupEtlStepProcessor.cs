/*
 * Builds a grouped copy of a SQLite source table, in which every source row is kept and gains a
 * group key and the number of rows in its group. Recognize takes the first source table and wraps
 * it in a GroupedTableDescription. That description is prepared before the queries run and cleaned
 * up afterwards, and the schema tracker records int entries for the two new columns. It then
 * creates an intermediate table of distinct group-column values with their counts. Finally it
 * creates the output table by joining each source row back to that intermediate table.
 */
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Database.Sqlite;
using Calsafen.ETL.Lib.Definition.Steps.Group;
using Calsafen.ETL.Lib.Definition.Steps.Group.Actions;
using Calsafen.ETL.Lib.Etl.Debugging;
using Calsafen.ETL.Lib.Etl.Tables;
using Calsafen.ETL.Lib.Helpers;

namespace Calsafen.ETL.Lib.Etl.Transform.Group;

/// <summary>
///     ETL step processor for the Sqlite group step. This step groups rows from a source table/view
///     together and counts the grouped values into a target table.
/// </summary>
public class SqliteGroupEtlStepProcessor(
    GroupStep step,
    SqliteManager manager,
    INamingConventions context,
    ISchemaTracker schemaTracker,
    IDebugger? debugger = null
) : BaseGroupEtlStepProcessor(step, manager, context, schemaTracker, debugger)
{
    private readonly SqliteManager manager = manager;
    private readonly GroupStep step = step;
    private readonly INamingConventions context = context;
    private readonly ISchemaTracker schemaTracker = schemaTracker;

    protected override async Task Recognize(CancellationToken cancellationToken = default)
    {
        // A null action falls back to a default RecognizeGroupAction, and any other action type
        // throws NotSupportedException.
        var action = (step.Action ?? new RecognizeGroupAction()) as RecognizeGroupAction ?? throw new NotSupportedException();
        var tableNameReader = new DatabaseTableNamesReader(manager, context);
        // A null or empty configured name falls back to the shared constant, for both the key
        // column and the count column.
        string groupKeyColumn = !string.IsNullOrEmpty(action.GroupKeyColumn)
            ? action.GroupKeyColumn
            : Constants.GroupKeyColumn;
        string groupCountColumn = !string.IsNullOrEmpty(action.GroupCountColumn)
            ? action.GroupCountColumn
            : Constants.GroupCountColumn;

        // Only the first enumerated source is used, and any further sources are ignored.
        var sourceTableName = TableNamesEnumerator.EnumerateSourceTableNames(
            step.Source,
            context,
            tableNameReader
        ).FirstOrDefault();

        // With no source table, the method returns quietly without preparing the description or
        // creating any table.
        if (sourceTableName is null)
        {
            return;
        }

        var outputTableName = context.GetTargetTableName(step);

        var description = new GroupedTableDescription(
            manager,
            sourceTableName,
            outputTableName,
            step.GroupColumns,
            schemaTracker
        );

        // Prepare is inside the try, so Cleanup in the finally block runs even if Prepare or any
        // later step throws.
        try
        {
            await description.Prepare(cancellationToken).ConfigureAwait(false);

            // The intermediate table name is derived from the output name, so "orders" gives
            // "orders_group".
            var groupedTableName = $"{outputTableName}_group";

            schemaTracker.SetSchema(outputTableName, groupKeyColumn, typeof(int));
            schemaTracker.SetSchema(outputTableName, groupCountColumn, typeof(int));

            // These source columns are checked for name clashes below and are copied unchanged
            // into the output table.
            var tableColumnNames = await manager.GetColumnNames(
                TableNamesEnumerator.EnumerateSourceTableNames(
                    step.Source,
                    context,
                    tableNameReader
                ).First(),
                cancellationToken
            ).ConfigureAwait(false);

            // The comparison ignores case, so a source column "groupkey" clashes with "GroupKey".
            // Without the check, the output select would carry two columns with the same name.
            if (tableColumnNames.Any(c => string.Equals(c, groupKeyColumn, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException(
                    $"Source table already contains a column '{groupKeyColumn}', can't create a group."
                );
            }

            if (tableColumnNames.Any(c => string.Equals(c, groupCountColumn, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException(
                    $"Source table already contains a column '{groupCountColumn}', can't create a group."
                );
            }

            var groupColumns = step.GroupColumns;

            // With null or empty group columns, every column of the grouped query becomes a group
            // column, so each distinct full row forms its own group.
            if (groupColumns is not {Length: > 0})
            {
                groupColumns = await manager.GetColumnNames(description.GetGroupedTableQuery(), cancellationToken)
                    .ConfigureAwait(false);
            }

            // Create a table to store the group IDs and count values
            var groupingQuery = new SqlSelect()
                .WithColumns(groupColumns)
                .WithColumn(SqlMethods.Count().As(groupCountColumn))
                .WithFrom(description.GetGroupedTableQuery())
                .WithGroup(new SqlList(groupColumns.Select(c => new SqlColumn(c)).Cast<ISqlToken>()));

            // The row id of each row in this table later serves as the group key, so each distinct
            // combination of group values gets one key.
            await manager.CreateTable(groupedTableName, groupingQuery.ToString(manager.Syntax));

            // Finally, create the output table
            var resultQuery = new SqlSelect()
                .WithColumns(
                    tableColumnNames
                        .Select(c => new SqlColumn(description.GetGroupedTableQuery(), c).As(c))
                        .Cast<ISqlToken>()
                )
                .WithColumn(
                    new SqlColumn(groupedTableName, Constants.RowIdName)
                        .As(groupKeyColumn)
                )
                .WithColumn(
                    new SqlColumn(groupedTableName, groupCountColumn)
                        .As(groupCountColumn)
                )
                .WithFrom(description.GetGroupedTableQuery())
                .WithJoin(
                    SqlConstants.Join,
                    groupedTableName,
                    SqlOperands.And(groupColumns.Select(c => new SqlOperand(
                        new SqlColumn(groupedTableName, c),
                        Operators.IsNull,
                        new SqlColumn(description.GetGroupedTableQuery(), c)
                    )).Cast<ISqlToken>())
                );
            // Each source row is matched to its group by a null-safe equality (IS) on every group column. It gets
            // that group's row id as the key and the group's row count. For example, three source
            // rows with city "Oslo" all get the same key and a count of 3.
            await manager.CreateTable(outputTableName, resultQuery.ToString(manager.Syntax));
        }
        finally
        {
            // Cleanup is awaited with the same cancellation token, after the output table is
            // created or after a failure.
            await description.Cleanup(cancellationToken).ConfigureAwait(false);
        }
    }
}
