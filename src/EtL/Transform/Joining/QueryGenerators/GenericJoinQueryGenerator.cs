using Calsafen.ETL.Lib.Database;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Helpers;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Etl.Debugging;
using Calsafen.ETL.Lib.Etl.Tables;
using Calsafen.ETL.Lib.Definition.Steps.Joining;
using Calsafen.ETL.Lib.Definition.Steps.Aggregation;
using System.Linq;

namespace Calsafen.ETL.Lib.Etl.Transform.Joining.QueryGenerators;

using Aggregation = Calsafen.ETL.Lib.Definition.Steps.Aggregation.Aggregation;

/// <summary>
/// Generic implementation of <see cref="JoinQueryGenerator"/> covering common relational databases that support the standard INNER/LEFT/RIGHT/FULL OUTER JOIN syntax.
/// If the underlying database does not support FULL OUTER JOIN (e.g., SQLite), another generator should be used.
/// </summary>
/// <param name="strategy">The join strategy (Inner, Left, Right, Outer) to generate.</param>
/// <param name="sqlManager">Database manager used to retrieve column metadata.</param>
/// <param name="namingConventions">Naming conventions for resolving table names.</param>
/// <param name="schemaTracker">Schema tracker for resolving column data types across sources.</param>
/// <param name="debugger">Optional debugger instance.</param>
public class GenericJoinQueryGenerator(JoinStrategy strategy, IDatabaseManager sqlManager, INamingConventions namingConventions, ISchemaTracker schemaTracker, IDebugger debugger = null!) : JoinQueryGenerator
{
    /// <summary>The desired join strategy.</summary>
    public JoinStrategy Strategy => strategy;
    /// <summary>Optional debugger for emitting diagnostics.</summary>
    private readonly IDebugger debugger = debugger;
    /// <summary>Provides access to the underlying database for schema/metadata queries.</summary>
    private readonly IDatabaseManager sqlManager = sqlManager;
    /// <summary>Naming conventions used for resolving logical-to-physical table names.</summary>
    private readonly INamingConventions namingConventions = namingConventions;
    /// <summary>Tracker used to resolve data types for columns which may originate from multiple step sources.</summary>
    private readonly ISchemaTracker schemaTracker = schemaTracker;
    /// <summary>
    /// Creates a SQL token representing a SQL JOIN between two tables with specified join keys and strategy.
    /// </summary>
    /// <param name="joinStep">The join step definition specifying which tables to join and on which keys.</param>
    /// <param name="cancellationToken">Support for cancellation.</param>
    /// <returns>
    /// A task representing the asynchronous operation. The task result contains an <see cref="ISqlToken"/> 
    /// representing the complete SQL JOIN query with all necessary SELECT statements and their data types.
    /// </returns>
    public override async Task<ISqlToken> Create(JoinStep joinStep, CancellationToken cancellationToken)
    {
        // Before proceeding with the join, make sure joining is possible for all join keys.
        await AssertJoiningIsPossible(joinStep, sqlManager, namingConventions).ConfigureAwait(false);

        // Resolve the source table names referenced by this step.
        string[] sourceTableNames = [.. TableNamesEnumerator.EnumerateSourceTableNames(joinStep, namingConventions, new DatabaseTableNamesReader(sqlManager, namingConventions))];

        // Generate SELECT command for each source table
        (SqlList columns, Dictionary<string, Types.EtlColumnDataType> columnsTypes) = await GenerateSelectCommandsForJoining(sourceTableNames, joinStep.JoinKeys, joinStep.ConflictHandling, joinStep.DefaultAggregation ?? new Aggregation(AggregationType.Coalesce), sqlManager, namingConventions, schemaTracker, joinStep.Columns);

        // Register resolved column types for the target table
        foreach (var kvp in columnsTypes)
        {
            // Types are recorded under the target name before the query is built or run, so later
            // steps see them even if this join is never executed. A key that was already recorded
            // is passed again to SetSchema.
            schemaTracker.SetSchema(namingConventions.GetTargetTableName(joinStep), kvp.Key, kvp.Value);
        }

        // The first source is the anchor table. Every later source is joined to it alone, never to
        // the source before it, so with sources A, B, C the conditions are B.k = A.k and C.k =
        // A.k. With a single source, no join is added and the query is a plain select.
        SqlSelect select = new SqlSelect().WithColumns(columns).WithFrom(sourceTableNames[0]);
        // The join strategy chosen for this step is applied to every join. For Left with A, B, C,
        // rows come from A and are matched in both B and C.
        for (int i = 1; i < sourceTableNames.Length; i++)
        {
            // Build the predicate as an AND chain of equality comparisons (c1.key = c2.key AND ...)
            ISqlToken joinCondition = SqlOperands.And(
                (from joinKey in joinStep.JoinKeys
                select SqlOperands.Equals(
                    new SqlColumn(sourceTableNames[i], joinKey),
                    new SqlColumn(sourceTableNames[0], joinKey)
                    )).Cast<ISqlToken>());
            // Attach the join using the strategy's enum name
            select = select.WithJoin(Strategy.ToString("F"), sourceTableNames[i], joinCondition);
        }


        // With several keys the condition is key1 = key1 AND key2 = key2. The equalities use plain
        // =, so a row whose key is NULL never matches, and the strategy decides whether such a row
        // stays in the result.
        return select;
    }
}
