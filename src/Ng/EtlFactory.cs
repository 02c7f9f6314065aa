/*
 * Picks which ETL executor runs a context. The indirect executor is returned when direct mode is
 * off, when any map step holds a regexp column mapping, or when source and target are not both SQL
 * Server contexts with matching connection strings. Only the last case yields the SQL Server
 * direct executor. The overloads just build an EtlContext and route through the first Create.
 */
using Microsoft.Data.SqlClient;
using Calsafen.ETL.Lib.Adapters.Implementation;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Definition;
using Calsafen.ETL.Lib.Definition.Steps.Mapping;
using Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns;
using Calsafen.ETL.Lib.Etl.Debugging;
using Calsafen.ETL.Lib.Ng.DatabaseContexts;
using Calsafen.ETL.Lib.Ng.Executors;

namespace Calsafen.ETL.Lib.Ng;

public class EtlFactory
{
    public static IEtl Create(IEtlContext context)
    {
        if (context.EnableDirectMode == false)
        {
            return new EtlIndirect(context);
        }
        
        // A null TransformDefinition makes this null, so the `is true` test below falls through.
        var hasRegularColumnExpressions = context.TransformDefinition?.Steps.OfType<MapStep>()
            .SelectMany(s => s.Columns.OfType<RegexpColumnMapping>()).Any();

        if (hasRegularColumnExpressions is true)
        {
            return new EtlIndirect(context);
        }
        
        if (context.Source is SqlServerDatabaseContext source && context.Target is SqlServerDatabaseContext target)
        {
            // Both strings are re-serialized through the builder so they are compared in the same
            // form; the comparison is ordinal and case-sensitive.
            var sourceConnBuilder = new SqlConnectionStringBuilder(source.Connection.ConnectionString)
                .ToString();
            var targetConnBuilder = new SqlConnectionStringBuilder(target.Connection.ConnectionString)
                .ToString();
            
            if (string.Equals(sourceConnBuilder,targetConnBuilder))
            {
                return new EtlSqlServerDirect(context);
            }
        }
        
        return new EtlIndirect(context);
    }

    public static IEtl Create(
        IEtlDatabaseContext databaseContext,
        EtlDefinition etlModel, WritingMode writingMode = WritingMode.DropExistingTables,
        bool enableDirectMode = true)
    {
        // Source and target share one context, so two SQL Server sides match and direct mode can
        // apply.
        return Create(new EtlContext() {Source = databaseContext, Target = databaseContext, EnableDirectMode = enableDirectMode, TransformDefinition = etlModel, WritingMode = writingMode});
    }
    
    public static IEtl Create(
        IEtlDatabaseContext sourceDatabase,
        IEtlDatabaseContext targetDatabase,
        EtlDefinition etlModel,
        WritingMode writingMode = WritingMode.DropExistingTables,
        bool enableDirectMode = true)
    {
        return Create(new EtlContext() {Source = sourceDatabase, Target = targetDatabase, TransformDefinition = etlModel, WritingMode = writingMode, EnableDirectMode = enableDirectMode});
    }
}
