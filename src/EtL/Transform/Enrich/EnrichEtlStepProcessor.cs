/*
 * Runs an enrich step that fills one column of a source table from a chain of lookup tables and
 * writes the rows into the step's target table. InvokeAsync works through the lookups in order.
 * For each lookup that has a source, PrepareLookupTable left-joins the current table against the
 * lookup table, appends matched rows to the target, and returns a temporary table of the unmatched
 * rows, which becomes the input for the next lookup. A last lookup without a source acts as a
 * fallback over whatever rows remain; without one, the remaining rows are copied with the column
 * left as it is. GenerateQuery turns each lookup's column mapping into the SQL expression and type
 * used in these selects, and SchemaTracker records the resulting column types.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Calsafen.ETL.Lib.Database;
using Calsafen.ETL.Lib.Database.Macros;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Database.Sqlite;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps.Enrich;
using Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns;
using Calsafen.ETL.Lib.Definition.Validation;
using Calsafen.ETL.Lib.Etl.Debugging;
using Calsafen.ETL.Lib.Etl.Transform.Mapping.ValueTransforms;
using Calsafen.ETL.Lib.Etl.Transform.Result;
using Calsafen.ETL.Lib.Etl.Tables;
using Calsafen.ETL.Lib.Exceptions;
using Calsafen.ETL.Lib.Helpers;
using Calsafen.ETL.Lib.Types;
using IColumnMapping = Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns.IColumnMapping;

namespace Calsafen.ETL.Lib.Etl.Transform.Enrich
{
    /// <summary>
    /// Derived classes supply PrepareLookup and may override PostProcess and GenerateQuery; the
    /// join, fallback and copy logic stays here.
    /// </summary>
    public abstract class EnrichEtlStepProcessor : IEtlStepProcessor
    {
        protected readonly IDatabaseManager Manager;
        protected readonly EnrichStep EnrichStep;
        protected readonly INamingConventions NamingConventions;
        protected readonly ISchemaTracker SchemaTracker;
        /// <summary>
        /// May be null, since the constructor defaults it to null, so every log call below checks
        /// it first.
        /// </summary>
        protected readonly IDebugger Debugger;
        protected readonly ISqlMacroProcessor MacroProcessor;

        protected EnrichEtlStepProcessor(EnrichStep enrichStep, IDatabaseManager manager, ISqlMacroProcessor macroProcessor, INamingConventions namingConventions, ISchemaTracker schemaTracker, IDebugger? debugger = null)
        {
            Manager = manager;
            EnrichStep = enrichStep;
            NamingConventions = namingConventions;
            SchemaTracker = schemaTracker;
            Debugger = debugger;
            MacroProcessor = macroProcessor;
        }

        /// <summary>
        /// Returns an empty result when no source table name resolves. Otherwise it returns the
        /// source with its row count and the target, temporary or persistent, with a count when it
        /// exists. Missing required tables raise a validation exception that lists their names.
        /// </summary>
        public async Task<StepResult> InvokeAsync(CancellationToken cancellationToken = default)
        {
            StepValidator.ThrowIfInvalid(EnrichStep);

            var missingTables = await new DatabaseTableNamesReader(Manager, NamingConventions).GetMissingRequiredTables(EnrichStep, cancellationToken).ConfigureAwait(false);
            if (missingTables.Any()) throw ExceptionGenerator.GenerateValidationException(EnrichStep, "21", string.Join(", ", missingTables));

            var builder = new StepResultBuilder();

            // Only the last lookup can be the fallback, and only when its In is null.
            var lookup = EnrichStep.Lookups.Last();

            var tableNamesReader = new DatabaseTableNamesReader(Manager, NamingConventions);
            // Only the first resolved source table is used, even when the source names several
            // tables.
            var sourceTable = TableNamesEnumerator.EnumerateSourceTableNames(EnrichStep.Source, NamingConventions, tableNamesReader, false).FirstOrDefault();

            // Nothing has been written at this point, so the result holds no tables.
            if (sourceTable == null) return builder.Build();

            builder.AddExistingSource(sourceTable, await Manager.CountRows(sourceTable).ConfigureAwait(false));

            string? enrichedTable = NamingConventions.GetTargetTableName(EnrichStep);

            // The target starts with the source's tracked column types; the enriched column's type
            // is set later by whichever step writes it.
            SchemaTracker.CopySchema(sourceTable, enrichedTable);

            EnrichLookup[] fallBackLookups;
            EnrichLookup fallBackLookup;
            // With a fallback, every lookup before it is joined and the fallback handles the
            // leftover rows. For example, lookups A, B and F with F.In null give joins A and B,
            // then F as the fallback. Without a fallback, all lookups are joined.
            if (lookup.In == null)
            {
                // The fallback is prepared before any of the join lookups.
                fallBackLookup = await PrepareLookup(lookup, cancellationToken).ConfigureAwait(false);
                fallBackLookups = EnrichStep.Lookups.Take(EnrichStep.Lookups.Count - 1).ToArray();
            }
            else
            {
                fallBackLookup = null;
                fallBackLookups = EnrichStep.Lookups.ToArray();
            }

            foreach (var otherLookup in fallBackLookups)
            {
                var preparedLookup = await PrepareLookup(otherLookup, cancellationToken).ConfigureAwait(false);
                // Each join reads the table left by the previous one, so a row matched by an
                // earlier lookup never reaches a later one. The display name comes from the
                // lookup's first source.
                var preparedTable = await PrepareLookupTable(preparedLookup, sourceTable, EnrichFromSource(otherLookup.In.FirstOrDefault()), cancellationToken).ConfigureAwait(false);

                // A null result means the lookup's table name did not resolve, so the current
                // table stays the input for the next lookup.
                if (preparedTable != null) sourceTable = preparedTable;
            }

            if (fallBackLookup != null)
            {
                // Rows still unmatched get the fallback value. The display name passed here is
                // that of the step's own source, used by TableName auto mappings.
                await PrefillEnrichmentInEnrichedTable(fallBackLookup, sourceTable, EnrichFromSource(EnrichStep.Source), cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // Without a fallback, unmatched rows still reach the target, with the column NULL
                // unless the table already held values. If no lookup joined, this is the original
                // source table.
                await CreateEmptyEnrichmentInSourceTable(sourceTable, cancellationToken).ConfigureAwait(false);
            }

            // PostProcess runs after all rows are in the target and before they are counted, so
            // the reported count reflects the table as PostProcess leaves it.
            await PostProcess().ConfigureAwait(false);

            // The table is recorded as temporary when the step has no Target and as persistent
            // otherwise. A row count is attached only if the table exists.
            bool enrichedTableExists = await Manager.ObjectExists(enrichedTable).ConfigureAwait(false);
            if (enrichedTableExists)
            {
                long rows = await Manager.CountRows(enrichedTable).ConfigureAwait(false);
                if (EnrichStep.Target == null) builder.AddTemporaryTable(enrichedTable, rows);
                else builder.AddPersistentTable(enrichedTable, rows);
            }
            else
            {
                if (EnrichStep.Target == null) builder.AddTemporaryTable(enrichedTable);
                else builder.AddPersistentTable(enrichedTable);
            }

            var result = builder.Build();

            return result;
        }

        /// <summary>
        /// Hook for derived classes; the base version does nothing.
        /// </summary>
        protected virtual Task PostProcess()
        {
            return Task.CompletedTask;
        }

        #region Empty Columns

        /// <summary>
        /// Copies every row of the given table into the target and adds the enrich column as NULL
        /// when the table lacks it. It creates the target from the select if the target does not
        /// exist, and otherwise appends with an explicit column list.
        /// </summary>
        private async Task CreateEmptyEnrichmentInSourceTable(string srcTableName, CancellationToken cancellationToken = default)
        {
            string[] allColumns = await Manager.GetColumnNames(srcTableName, cancellationToken).ConfigureAwait(false);
            SqlSelect query = new SqlSelect();
            foreach (string column in allColumns) query.SelectColumns.Add(new SqlColumn(column));

            // Ensure Column exists:
            if (!allColumns.Contains(EnrichStep.Column, StringComparer.OrdinalIgnoreCase))
            {
                // The check ignores case, so a column that differs only in case counts as present.
                // A newly added column is recorded as string.
                query.SelectColumns.Add(SqlValues.Null().As(EnrichStep.Column));
                SchemaTracker.SetSchema(NamingConventions.GetTargetTableName(EnrichStep), EnrichStep.Column, typeof(string));
            }

            // This target table has all the same column as the source table, as well as the column to enrich.
            SchemaTracker.CopySchema(srcTableName, NamingConventions.GetTargetTableName(EnrichStep));

            query.From = new SqlName(srcTableName);
            // Union keeps the source's column order and appends the enrich column only if no exact
            // match exists. For example, [id, name] with column city gives [id, name, city].
            string[] columns = allColumns.Union(new[] { EnrichStep.Column }).ToArray();
            bool targetTableExists = await Manager.ObjectExists(NamingConventions.GetTargetTableName(EnrichStep)).ConfigureAwait(false);
            if (!targetTableExists)
            {
                if (Debugger != null) await Debugger.Log("Enrich::TransformStep: CREATE TABLE (based on source): " + query.ToString(Manager.Syntax).Replace("\r\n", " "), Importance.Trace).ConfigureAwait(false);
                await Manager.CreateTable(NamingConventions.GetTargetTableName(EnrichStep), query.ToString(Manager.Syntax));
            }
            else
            {
                if (Debugger != null) await Debugger.Log("Enrich::TransformStep: INSERT INTO (based on source): " + query.ToString(Manager.Syntax).Replace("\r\n", " "), Importance.Trace).ConfigureAwait(false);
                await Manager.InsertInto(NamingConventions.GetTargetTableName(EnrichStep), columns, query.ToString(Manager.Syntax));
            }
        }

        #endregion

        #region Prepare Lookup Table

        /// <summary>
        /// Add EnrichStep.Column column to enrichedTable.
        /// </summary>
        private async Task PrefillEnrichmentInEnrichedTable(EnrichLookup fallBackLookup, string enrichedTable, string displayNameOfOriginalSourceTable, CancellationToken cancellationToken = default)
        {
            // GenerateQuery receives this same table as both the enriched and the source table,
            // with no key, so the fallback mapping reads the remaining rows' own columns and no
            // join is built.
            string[] allColumns = await Manager.GetColumnNames(enrichedTable, cancellationToken).ConfigureAwait(false);
            bool columnExists = allColumns.Contains(EnrichStep.Column);

            SqlSelect queryEnrich = new SqlSelect();
            string[] columns = allColumns.Union(new[] { EnrichStep.Column }).ToArray();

            // A table with only one column is rejected before any SQL runs.
            if (allColumns.Length > 1)
            {
                // Every column except the enrich column is copied by name; the enrich column is
                // rebuilt below.
                foreach (string column in allColumns.Except(new[] { EnrichStep.Column }, StringComparer.OrdinalIgnoreCase))
                {
                    queryEnrich.SelectColumns.Add(new SqlColumn(enrichedTable, column).As(column));
                }

                if (columnExists)
                {
                    // Values already in the table win, and the fallback fills only NULLs. For
                    // example, an existing NULL with fallback 'x' gives 'x', while an existing 'a'
                    // stays 'a'.
                    queryEnrich.SelectColumns.Add(
                        SqlMethods.Coalesce(new SqlColumn(EnrichStep.Column), GenerateQuery(null, enrichedTable, fallBackLookup.Column, enrichedTable, displayNameOfOriginalSourceTable, null, out var type)).As(EnrichStep.Column)
                    );

                    // An unknown type leaves the tracked schema for the column as it was.
                    if (type.Type != null)
                    {
                        SchemaTracker.SetSchema(NamingConventions.GetTargetTableName(EnrichStep), EnrichStep.Column, type);
                    }
                }
                else
                {
                    // The column is new, so the fallback expression alone supplies it under the
                    // enrich column's name.
                    queryEnrich.SelectColumns.Add(
                        GenerateQuery(null, enrichedTable, fallBackLookup.Column, enrichedTable, displayNameOfOriginalSourceTable, EnrichStep.Column, out var type)
                    );

                    if (type.Type != null)
                    {
                        SchemaTracker.SetSchema(NamingConventions.GetTargetTableName(EnrichStep), EnrichStep.Column, type);
                    }
                }
            }
            else
            {
                throw new NotSupportedException("The source table must contain more than one column");
            }

            queryEnrich.From = new SqlName(enrichedTable);

            // The target may already hold rows matched by earlier lookups; those stay, and these
            // rows are appended.
            if (await Manager.ObjectExists(NamingConventions.GetTargetTableName(EnrichStep)).ConfigureAwait(false))
            {
                if (Debugger != null) await Debugger.Log("Enrich::TransformStep: INSERT INTO (with enrich): " + queryEnrich.ToString(Manager.Syntax).Replace("\r\n", " "), Importance.Trace).ConfigureAwait(false);
                await Manager.InsertInto(NamingConventions.GetTargetTableName(EnrichStep), columns, queryEnrich.ToString(Manager.Syntax)).ConfigureAwait(false);
            }
            else
            {
                if (Debugger != null) await Debugger.Log("Enrich::TransformStep: CREATE TABLE (with enrich): " + queryEnrich.ToString(Manager.Syntax).Replace("\r\n", " "), Importance.Trace).ConfigureAwait(false);
                await Manager.CreateTable(NamingConventions.GetTargetTableName(EnrichStep), queryEnrich.ToString(Manager.Syntax)).ConfigureAwait(false);
            }
        }

        #endregion

        #region Prepare Lookup

        /// <summary>
        /// Called once for each lookup before it is joined or used as the fallback; the returned
        /// lookup is the one actually used.
        /// </summary>
        protected abstract Task<EnrichLookup> PrepareLookup(EnrichLookup lookup, CancellationToken cancellationToken);

        /// <summary>
        /// Prepares the lookup table and returns the name of the table to use as source for the following lookups.
        /// </summary>
        private async Task<string?> PrepareLookupTable(EnrichLookup lookup, string enrichedTableName, string? displayNameOfOriginalSourceTable, CancellationToken cancellationToken = default)
        {
            // The source count is checked first, so a lookup with zero or several sources fails
            // even when its tables exist.
            if (lookup.In.Length != 1) throw new NotSupportedException($"Enrich step {EnrichStep} requires exactly one lookup source.");

            var tableNamesReader = new DatabaseTableNamesReader(Manager, NamingConventions);
            string? lookupTable = TableNamesEnumerator.EnumerateSourceTableNames(lookup.In, NamingConventions, tableNamesReader, false).FirstOrDefault();
            if (lookupTable == null) return null;

            // The lookup table does not exist, the enriched table is passed on unchanged.
            if (!await Manager.ObjectExists(lookupTable).ConfigureAwait(false)) return enrichedTableName;

            {
                string sourceLookupTable = TableNamesEnumerator.EnumerateSourceTableNames(lookup.In, NamingConventions, tableNamesReader, false).First();
                string[] lookupColumnNames = await Manager.GetColumnNames(sourceLookupTable, cancellationToken).ConfigureAwait(false);
                // The foreign key must exist in the lookup table; the name match ignores case.
                if (!lookupColumnNames.Contains(lookup.Key.Foreign, StringComparer.OrdinalIgnoreCase)) throw new InvalidOperationException($"Source table {sourceLookupTable} has no column {lookup.Key.Foreign} (specified as Lookups.first.in.from.key.foreign)");
            }

            string[] columnNames = await Manager.GetColumnNames(enrichedTableName, cancellationToken).ConfigureAwait(false);
            // The primary key must be a column of the current input table, which after a join is
            // the previous lookup's temporary table.
            if (!columnNames.Contains(lookup.Key.Primary, StringComparer.OrdinalIgnoreCase)) throw new InvalidOperationException($"Source table {enrichedTableName} has no column {lookup.Key.Primary} (specified as Lookups.first.in.from.key.primary)");

            // Six hex characters of a new GUID keep each call's temporary table name distinct.
            string? targetTable = NamingConventions.GetTempTableName("enrich_" + Guid.NewGuid().ToString().Substring(0, 6), false);

            // True when the source already has the column, and whenever the input is a temporary
            // table from an earlier join.
            bool columnExists = columnNames.Contains(EnrichStep.Column, StringComparer.OrdinalIgnoreCase);

            SqlSelect query = new SqlSelect();

            // This target table has all the same column as the source table, as well as EnrichStep.Column.
            string[] columns = columnNames.Union(new[] { EnrichStep.Column }).ToArray();
            if (columnExists)
            {
                if (columnNames.Length > 1)
                {
                    foreach (string column in columnNames.Except(new[] { EnrichStep.Column }, StringComparer.OrdinalIgnoreCase))
                    {
                        query.SelectColumns.Add(new SqlColumn(enrichedTableName, column).As(column));
                    }

                    // Existing values take priority over the lookup value. After an earlier join
                    // they are all NULL, because matched rows were moved out and empty strings
                    // were nulled.
                    query.SelectColumns.Add(
                        SqlMethods.Coalesce(new SqlColumn(enrichedTableName, EnrichStep.Column), GenerateQuery(lookup.Key, enrichedTableName, lookup.Column, lookupTable, displayNameOfOriginalSourceTable, null, out var type)).As(EnrichStep.Column)
                    );

                    if (type.Type != null)
                    {
                        SchemaTracker.SetSchema(targetTable, EnrichStep.Column, type);
                    }
                }
                else
                {
                    throw new NotSupportedException("The source table must contain more than one column");
                }
            }
            else
            {
                // The column is absent, so every input column is copied and the lookup value is
                // added under the enrich column's name.
                foreach (string column in columnNames)
                {
                    query.SelectColumns.Add(new SqlColumn(enrichedTableName, column).As(column));
                }

                query.SelectColumns.Add(GenerateQuery(lookup.Key, enrichedTableName, lookup.Column, lookupTable, displayNameOfOriginalSourceTable, EnrichStep.Column, out var type));

                if (type.Type != null)
                {
                    SchemaTracker.SetSchema(targetTable, EnrichStep.Column, type);
                }
            }

            query.From = new SqlName(enrichedTableName);

            StringBuilder query2 = new StringBuilder();
            // Only the join's start is written here; the ON keys are appended after the SQLite
            // handling below may swap them for helper columns.
            query2.Append($"LEFT JOIN {Manager.Syntax.GetEscapedName(lookupTable)} ON ");

            string keyForeign = lookup.Key.Foreign;
            string keyPrimary = lookup.Key.Primary;

            // Each side whose raw declared type comes back null gets a helper column holding the
            // key cast to a type, and the join then uses that column instead of the key.
            if (Manager.Syntax is SQLiteSyntax)
            {
                // SQLite-specific workarounds:
                string? keyForeignTypeDynamic = await ((SqliteManager)Manager).GetRawColumnType(lookupTable, lookup.Key.Foreign, cancellationToken).ConfigureAwait(false); // SQLite-only method
                string? keyPrimaryTypeDynamic = await ((SqliteManager)Manager).GetRawColumnType(enrichedTableName, lookup.Key.Primary, cancellationToken).ConfigureAwait(false); // SQLite-only method
                // The foreign key has no declared type: it gets a TEXT helper column holding the
                // key cast to the primary key's type, or TEXT if that has no type either. If
                // neither key has a type, keyForeignTypeDynamic becomes TEXT, so the primary
                // key is then cast to TEXT as well.
                if (keyForeignTypeDynamic == null)
                {
                    keyForeignTypeDynamic = keyPrimaryTypeDynamic ?? "TEXT";
                    // The helper's name is derived from the key, so a later call on the same
                    // lookup table finds and reuses it instead of adding it again.
                    string? keyForeignTempName = NamingConventions.GetTempColumnName(keyForeign + "_primary", false);
                    // A view cannot take a new column, so it is first turned into a table, but
                    // only when the helper is not there yet.
                    if (await Manager.ViewExists(lookupTable)) // In case of 'View', we have to store 'View' to Table
                    {
                        if (!await Manager.ColumnExists(lookupTable, keyForeignTempName).ConfigureAwait(false))
                        {
                            await ((SqliteManager)Manager).ConvertViewToTable(lookupTable, cancellationToken).ConfigureAwait(false); // SQLite-only method
                        }
                    }

                    if (!await Manager.ColumnExists(lookupTable, keyForeignTempName).ConfigureAwait(false))
                    {
                        // Three steps run in order: add the column, fill it from the cast key,
                        // then index it for the join.
                        await using (SqliteCommand command = (SqliteCommand)Manager.CreateCommand())
                        {
                            command.CommandText = $"ALTER TABLE {Manager.Syntax.GetEscapedName(lookupTable)} " +
                                                  $"ADD COLUMN {Manager.Syntax.GetEscapedName(keyForeignTempName)} TEXT; ";
                            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                        }

                        await using (SqliteCommand command = (SqliteCommand)Manager.CreateCommand())
                        {
                            command.CommandText = $"UPDATE {Manager.Syntax.GetEscapedName(lookupTable)} " +
                                                  $"SET {Manager.Syntax.GetEscapedName(keyForeignTempName)} = CAST({Manager.Syntax.GetEscapedName(keyForeign)} AS {keyPrimaryTypeDynamic ?? "TEXT"}); ";
                            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                        }

                        await using (SqliteCommand command = (SqliteCommand)Manager.CreateCommand())
                        {
                            command.CommandText = $"CREATE INDEX {Manager.Syntax.GetEscapedName("ix_" + lookupTable + "_" + keyForeignTempName)} " +
                                                  $"ON {Manager.Syntax.GetEscapedName(lookupTable)} ({Manager.Syntax.GetEscapedName(keyForeignTempName)}); ";
                            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                        }
                    }

                    // From here on the join uses the helper column in place of the foreign key.
                    keyForeign = keyForeignTempName;
                }

                if (keyPrimaryTypeDynamic == null)
                {
                    // The primary key is cast to keyForeignTypeDynamic, which by now holds either
                    // the foreign key's own type or the type picked above.
                    string? keyPrimaryTempName = NamingConventions.GetTempColumnName(keyPrimary + "_typed", false);
                    if (await Manager.ViewExists(enrichedTableName)) // In case of 'View', we have to store 'View' to Table
                    {
                        if (!await Manager.ColumnExists(enrichedTableName, keyPrimaryTempName).ConfigureAwait(false))
                        {
                            await ((SqliteManager)Manager).ConvertViewToTable(enrichedTableName, cancellationToken).ConfigureAwait(false); // SQLite-only method
                        }
                    }

                    // This alters the input table itself. columnNames was read earlier, so the
                    // helper is not carried into the select.
                    if (!await Manager.ColumnExists(enrichedTableName, keyPrimaryTempName).ConfigureAwait(false))
                    {
                        await using (SqliteCommand command = (SqliteCommand)Manager.CreateCommand())
                        {
                            command.CommandText = $"ALTER TABLE {Manager.Syntax.GetEscapedName(enrichedTableName)} " +
                                                  $"ADD COLUMN {Manager.Syntax.GetEscapedName(keyPrimaryTempName)} TEXT; ";
                            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                        }

                        await using (SqliteCommand command = (SqliteCommand)Manager.CreateCommand())
                        {
                            command.CommandText = $"UPDATE {Manager.Syntax.GetEscapedName(enrichedTableName)} " +
                                                  $"SET {Manager.Syntax.GetEscapedName(keyPrimaryTempName)} = CAST({Manager.Syntax.GetEscapedName(keyPrimary)} AS {keyForeignTypeDynamic}); ";
                            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                        }

                        await using (SqliteCommand command = (SqliteCommand)Manager.CreateCommand())
                        {
                            command.CommandText = $"CREATE INDEX {Manager.Syntax.GetEscapedName("ix_" + enrichedTableName + "_" + keyPrimaryTempName)} " +
                                                  $"ON {Manager.Syntax.GetEscapedName(enrichedTableName)} ({Manager.Syntax.GetEscapedName(keyPrimaryTempName)}); ";
                            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                        }
                    }

                    keyPrimary = keyPrimaryTempName;
                }
            }

            // Both keys are qualified with their tables, with helper names substituted where one
            // was made.
            var left = new SqlColumn(lookupTable, keyForeign).ToString(Manager.Syntax);
            var right = new SqlColumn(enrichedTableName, keyPrimary).ToString(Manager.Syntax);

            query2.Append(left + " = " + right + " ");

            // DISTINCT drops rows that are identical after the join, for example when the lookup
            // holds two rows with the same key and the same value.
            query.WithDistinct(true);

            var selectSql = query.ToString(Manager.Syntax);
            var leftJoinSql = query2?.ToString();
            // The select has no conditions, so the join text appended after it follows its FROM
            // clause.
            var sqlSyntax = new SqlRaw(selectSql + leftJoinSql);

            // This first log shows the select without the join; the next one shows the full
            // statement.
            if (Debugger != null) await Debugger.Log("Enrich::PrepareLookupTable: " + query.ToString(Manager.Syntax).Replace("\r\n", " "), Importance.Trace).ConfigureAwait(false);

            string escapedColumnEnrich = Manager.Syntax.GetEscapedName(EnrichStep.Column);

            if (Debugger != null) await Debugger.Log("Enrich::PrepareLookupTable: " + sqlSyntax.ToString(Manager.Syntax).Replace("\r\n", " "), Importance.Trace).ConfigureAwait(false);

            await Manager.CreateTable(targetTable, sqlSyntax.ToString(Manager.Syntax)).ConfigureAwait(false);

            // Find postprocess queries, like "SELECT * FROM tmp WHERE [Vrstva] IS NOT NULL":
            SqlSelect queryGeneralPost = new SqlSelect();
            // Same column list as the temporary table, with the enrich column included; for
            // example, [id, code] with column city gives [id, code, city].
            foreach (string column in columns)
            {
                queryGeneralPost.SelectColumns.Add(new SqlColumn(targetTable, column).As(column));
            }

            // Rows whose lookup value is NULL, including those with no matching lookup row, stay
            // out of the target. Empty strings are not NULL, so they are copied.
            queryGeneralPost.Conditions.Add(SqlOperands.IsNotNull(EnrichStep.Column));
            queryGeneralPost.From = new SqlName(targetTable);

            // The first join to write creates the target; later joins and the fallback append to
            // it.
            if (!await Manager.ObjectExists(NamingConventions.GetTargetTableName(EnrichStep)))
            {
                await Manager.CreateTable(NamingConventions.GetTargetTableName(EnrichStep), queryGeneralPost.ToString(Manager.Syntax));
            }
            else
            {
                await Manager.InsertInto(NamingConventions.GetTargetTableName(EnrichStep), columns, queryGeneralPost.ToString(Manager.Syntax));
            }

            using (var command = Manager.CreateCommand())
            {
                // The rows just copied to the target leave this table, so only unmatched rows remain.
                // Empty strings become NULL in the remaining rows, so the next lookup's COALESCE
                // and the IS NOT NULL filter treat them as unmatched. This UPDATE runs after the
                // copy to the target, so empty strings already copied there are left as they are.
                command.CommandText = $"DELETE FROM {Manager.Syntax.GetEscapedName(targetTable)} WHERE {escapedColumnEnrich} IS NOT NULL; " +
                                      $"UPDATE {Manager.Syntax.GetEscapedName(targetTable)} SET {escapedColumnEnrich} = nullif({escapedColumnEnrich}, '')";
                if (Debugger != null) await Debugger.Log("Enrich::PrepareLookupTable: " + command.CommandText.Replace("\r\n", " "), Importance.Trace).ConfigureAwait(false);
                command.ExecuteNonQuery();
                // The temporary table now holds only unmatched rows and becomes the next lookup's
                // input.
                return targetTable;
            }
        }

        #endregion

        #region Fallback Lookup

        /// <summary>
        /// Builds the SQL for one column mapping and reports its type through the out parameter,
        /// where an empty type means unknown and callers then leave the schema alone. A target
        /// column name adds an alias. Unknown mapping kinds throw.
        /// </summary>
        protected virtual ISqlToken GenerateQuery(EnrichKey? key, string enrichedTable, IColumnMapping columnMapping, string sourceTableName, string displayNameOfOriginalSourceTable, string? targetColumnName, out EtlColumnDataType type)
        {
            if (columnMapping is SimpleColumnMapping simpleColumnMapping)
            {
                // The type comes from the tracked type of the source column first, then the
                // mapping's DbType, and otherwise stays unknown.
                var columnSchema = SchemaTracker.GetSchema(sourceTableName, simpleColumnMapping.SourceName);
                if (columnSchema?.DataType is { } innerDataType)
                {
                    type = innerDataType;
                }
                else if (columnMapping.DbType != null)
                {
                    type = EtlColumnDataType.FromString(columnMapping.DbType);
                }
                else
                {
                    type = new EtlColumnDataType();
                }

                ISqlTokenConvertibleToAs query = new SqlColumn(sourceTableName, simpleColumnMapping.SourceName);
                // With a key, rows whose primary key is NULL get NULL whatever the expression
                // yields. The SQL, regex and transform branches below wrap their expressions the
                // same way.
                if (key?.Primary != null) query = SqlMethods.Iif(SqlOperands.IsNull(new SqlColumn(enrichedTable, key.Primary)), SqlValues.Null(), query);
                // Compact is applied after the guard, so it wraps the guarded expression.
                if (simpleColumnMapping.CompactValue) query = SqlMethods.Compact(query);

                return string.IsNullOrEmpty(targetColumnName) ? query : query.As(targetColumnName);
            }

            if (columnMapping is SqlColumnMapping sqlColumnMapping)
            {
                type = columnMapping.DbType != null ? EtlColumnDataType.FromString(columnMapping.DbType) : new EtlColumnDataType();

                // Macros are expanded and the result is parenthesised so the expression stays
                // intact inside the guard, Compact and the alias.
                ISqlTokenConvertibleToAs query = new SqlRaw("(" + MacroProcessor.GetExpression(sqlColumnMapping.SqlExpression) + ")");
                if (key?.Primary != null) query = SqlMethods.Iif(SqlOperands.IsNull(new SqlColumn(enrichedTable, key.Primary)), SqlValues.Null(), query);
                if (sqlColumnMapping.CompactValue) query = SqlMethods.Compact(query);

                return string.IsNullOrEmpty(targetColumnName) ? query : query.As(targetColumnName);
            }

            if (columnMapping is RegexpColumnMapping regexpColumnMapping)
            {
                // Without a DbType the result is typed as bool, because the REGEXP operand yields
                // a match test.
                type = regexpColumnMapping.DbType != null ? EtlColumnDataType.FromString(regexpColumnMapping.DbType) : new EtlColumnDataType(typeof(bool));

                ISqlToken query = new SqlOperand(new SqlColumn(sourceTableName, regexpColumnMapping.SourceName), "REGEXP", new SqlValue(regexpColumnMapping.RegularExpression));
                if (key?.Primary != null) query = SqlMethods.Iif(SqlOperands.IsNull(new SqlColumn(enrichedTable, key.Primary)), SqlValues.Null(), query);
                if (regexpColumnMapping.CompactValue) query = SqlMethods.Compact(query);

                return string.IsNullOrEmpty(targetColumnName) ? query : new SqlAs(query, targetColumnName);
            }

            if (columnMapping is TransformColumnMapping transformColumnMapping)
            {
                IValueTransform valueTransform;
                // Each supported transform maps to one value transform; any other value throws.
                switch (transformColumnMapping.Transform)
                {
                    case ColumnMapTransform.Uppercase:
                        valueTransform = new UppercaseValueTransform();
                        break;

                    case ColumnMapTransform.Lowercase:
                        valueTransform = new LowercaseValueTransform();
                        break;

                    case ColumnMapTransform.Length:
                        valueTransform = new LengthValueTransform();
                        break;

                    case ColumnMapTransform.IsNullOrEmpty:
                        valueTransform = new IsNullOrEmptyValueTransform();
                        break;

                    case ColumnMapTransform.IsNotNullOrEmpty:
                        valueTransform = new IsNotNullOrEmptyValueTransform();
                        break;

                    case ColumnMapTransform.Md5:
                        valueTransform = new Md5ValueTransform();
                        break;

                    case ColumnMapTransform.Sha1:
                        valueTransform = new Sha1ValueTransform();
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }

                EtlColumnDataType sourceType;
                // Only Uppercase and Lowercase pass a tracked source type; every other transform
                // starts from an unknown type.
                if (transformColumnMapping.Transform == ColumnMapTransform.Lowercase || transformColumnMapping.Transform == ColumnMapTransform.Uppercase)
                {
                    sourceType = SchemaTracker.GetSchema(sourceTableName, sourceTableName)?.DataType ?? new EtlColumnDataType();
                }
                else
                {
                    sourceType = new EtlColumnDataType();
                }

                // The transform sets the type through the out parameter; a DbType on the mapping
                // then replaces it.
                var query = valueTransform.ConvertToSql(transformColumnMapping.SourceName, sourceTableName, sourceType, out type);

                // The DbType override, the null-key guard and Compact apply whether or not a
                // target column name is given.
                if (transformColumnMapping.DbType != null) type = EtlColumnDataType.FromString(transformColumnMapping.DbType);

                if (key?.Primary != null) query = SqlMethods.Iif(SqlOperands.IsNull(new SqlColumn(enrichedTable, key.Primary)), SqlValues.Null(), query);
                if (transformColumnMapping.CompactValue) query = SqlMethods.Compact(query);

                return string.IsNullOrEmpty(targetColumnName) ? query : new SqlAs(query, targetColumnName);
            }

            if (columnMapping is FixedColumnMapping fixedColumnMapping)
            {
                // The type comes from DbType, else from the runtime type of the value (an int
                // value gives an int type), else it stays unknown.
                if (fixedColumnMapping.DbType != null) type = EtlColumnDataType.FromString(fixedColumnMapping.DbType);
                else if (fixedColumnMapping.Value != null) type = new EtlColumnDataType(fixedColumnMapping.Value.GetType());
                else type = new EtlColumnDataType();

                ISqlToken query;

                // With a full key, the value is given only where the input's primary key equals
                // the lookup's foreign key, and otherwise NULL. Unmatched rows therefore stay NULL
                // and pass on to later lookups.
                if (key != null && key.Foreign != null && key.Primary != null)
                {
                    query = new SqlCase(new SqlWhen(SqlOperands.Equals(new SqlColumn(enrichedTable, key.Primary), new SqlColumn(sourceTableName, key.Foreign)), new SqlValue(fixedColumnMapping.Value).Cast(new SqlType(type))), SqlValues.Null());
                }
                else
                {
                    // With no full key, as for a fallback, every row gets the constant, cast only
                    // when its type is known.
                    query = new SqlValue(fixedColumnMapping.Value);
                    if (type.Type != null) query = new SqlCast(query, new SqlType(type));
                }

                return string.IsNullOrEmpty(targetColumnName) ? query : new SqlAs(query, targetColumnName);
            }

            if (columnMapping is AutoColumnMapping autoColumnMapping)
            {
                // Auto mappings skip the key guard and Compact, and each supported kind sets its
                // own type.
                if (autoColumnMapping.DbType != null) type = EtlColumnDataType.FromString(autoColumnMapping.DbType);
                ISqlToken query;

                switch (autoColumnMapping.Kind)
                {
                    case AutoColumnMappingKind.Number:
                        throw new NotSupportedException();

                    case AutoColumnMappingKind.Guid:
                        type = new EtlColumnDataType(DbType.Guid);
                        query = SqlMethods.NewId();
                        break;

                    case AutoColumnMappingKind.DateTime:
                        type = new EtlColumnDataType(DbType.DateTime2);
                        query = SqlMethods.Now(SqlMethods.DateType.Date | SqlMethods.DateType.Time);
                        break;

                    case AutoColumnMappingKind.Date:
                        type = new EtlColumnDataType(DbType.Date);
                        query = SqlMethods.Now(SqlMethods.DateType.Date);
                        break;

                    case AutoColumnMappingKind.Time:
                        type = new EtlColumnDataType(DbType.Time);
                        query = SqlMethods.Now(SqlMethods.DateType.Time);
                        break;

                    case AutoColumnMappingKind.TableName:
                        type = new EtlColumnDataType(DbType.AnsiString, 255);
                        // The value is the display name from EnrichFromSource, for example "#007"
                        // for step 7, typed as an ANSI string of up to 255 characters.
                        query = new SqlValue(displayNameOfOriginalSourceTable).Cast(new SqlType(type));
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }

                return string.IsNullOrEmpty(targetColumnName) ? query : new SqlAs(query, targetColumnName);
            }

            throw new NotSupportedException("Unsupported data map type");
        }

        #endregion

        /// <summary>
        /// Returns a display name for a source: a step source with ParentStepId 7 gives "#007", a
        /// table source gives its table name, and a multi-table source gives its wildcard. Other
        /// source kinds give null.
        /// </summary>
        private static string EnrichFromSource(Definition.Source.Source source)
        {
            switch (source)
            {
                case StepSource step:
                    return "#" + step.ParentStepId.ToString("D3");

                case TableSource table:
                    return table.TableName;

                case TablesSource tables:
                    return tables.Wildcard;

                default:
                    return null;
            }
        }
    }
}
