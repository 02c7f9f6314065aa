/*
 * Binds the custom SQL step processor to the SQL Server manager, so a custom query step runs
 * against a SQL Server database.
 */
using Calsafen.ETL.Lib.Database.Macros;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.SqlServer;
using Calsafen.ETL.Lib.Definition.Steps.Custom;

namespace Calsafen.ETL.Lib.Etl.Transform.Custom;

public class SqlServerCustomQueryEtlStepProcessor(SqlStep sqlStep, SqlServerManager manager, INamingConventions namingConventions, ISqlMacroProcessor? macroProcessor = null)
    : CustomQueryEtlStepProcessor(sqlStep, manager, namingConventions, macroProcessor);
