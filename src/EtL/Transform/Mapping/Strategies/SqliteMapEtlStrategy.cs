/*
 * Adapts the mapping strategy to SQLite by adding a RowId column to mapping select statements when
 * none is already present.
 */
namespace Calsafen.ETL.Lib.Etl.Transform.Mapping.Strategies {
    using System;
    using Calsafen.ETL.Lib.Database.Sql;
    using Calsafen.ETL.Lib.Database.Naming;
    using Calsafen.ETL.Lib.Etl.Debugging;
    using Calsafen.ETL.Lib.Database.Macros;
    using Calsafen.ETL.Lib.Database.Schema;
    using Calsafen.ETL.Lib.Database.Sqlite;

    public class SqliteMapEtlStrategy : MapEtlStrategy {
        /// <summary>
        /// Requires a SqliteManager rather than any IDatabaseManager.
        /// </summary>
        public SqliteMapEtlStrategy(INamingConventions namingConventions, ISchemaTracker schemaTracker, ISqlMacroProcessor macroProcessor, SqliteManager databaseManager, IDebugger debugger)
            : base(namingConventions, schemaTracker, macroProcessor, databaseManager, debugger) {
        }

        /// <summary>
        /// Returns early without changes if any selected column is RowId or starts with rowid_, in
        /// any letter case. Otherwise, when addRowId is true, RowId is inserted first, so a select
        /// of Name, Age becomes RowId, Name, Age.
        /// </summary>
        protected override void PrepareSelectStatement(SqlSelect selectStatement, bool addRowId = true) {
            foreach (ISqlToken token in selectStatement.SelectColumns) {
                SqlColumn column = SqlColumn.ToSqlColumn(token);
                if (string.Equals("RowId", column.ColumnName.Value, StringComparison.OrdinalIgnoreCase)) {
                    return;
                }
                if (column.ColumnName.Value?.StartsWith("rowid_", StringComparison.OrdinalIgnoreCase) ?? false) {
                    return;
                }
            }
            if (addRowId) {
                // Inserting at index 0 puts RowId ahead of all mapped columns.
                selectStatement.SelectColumns.Insert(0, new SqlColumn((SqlName)"RowId"));
            }
        }
    }
}
