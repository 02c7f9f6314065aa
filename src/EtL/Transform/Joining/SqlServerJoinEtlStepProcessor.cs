using Calsafen.ETL.Lib.Database.SqlServer;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Etl.Debugging;
using Calsafen.ETL.Lib.Definition.Steps.Joining;
using Calsafen.ETL.Lib.Etl.Transform.Joining.QueryGenerators;

namespace Calsafen.ETL.Lib.Etl.Transform.Joining;

/// <summary>
/// Processes a JoinStep against a Microsoft SQL Server database, materializing the step output into a target table.
/// </summary>
public class SqlServerJoinEtlStepProcessor(JoinStep joinStep, SqlServerManager manager, INamingConventions namingConventions, ISchemaTracker schemaTracker, IDebugger debugger = null!) : BaseJoinEtlStepProcessor<SqlServerManager>(joinStep, manager, namingConventions, schemaTracker, debugger)
{
    /// <summary>
    /// Selects the join strategy implementation. SQL Server has native support for inner, left, right, and full outer joins.
    /// </summary>
    /// <returns>The join query generator for SQL Server.</returns>
    protected override JoinQueryGenerator GetJoinStrategy()
    {
        // SQL Server supports native JOIN types for INNER, LEFT, RIGHT, and FULL OUTER
        return new GenericJoinQueryGenerator(JoinStep.Strategy, DatabaseManager, NamingConventions, SchemaTracker);
    }
}
