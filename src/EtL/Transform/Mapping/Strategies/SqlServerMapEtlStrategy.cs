/*
 * Binds the mapping strategy to SQL Server with no extra behaviour; every dependency passes
 * straight to the base class.
 */
namespace Calsafen.ETL.Lib.Etl.Transform.Mapping.Strategies {
    using Calsafen.ETL.Lib.Database;
    using Calsafen.ETL.Lib.Database.Naming;
    using Calsafen.ETL.Lib.Etl.Debugging;
    using Calsafen.ETL.Lib.Database.Macros;
    using Calsafen.ETL.Lib.Database.Schema;

    public class SqlServerMapEtlStrategy : MapEtlStrategy {
        /// <summary>
        /// Any IDatabaseManager is accepted here, unlike the SQLite strategy.
        /// </summary>
        public SqlServerMapEtlStrategy(INamingConventions namingConventions, ISchemaTracker schemaTracker, ISqlMacroProcessor macroProcessor, IDatabaseManager databaseManager, IDebugger debugger)
            : base(namingConventions, schemaTracker, macroProcessor, databaseManager, debugger) {
        }
    }
}
