/*
 * Creates a deduplicated copy of a step's source table in the database, as a view or a table, by
 * building a SELECT that depends on the strategy type. InvokeAsync first checks that required
 * tables exist and resolves one source table. It then reads the source's columns and splits them
 * into grouping columns and the rest. One of three builders emits the query, and
 * PreferVirtualOutput picks a view or a table. Finally it counts the target's rows, records the
 * target as temporary or persistent and copies the tracked schema from source to target.
 */
using Calsafen.ETL.Lib.Database;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Definition.Steps.Deduplicate.Strategies;
using Calsafen.ETL.Lib.Definition.Steps.Deduplicate;
using Calsafen.ETL.Lib.Definition.Validation;
using Calsafen.ETL.Lib.Etl.Tables;
using Calsafen.ETL.Lib.Etl.Transform.Result;
using Calsafen.ETL.Lib.Exceptions;
using Calsafen.ETL.Lib.Helpers;

namespace Calsafen.ETL.Lib.Etl.Transform.Deduplication
{
    public class SqlServerDeduplicateEtlStepProcessor : IEtlStepProcessor
    {
        private readonly IDatabaseManager _manager;
        private readonly DeduplicateStep _deduplicateStep;
        private readonly INamingConventions _namingConventions;
        private readonly ISchemaTracker _schemaTracker;

        public SqlServerDeduplicateEtlStepProcessor(DeduplicateStep deduplicateStep, IDatabaseManager manager, INamingConventions namingConventions, ISchemaTracker schemaTracker)
        {
            _manager = manager;
            _deduplicateStep = deduplicateStep;
            _namingConventions = namingConventions;
            _schemaTracker = schemaTracker;
        }

        public async Task<StepResult> InvokeAsync(CancellationToken cancellationToken = default)
        {
            // Required tables are checked before any other work, and all missing names go into one
            // validation exception, joined as in "a, b".
            var missingRequiredTables = await new DatabaseTableNamesReader(_manager, _namingConventions).
                GetMissingRequiredTables(_deduplicateStep, cancellationToken).
                ConfigureAwait(false);
            if (missingRequiredTables.Any())
            {
                throw ExceptionGenerator.GenerateValidationException(_deduplicateStep, "Missing required tables.", string.Join(", ", missingRequiredTables));
            }

            var resultBuilder = new StepResultBuilder();

            var reader = new DatabaseTableNamesReader(_manager, _namingConventions);

            // Only the first enumerated source table is used. If none is found, an empty result is
            // returned and no target is created.
            var sourceTableName = TableNamesEnumerator.EnumerateSourceTableNames(_deduplicateStep.Source, _namingConventions, reader, false).FirstOrDefault();
            if (sourceTableName == null)
            {
                return resultBuilder.Build();
            }

            var targetTableName = _namingConventions.GetTargetTableName(_deduplicateStep);
            // The source row count is taken before StepValidator runs, so an invalid step still
            // triggers this count query before it throws.
            resultBuilder.AddExistingSource(sourceTableName, await _manager.CountRows(sourceTableName).ConfigureAwait(false));

            StepValidator.ThrowIfInvalid(_deduplicateStep);

            var sourceColumnNames = await _manager.GetColumnNames(sourceTableName, cancellationToken).ConfigureAwait(false);
            // Column lists keep the source's casing, and only GroupColumns entries that match a
            // real source column end up in the grouping list.
            var columnNames = sourceColumnNames.Select(c => new SqlColumn(c)).ToArray();
            // Example: with GroupColumns ["ID"] and source columns Id, Name, Price, the grouping
            // list is [Id] and the other list is [Name, Price].
            var deduplicateColumnNames = sourceColumnNames.Where(WhereDeduplicateBy).Select(c => new SqlColumn(c)).ToArray();
            var nonDeduplicateColumnNames = sourceColumnNames.Where(WhereNonDeduplicateBy).Select(c => new SqlColumn(c)).ToArray();

            // All keeps every row, None drops every duplicated group, and the four remaining types
            // keep one row per group.
            switch (_deduplicateStep.Strategy.Type)
            {
                case DeduplicationStrategyType.All:
                    await DeduplicateKeepingAllAsync(sourceTableName, targetTableName, columnNames, deduplicateColumnNames, _deduplicateStep.Strategy.Type).ConfigureAwait(false);
                    break;
                case DeduplicationStrategyType.None:
                    await DeduplicateCheckingIfDuplicatedAsync(sourceTableName, targetTableName, deduplicateColumnNames, nonDeduplicateColumnNames).ConfigureAwait(false);
                    break;
                case DeduplicationStrategyType.Random:
                case DeduplicationStrategyType.Any:
                case DeduplicationStrategyType.MaxValue:
                case DeduplicationStrategyType.MinValue:
                    await DeduplicateWithoutStrategyAsync(sourceTableName, targetTableName, columnNames, deduplicateColumnNames, _deduplicateStep.Strategy.Type).ConfigureAwait(false);
                    break;
                default:
                    throw new NotSupportedException();
            }

            // Stays 0 when TableExists reports no object under the target name.
            long rowsCount = 0;
            if (await _manager.TableExists(targetTableName).ConfigureAwait(false))
            {
                rowsCount = await _manager.CountRows(targetTableName).ConfigureAwait(false);
            }

            // A step without a Target gets a temporary output, and one with a Target gets a
            // persistent output.
            if (_deduplicateStep.Target == null)
                resultBuilder.AddTemporaryTable(targetTableName, rowsCount);
            else
                resultBuilder.AddPersistentTable(targetTableName, rowsCount);

            // The output columns keep the source column names, so the source's tracked schema is
            // copied to the target.
            _schemaTracker.CopySchema(sourceTableName, targetTableName);

            return resultBuilder.Build();
        }

        private bool WhereDeduplicateBy(string c)
        {
            return _deduplicateStep.GroupColumns.Contains(c, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Exact complement of WhereDeduplicateBy, so each source column lands in exactly one of
        /// the two lists.
        /// </summary>
        private bool WhereNonDeduplicateBy(string c)
        {
            return !_deduplicateStep.GroupColumns.Contains(c, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies every source row unchanged, with no grouping. The type check allows only the All
        /// strategy.
        /// </summary>
        private async Task DeduplicateKeepingAllAsync(string sourceTable, string targetTable, IEnumerable<SqlColumn> columnNames, IEnumerable<SqlColumn> deduplicateColumnNames, DeduplicationStrategyType strategyType)
        {
            if (strategyType != DeduplicationStrategyType.All)
                throw new NotSupportedException();

            var query = new SqlSelect().WithColumns(columnNames).WithFrom(sourceTable);

            if (_deduplicateStep.PreferVirtualOutput)
                await _manager.CreateView(targetTable, query.ToString(_manager.Syntax)).ConfigureAwait(false);
            else
                await _manager.CreateTable(targetTable, query.ToString(_manager.Syntax)).ConfigureAwait(false);
        }

        /// <summary>
        /// Keeps only key combinations that occur once: HAVING COUNT = 1 drops every repeated
        /// group. For each surviving group, MAX returns that single row's value and is aliased back
        /// to the original column name.
        /// </summary>
        private async Task DeduplicateCheckingIfDuplicatedAsync(string sourceTable, string targetTable, IEnumerable<SqlColumn> deduplicateBy, IEnumerable<SqlColumn> otherColumns)
        {
            // Example: rows (1,a), (1,b) and (2,c) grouped by the first column yield only (2,c).
            var query = new SqlSelect().
                WithColumns(deduplicateBy).
                WithColumns(otherColumns.Select(c => SqlMethods.Max(c).As(c.ColumnName)).Cast<ISqlToken>()).
                WithFrom(sourceTable).
                WithGroup(new SqlList(deduplicateBy.OfType<ISqlToken>())).
                WithHaving(SqlOperands.Equals(SqlMethods.Count(), new SqlValue(1)));

            if (_deduplicateStep.PreferVirtualOutput)
                await _manager.CreateView(targetTable, query.ToString(_manager.Syntax)).ConfigureAwait(false);
            else
                await _manager.CreateTable(targetTable, query.ToString(_manager.Syntax)).ConfigureAwait(false);
        }

        /// <summary>
        /// Numbers the rows inside each group with ROW_NUMBER, ordered by the strategy's
        /// expression, and keeps row number 1 of each group.
        /// </summary>
        private async Task DeduplicateWithoutStrategyAsync(string sourceTable, string targetTable, IEnumerable<SqlColumn> columnNames, IEnumerable<SqlColumn> deduplicateColumnNames, DeduplicationStrategyType strategyType)
        {
            // The helper column name is built from the strategy type, so each strategy gets its
            // own row-number column name.
            var tempColumn = _namingConventions.GetTempColumnName("deduplicate_" + _deduplicateStep.Strategy.Type, false);
            string d;

            switch (strategyType)
            {
                case DeduplicationStrategyType.Random:
                {
                    // The database's own random function gives each row a sort value, so the
                    // row kept in each partition depends on those values rather than on a column.
                    d = _manager.Syntax == Syntax.SqlServer ? "newid()" : "random()";
                    break;
                }
                case DeduplicationStrategyType.Any:
                {
                    // ROW_NUMBER requires an ORDER BY. A constant subquery satisfies it without
                    // fixing any order, so whichever row comes first is kept.
                    d = "(select 0)";
                    break;
                }
                case DeduplicationStrategyType.MaxValue:
                {
                    // The cast requires the strategy object to be a ColumnDeduplicationStrategy.
                    // Descending order gives the largest value row number 1.
                    d = _manager.Syntax.GetEscapedName(((ColumnDeduplicationStrategy)_deduplicateStep.Strategy).ColumnName) + " desc";
                    break;
                }
                case DeduplicationStrategyType.MinValue:
                {
                    // Ascending order gives the smallest value row number 1, so that row is kept.
                    d = _manager.Syntax.GetEscapedName(((ColumnDeduplicationStrategy)_deduplicateStep.Strategy).ColumnName) + " asc";
                    break;
                }
                default: throw new NotSupportedException();
            }

            //https://stackoverflow.com/questions/780290/optimal-way-to-get-one-random-record-per-group-using-tsql
            ISqlToken innerSelect = new SqlSelect().WithColumns(columnNames).WithColumn(new SqlOperand(new SqlMethod("ROW_NUMBER"), "OVER", new SqlRaw("(PARTITION BY " + new SqlList(deduplicateColumnNames.Cast<ISqlToken>()).ToString(_manager.Syntax) + " ORDER BY " + d + ") AS " + new SqlColumn(tempColumn)))).WithFrom(sourceTable);
            // Wraps the numbered select as a derived table whose alias is the helper column's own
            // name, so the outer query can qualify the column as alias.column.
            innerSelect = new SqlRaw("(" + innerSelect.ToString(_manager.Syntax) + ") " + _manager.Syntax.GetEscapedName(tempColumn));

            // The outer select lists only the source columns, so the row-number column is dropped
            // from the output. Example: a group numbered 1, 2, 3 keeps only the row numbered 1.
            innerSelect = new SqlSelect().WithColumns(columnNames).WithFrom(innerSelect).WithCondition(SqlOperands.Equals(new SqlColumn(tempColumn, tempColumn), new SqlValue(1)));

            // The same SELECT text backs either a view, which is re-evaluated on each read, or a
            // materialized table.
            if (_deduplicateStep.PreferVirtualOutput)
                await _manager.CreateView(targetTable, innerSelect.ToString(_manager.Syntax)).ConfigureAwait(false);
            else
                await _manager.CreateTable(targetTable, innerSelect.ToString(_manager.Syntax)).ConfigureAwait(false);
        }
    }
}
