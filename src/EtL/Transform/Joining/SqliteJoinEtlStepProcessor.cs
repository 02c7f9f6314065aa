using Calsafen.ETL.Lib.Database.Sqlite;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Etl.Debugging;
using Calsafen.ETL.Lib.Definition.Steps.Joining;
using Calsafen.ETL.Lib.Etl.Transform.Joining.QueryGenerators;

namespace Calsafen.ETL.Lib.Etl.Transform.Joining;

/// <summary>
/// Processes a JoinStep against a SQLite database, materializing the step output into a target table.
/// </summary>
public class SqliteJoinEtlStepProcessor(JoinStep joinStep, SqliteManager manager, INamingConventions namingConventions, ISchemaTracker schemaTracker, IDebugger debugger = null!) : BaseJoinEtlStepProcessor<SqliteManager>(joinStep, manager, namingConventions, schemaTracker, debugger)
{
    /// <summary>
    /// Selects the appropriate join strategy implementation for SQLite based on the step's strategy.
    /// </summary>
    /// <returns>The join query generator for SQLite.</returns>
    protected override JoinQueryGenerator GetJoinStrategy()
    {
        // Choose a SQLite-friendly implementation for each strategy
        return JoinStep.Strategy switch
        {
            Definition.Steps.Joining.JoinStrategy.Inner or Definition.Steps.Joining.JoinStrategy.Left => new GenericJoinQueryGenerator(JoinStep.Strategy, DatabaseManager, NamingConventions, SchemaTracker, Debugger),
            Definition.Steps.Joining.JoinStrategy.Outer => new SqliteFullJoinQueryGenerator(DatabaseManager, NamingConventions, SchemaTracker), // SQLite does not support FULL OUTER JOIN natively; use a custom implementation
            _ => throw new NotSupportedException(),
        };
    }
}
