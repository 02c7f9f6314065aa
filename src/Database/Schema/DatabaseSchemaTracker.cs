/*
 * Keeps a per-column type catalogue (table name, column name, type text) in a helper table inside
 * the managed database, so column types can be saved and later read back as EtlDataTable or
 * EtlDataColumn objects. A private helper finds that helper table and, when asked, creates it with
 * an index on (Table, Column). Readers never create it and return null while it is absent; writers
 * create it on demand. Each write deletes the matching rows first and then inserts, so an entry is
 * replaced rather than duplicated. The SQL runs through the database manager, blocking on its
 * async calls.
 */
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Database.SqlServer;
using Calsafen.ETL.Lib.Database.Sqlite;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Types;
using System.Collections;
using System.Data;
using System.Text;

namespace Calsafen.ETL.Lib.Database.Schema
{
    public class DatabaseSchemaTracker : ISchemaTracker
    {
        /// <summary>
        /// Supplies the table-existence check, command creation, SQL syntax for escaping and
        /// literals, and statement execution for every method here.
        /// </summary>
        private readonly IDatabaseManager _databaseManager;

        /// <summary>
        /// Only used to derive the helper table's name, so every call resolves to the same table
        /// for a given naming convention.
        /// </summary>
        private readonly INamingConventions _namingConventions;

        /// <summary>
        /// Returns the helper table's name when it exists. If it is missing, returns null when
        /// allowCreate is false; when allowCreate is true, it creates the table and returns the
        /// name, or throws for an unsupported syntax. So with allowCreate true the result is never
        /// null.
        /// </summary>
        private string? GetSchemaTable(bool allowCreate)
        {
            string tableName = _namingConventions.GetTempTableName("Schema", false);
            if (_databaseManager.TableExists(tableName).GetAwaiter().GetResult())
            {
                return tableName;
            }
            else if (!allowCreate)
            {
                return null;
            }

            string commandText;
            // The dialect check matters only when creating; an existing table is returned above
            // whatever the syntax, and NotSupportedException is thrown only when creation is
            // actually needed.
            if (_databaseManager.Syntax is SQLiteSyntax)
            {
                // The index covers (Table, Column), the pair that every lookup, delete and copy
                // below filters on.
                commandText = $@"
CREATE TABLE {_databaseManager.Syntax.GetEscapedName(tableName)} (
    {_databaseManager.Syntax.GetEscapedName("[Table]")} VARCHAR(256),
    {_databaseManager.Syntax.GetEscapedName("[Column]")} VARCHAR(256),
    {_databaseManager.Syntax.GetEscapedName("[DbType]")} VARCHAR(32)
);
CREATE INDEX {_databaseManager.Syntax.GetEscapedName(tableName + "_Index")}
ON {_databaseManager.Syntax.GetEscapedName(tableName)} ({_databaseManager.Syntax.GetEscapedName("[Table]")}, {_databaseManager.Syntax.GetEscapedName("[Column]")});";
            }
            else if (_databaseManager.Syntax is SqlServerSyntax)
            {
                commandText = $@"
CREATE TABLE {_databaseManager.Syntax.GetEscapedName(tableName)} (
    {_databaseManager.Syntax.GetEscapedName("[Table]")} VARCHAR(256),
    {_databaseManager.Syntax.GetEscapedName("[Column]")} VARCHAR(256),
    {_databaseManager.Syntax.GetEscapedName("[DbType]")} VARCHAR(32)
);
CREATE INDEX {_databaseManager.Syntax.GetEscapedName(tableName + "_Index")}
ON {_databaseManager.Syntax.GetEscapedName(tableName)} ({_databaseManager.Syntax.GetEscapedName("[Table]")}, {_databaseManager.Syntax.GetEscapedName("[Column]")});";
            }
            else
            {
                throw new NotSupportedException();
            }

            using (IDbCommand createCommand = _databaseManager.CreateCommand())
            {
                createCommand.CommandText = commandText;
                createCommand.ExecuteNonQuery();
                return tableName;
            }
        }

        /// <summary>
        /// Only stores the dependencies; the helper table is not touched until the first read or
        /// write.
        /// </summary>
        public DatabaseSchemaTracker(IDatabaseManager databaseManager, INamingConventions namingConventions)
        {
            _databaseManager = databaseManager;
            _namingConventions = namingConventions;
        }

        public EtlDataTable? GetSchema(string tableName)
        {
            // Passing false keeps a read from creating the table; null here means nothing has ever
            // been recorded.
            string? schemaTable = GetSchemaTable(false);
            if (schemaTable is null)
            {
                return null;
            }

            // Column names in the returned table are compared case-insensitively, even though the
            // SQL filter on the table name is a plain equality.
            EtlDataTable schema = new EtlDataTable(tableName, StringComparison.OrdinalIgnoreCase, null);

            using (IDbCommand command = _databaseManager.CreateCommand())
            {
                // The selected column order (Table, Column, DbType) fixes the reader ordinals used
                // below.
                command.CommandText = new SqlSelect()
                    .WithColumns("[Table]", "[Column]", "[DbType]")
                    .WithFrom(schemaTable)
                    .WithCondition(
                        SqlOperands.Equals(
                            new SqlColumn("[Table]"),
                            new SqlValue(tableName)
                        )
                    ).ToString(_databaseManager.Syntax);
                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Ordinal 1 is the column name and 2 the stored type text, parsed by
                        // EtlColumnDataType.FromString; ordinal 0 is skipped because it always
                        // equals tableName. A table with no recorded columns yields an empty
                        // schema, not null.
                        schema.Columns.Add(
                            new EtlDataColumn(
                                reader.GetString(1),
                                EtlColumnDataType.FromString(reader.GetString(2))
                            )
                        );
                    }

                    return schema;
                }
            }
        }

        /// <summary>
        /// Looks up one (table, column) entry and returns null either when the helper table is
        /// absent or when no row matches.
        /// </summary>
        public EtlDataColumn? GetSchema(string tableName, string columnName)
        {
            string? schemaTable = GetSchemaTable(false);
            if (schemaTable is null)
            {
                return null;
            }

            using (IDbCommand command = _databaseManager.CreateCommand())
            {
                // Both conditions are added to the same select, and WithLimit(1) caps it at one
                // row, which the single Read below then consumes.
                command.CommandText = new SqlSelect()
                    .WithColumns("[Table]", "[Column]", "[DbType]")
                    .WithFrom(schemaTable)
                    .WithCondition(
                        SqlOperands.Equals(
                            new SqlColumn("[Table]"),
                            new SqlValue(tableName)
                        )
                    ).WithCondition(
                        SqlOperands.Equals(
                            new SqlColumn("[Column]"),
                            new SqlValue(columnName)
                        )
                    ).WithLimit(1).ToString(_databaseManager.Syntax);
                using (IDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return new EtlDataColumn(
                            reader.GetString(1),
                            EtlColumnDataType.FromString(reader.GetString(2))
                        );
                    }
                    else
                    {
                        return null;
                    }
                }
            }
        }

        public void SetSchema(EtlDataTable dataTable)
        {
            // The null-forgiving operator holds because GetSchemaTable(true) returns a name or
            // throws.
            string schemaTable = GetSchemaTable(true)!;

            StringBuilder syntax = new StringBuilder();
            syntax.AppendLine($"DELETE FROM {_databaseManager.Syntax.GetEscapedName(schemaTable)}");
            syntax.AppendLine($"WHERE");
            syntax.AppendLine(SqlOperands.Equals(new SqlColumn("[Table]"), new SqlValue(dataTable.TableName)).ToString(_databaseManager.Syntax));
            syntax.AppendLine($"AND");
            // Only rows for columns present in dataTable are deleted, so entries for other columns
            // of the same table survive. Example: for Orders with columns Id and Name, rows with
            // Table = 'Orders' and Column IN ('Id','Name') go, and a stored 'Notes' row stays.
            syntax.AppendLine(
                SqlOperands.In(
                    new SqlColumn("[Column]"),
                    dataTable.Columns.Select(c => c.ColumnName)
                             .Distinct()
                             .Select(c => new SqlValue(c))
                             .Cast<ISqlToken>()
                ).ToString(_databaseManager.Syntax)
            );
            // Blocking here makes the delete finish before the insert is built and run, so the
            // fresh rows cannot be removed by it.
            _databaseManager.ExecuteNonQueryAsync(syntax.ToString()).GetAwaiter().GetResult();
            syntax.Clear();
            syntax.AppendLine($"INSERT INTO {_databaseManager.Syntax.GetEscapedName(schemaTable)} (");
            syntax.AppendLine($"{_databaseManager.Syntax.GetEscapedName("[Table]")},");
            syntax.AppendLine($"{_databaseManager.Syntax.GetEscapedName("[Column]")},");
            syntax.AppendLine($"{_databaseManager.Syntax.GetEscapedName("[DbType]")}) VALUES");
            // Builds one multi-row VALUES list; the comma before every tuple except the first
            // keeps the list well formed.
            for (int i = 0; i < dataTable.Columns.Count; i++)
            {
                if (i > 0)
                {
                    syntax.AppendLine($",");
                }
                EtlDataColumn column = dataTable.Columns[i];
                // All three values are rendered as string literals through GetObject with the
                // STRING type, including the column type's ToString text.
                syntax.Append(
                    $"({_databaseManager.Syntax.GetObject(dataTable.TableName, EtlColumnDataType.FromString("STRING"))}, "
                    + $"{_databaseManager.Syntax.GetObject(column.ColumnName, EtlColumnDataType.FromString("STRING"))}, "
                    + $"{_databaseManager.Syntax.GetObject(column.DataType.ToString(), EtlColumnDataType.FromString("STRING"))})"
                );
            }
            _databaseManager.ExecuteNonQueryAsync(syntax.ToString()).GetAwaiter().GetResult();
        }

        public void SetSchema(string tableName, EtlDataColumn dataColumn)
        {
            // The stored type text is DataType.ToString(); GetSchema later passes it to
            // EtlColumnDataType.FromString.
            SetSchema(tableName, dataColumn.ColumnName, dataColumn.DataType.ToString());
        }

        public void SetSchema(string tableName, string columnName, Type type)
        {
            // A CLR type is first mapped to a DbType, and the DbType enum name becomes the stored
            // text.
            DbType dbType = EtlColumnDataType.GetDbTypeFromType(type);
            SetSchema(tableName, columnName, dbType.ToString());
        }

        /// <summary>
        /// Replaces the single (table, column) entry: delete any existing row, then insert one. The
        /// helper table is created if needed.
        /// </summary>
        public void SetSchema(string tableName, string columnName, string dbType)
        {
            string schemaTable = GetSchemaTable(true)!;

            StringBuilder syntax = new StringBuilder();
            syntax.AppendLine($"DELETE FROM {_databaseManager.Syntax.GetEscapedName(schemaTable)}");
            syntax.AppendLine($"WHERE");
            syntax.AppendLine(SqlOperands.Equals(new SqlColumn("[Table]"), new SqlValue(tableName)).ToString(_databaseManager.Syntax));
            syntax.AppendLine($"AND");
            syntax.AppendLine(SqlOperands.Equals(new SqlColumn("[Column]"), new SqlValue(columnName)).ToString(_databaseManager.Syntax));
            _databaseManager.ExecuteNonQueryAsync(syntax.ToString()).GetAwaiter().GetResult();
            syntax.Clear();
            syntax.AppendLine($"INSERT INTO {_databaseManager.Syntax.GetEscapedName(schemaTable)} (");
            syntax.AppendLine($"{_databaseManager.Syntax.GetEscapedName("[Table]")},");
            syntax.AppendLine($"{_databaseManager.Syntax.GetEscapedName("[Column]")},");
            syntax.AppendLine($"{_databaseManager.Syntax.GetEscapedName("[DbType]")}) VALUES");
            // Uses the one-argument GetObject overload to render each value as a literal.
            syntax.Append(
                $"({_databaseManager.Syntax.GetObject(tableName)}, "
                + $"{_databaseManager.Syntax.GetObject(columnName)}, "
                + $"{_databaseManager.Syntax.GetObject(dbType)})"
            );
            _databaseManager.ExecuteNonQueryAsync(syntax.ToString()).GetAwaiter().GetResult();
        }

        public void SetSchema(string tableName, string columnName, EtlColumnDataType type)
        {
            SetSchema(tableName, columnName, type.ToString());
        }

        /// <summary>
        /// Gives the target column whatever type text the source column has. The target row is
        /// deleted first, so if the source has no entry the target ends up with none. The helper
        /// table is created if missing.
        /// </summary>
        public void CopySchema(string sourceTable, string sourceColumn, string targetTable, string targetColumn)
        {
            string schemaTable = GetSchemaTable(true)!;

            StringBuilder syntax = new StringBuilder();
            syntax.AppendLine($"DELETE FROM {_databaseManager.Syntax.GetEscapedName(schemaTable)}");
            syntax.AppendLine($"WHERE");
            syntax.AppendLine(SqlOperands.Equals(new SqlColumn("[Table]"), new SqlValue(targetTable)).ToString(_databaseManager.Syntax));
            syntax.AppendLine($"AND");
            syntax.AppendLine(SqlOperands.Equals(new SqlColumn("[Column]"), new SqlValue(targetColumn)).ToString(_databaseManager.Syntax));
            _databaseManager.ExecuteNonQueryAsync(syntax.ToString()).GetAwaiter().GetResult();
            syntax.Clear();

            using IDbCommand command = _databaseManager.CreateCommand();
            // INSERT ... SELECT copies DbType inside the database, replacing Table and Column with
            // the target names written as escaped string literals.
            command.CommandText = $@"
INSERT INTO {_databaseManager.Syntax.GetEscapedName(schemaTable)}
(
    {_databaseManager.Syntax.GetEscapedName("[Table]")},
    {_databaseManager.Syntax.GetEscapedName("[Column]")},
    {_databaseManager.Syntax.GetEscapedName("[DbType]")}
)
SELECT
    {_databaseManager.Syntax.GetEscapedString(targetTable)},
    {_databaseManager.Syntax.GetEscapedString(targetColumn)},
    {_databaseManager.Syntax.GetEscapedName("[DbType]")}
FROM {_databaseManager.Syntax.GetEscapedName(schemaTable)}
WHERE
    {_databaseManager.Syntax.GetEscapedName("[Table]")} = {_databaseManager.Syntax.GetEscapedString(sourceTable)}
AND
    {_databaseManager.Syntax.GetEscapedName("[Column]")} = {_databaseManager.Syntax.GetEscapedString(sourceColumn)}
            ";
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Copies every recorded column of sourceTable onto targetTable under the same column
        /// names. Unlike the four-argument overload, it does nothing when the helper table does not
        /// exist yet.
        /// </summary>
        public void CopySchema(string sourceTable, string targetTable)
        {
            string? schemaTable = GetSchemaTable(false);
            if (schemaTable is null)
            {
                return;
            }

            // The source columns read here decide which target rows are deleted; target entries
            // for columns the source lacks are kept.
            EtlDataTable? sourceSchema = GetSchema(sourceTable);
            // The null-coalescing fallback gives an empty token sequence when GetSchema returns
            // null.
            IEnumerable<ISqlToken> sourceColumns = sourceSchema?.Columns.Select(c => c.ColumnName).Select(c => new SqlValue(c)).Cast<ISqlToken>() ?? Enumerable.Empty<ISqlToken>();

            StringBuilder syntax = new StringBuilder();
            syntax.AppendLine($"DELETE FROM {_databaseManager.Syntax.GetEscapedName(schemaTable)}");
            syntax.AppendLine($"WHERE");
            syntax.AppendLine(SqlOperands.Equals(new SqlColumn("[Table]"), new SqlValue(targetTable)).ToString(_databaseManager.Syntax));
            syntax.AppendLine($"AND");
            syntax.AppendLine(SqlOperands.In(new SqlColumn("[Column]"), new SqlList().AddRange(sourceColumns)).ToString(_databaseManager.Syntax));
            _databaseManager.ExecuteNonQueryAsync(syntax.ToString()).GetAwaiter().GetResult();
            syntax.Clear();

            using IDbCommand command = _databaseManager.CreateCommand();
            // Selects every source row, keeping its Column and DbType and swapping in targetTable.
            // The preceding delete stops this from duplicating columns already recorded for the
            // target.
            command.CommandText = $@"
INSERT INTO {_databaseManager.Syntax.GetEscapedName(schemaTable)}
(
    {_databaseManager.Syntax.GetEscapedName("[Table]")},
    {_databaseManager.Syntax.GetEscapedName("[Column]")},
    {_databaseManager.Syntax.GetEscapedName("[DbType]")}
)
SELECT
    {_databaseManager.Syntax.GetEscapedString(targetTable)},
    {_databaseManager.Syntax.GetEscapedName("[Column]")},
    {_databaseManager.Syntax.GetEscapedName("[DbType]")}
FROM {_databaseManager.Syntax.GetEscapedName(schemaTable)}
WHERE
    {_databaseManager.Syntax.GetEscapedName("[Table]")} = {_databaseManager.Syntax.GetEscapedString(sourceTable)}
            ";
            command.ExecuteNonQuery();
        }
    }
}
