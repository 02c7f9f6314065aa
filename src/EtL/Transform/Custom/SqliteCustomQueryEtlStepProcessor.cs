/*
 * Binds the custom SQL step processor to the SQLite manager, so a custom query step runs against a
 * SQLite database.
 */
using Calsafen.ETL.Lib.Database.Macros;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Sqlite;
using Calsafen.ETL.Lib.Definition.Steps.Custom;

namespace Calsafen.ETL.Lib.Etl.Transform.Custom;

public class SqliteCustomQueryEtlStepProcessor(SqlStep sqlStep, SqliteManager manager, INamingConventions namingConventions, ISqlMacroProcessor? macroProcessor = null)
    : CustomQueryEtlStepProcessor(sqlStep, manager, namingConventions, macroProcessor);
