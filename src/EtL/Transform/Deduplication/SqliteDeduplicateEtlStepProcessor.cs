/*
 * Removes duplicate rows from a step's target table in SQLite by composing one DELETE statement
 * from SQL builder objects and running it. InvokeAsync checks that the table exists, escapes the
 * configured group columns, optionally cuts the grouping at a date-columns placeholder, nests a
 * MAX subquery inside a ROW_NUMBER projection, and deletes the rows whose group, partition and
 * row-number tuple appears in that projection. The generated SELECT and the deleted count go into
 * the step summary. The class also holds helpers for inserting rows through an IDeduplicator,
 * testing numeric types, and mapping and hashing rows read from a SqliteDataReader.
 */
using Microsoft.Data.Sqlite;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Database.Sqlite;
using Calsafen.ETL.Lib.Definition.Steps.Deduplicate;
using Calsafen.ETL.Lib.Definition.Steps.Deduplicate.Strategies;
using Calsafen.ETL.Lib.Etl.Debugging;
using Calsafen.ETL.Lib.Etl.Transform.Result;

namespace Calsafen.ETL.Lib.Etl.Transform.Deduplication;

public class SqliteDeduplicateEtlStepProcessor : IEtlStepProcessor
{
    private readonly SqliteManager _sqlitemManager;
    private readonly DeduplicateStep _deduplicateStep;
    private readonly INamingConventions _namingConventions;
    private readonly ISchemaTracker _schemaTracker;
    /// <summary>
    /// Optional; it is null when the caller passes no debugger.
    /// </summary>
    private readonly IDebugger? _debugger;

    public SqliteDeduplicateEtlStepProcessor(
        DeduplicateStep deduplicateStep,
        SqliteManager manager,
        INamingConventions namingConventions,
        ISchemaTracker schemaTracker,
        IDebugger? debugger = null)
    {
        _sqlitemManager = manager;
        _deduplicateStep = deduplicateStep;
        _namingConventions = namingConventions;
        _schemaTracker = schemaTracker;
        _debugger = debugger;
    }

    /// <summary>
    /// Builds the deduplication SQL from the step's group columns and strategy, then runs it once
    /// on the manager's default connection. Validation failures come back as an unsuccessful
    /// StepResult rather than as an exception.
    /// </summary>
    public async Task<StepResult> InvokeAsync(CancellationToken cancellationToken = default)
    {
        string targetTableName = _namingConventions.GetTargetTableName(_deduplicateStep);

        var result = new StepResultBuilder(StepType.Deduplicate);

        // A missing table counts as success with zero deletions, so none of the SQL below is built
        // against a table that isn't there.
        if (!_schemaTracker.TableExists(predicate: table => string.Equals(table.Name, targetTableName, StringComparison.OrdinalIgnoreCase)))
        {
            return result
            .WithMessage("nothing to deduplicate")
            .WithIsSuccess(true)
            .WithSummary(new
            {
                RowsDeleted = 0,
                TargetTableName = targetTableName
            })
            .Build();
        }

        // Placeholder entries are dropped and the rest are escaped for SQL. Entries before the
        // first placeholder keep the same index here as in GroupColumns, and the later slicing by
        // placeholderIndex relies on that.
        string[] groupColumns = _deduplicateStep.GroupColumns.Where(w => !w.Equals(Naming.DATE_COLUMNS_GROUP_PLACEHOLDER, StringComparison.OrdinalIgnoreCase))
            .Select(s => _sqlitemManager.Syntax.GetEscapedName(s))
            .ToArray();

        // The list comes from the live table, and the partition column below takes its fourth
        // entry, so the table needs at least four columns.
        var avaliableColumns = await _sqlitemManager.GetColumns(targetTableName, cancellationToken).ConfigureAwait(false);

        // Prepare query for getting last inserted update
        var lastUpdateAlias = "latest";
        var innerQueryAlias = "q";
        SqlColumn[] innerQueryGroupByTokens = groupColumns.Select(c => new SqlColumn(innerQueryAlias, c)).ToArray();
        ISqlToken? innerQueryTokens = groupColumns.Select(c => SqlOperands.Equals(new SqlColumn(innerQueryAlias, c), new SqlColumn(lastUpdateAlias, c))).GetAndSqlOperand();

        // For example, GroupColumns [Id, Region, placeholder, Day] gives placeholderIndex 2 and
        // groupColumns [Id, Region, Day], so the inner GROUP BY shrinks to q.Id, q.Region.
        var placeholderIndex = Array.FindIndex(_deduplicateStep.GroupColumns, c => c.Equals(Naming.DATE_COLUMNS_GROUP_PLACEHOLDER, StringComparison.OrdinalIgnoreCase));
        if (placeholderIndex >= 0)
        {
            innerQueryGroupByTokens = innerQueryGroupByTokens[..placeholderIndex].ToArray();
            var whereTokens = groupColumns
                .Select((groupColumn, index) => (groupColumn, index))
                .Where(w => w.index < placeholderIndex)
                .Select(w => SqlOperands.Equals(new SqlColumn(innerQueryAlias, w.groupColumn), new SqlColumn(lastUpdateAlias, w.groupColumn)))
                .GetAndSqlOperand();
            // When the placeholder is first, whereTokens is null and the join condition is
            // cleared; that case is then rejected further down before any SQL runs.
            innerQueryTokens = whereTokens is null ? null : new SqlAnd(innerQueryTokens!, whereTokens);
        }

        SqlColumn[] deleteFromGroupByTokens = groupColumns.Select(c => new SqlColumn(lastUpdateAlias, c)).ToArray();

        // For the strategy column this yields a date sentinel that any real date beats:
        // DateTime.MinValue under MaxValue and DateTime.MaxValue otherwise. Every other column
        // gets null.
        Func<string, ISqlToken?> convertColumnNameToLowestValueDependingOnStrategyType = (columnName) =>
        {
            // Case insesitive search in target table
            if (string.Equals(columnName, _deduplicateStep.Strategy.Column, StringComparison.OrdinalIgnoreCase))
            {
                return new SqlValue(
                _deduplicateStep.Strategy.Type == DeduplicationStrategyType.MaxValue
                ? DateTime.MinValue
                : DateTime.MaxValue
            );
            }
            return null;
        };

        // Character counterpart of the sentinel: char(7) under MaxValue, otherwise the expression
        // char(255) - char(7).
        Func<string, ISqlToken?> convertCharColumnNameToLowestValueDependingOnStrategyType = (columnName) =>
        {
            // Case insesitive search in target table
            if (string.Equals(columnName, _deduplicateStep.Strategy.Column, StringComparison.OrdinalIgnoreCase))
            {
                return _deduplicateStep.Strategy.Type == DeduplicationStrategyType.MaxValue
                 ? SqlMethods.Char(7)
                 : new SqlOperand(
                SqlMethods.Char(255), "-", SqlMethods.Char(7));
            }
            return null;
        };

        // Numeric counterpart of the sentinel: decimal.MinValue under MaxValue, otherwise
        // decimal.MaxValue.
        Func<string, ISqlToken?> convertNumberColumnNameToLowestValueDependingOnStrategyType = (columnName) =>
        {
            // Case insesitive search in target table
            if (string.Equals(columnName, _deduplicateStep.Strategy.Column, StringComparison.OrdinalIgnoreCase))
            {
                return new SqlValue(_deduplicateStep.Strategy.Type == DeduplicationStrategyType.MaxValue
                ? decimal.MinValue
                : decimal.MaxValue);
            }
            return null;
        };

        // By default, every group column must match between the inner alias and the outer "latest"
        // row. The placeholder branch below narrows this to the columns before the placeholder.
        ISqlToken? innerQueryWhereTokens = groupColumns.SelectNotNull(gc => SqlOperands.Equals(new SqlColumn(innerQueryAlias, gc), new SqlColumn(lastUpdateAlias, gc))).GetAndSqlOperand();

        ISqlToken? deleteFromWhereTokens = groupColumns.SelectNotNull(gc => SqlOperands.Equals(new SqlColumn(targetTableName, gc), new SqlColumn(lastUpdateAlias, gc))).GetAndSqlOperand();

        if (placeholderIndex >= 0)
        {
            var whereGroupColumns = groupColumns.Select((groupColumn, index) => (groupColumn, index)).Where(w => w.index < placeholderIndex).Select(w => w.groupColumn).ToArray();
            // An empty prefix means the placeholder is the first group column, which leaves
            // nothing to correlate on, so the step fails here.
            if (whereGroupColumns.Length <= 0)
            {
                return result
                    .WithMessage("placeholder have to be after group by")
                    .WithIsSuccess(false)
                    .WithSummary(new
                    {
                        PlaceholderIndex = placeholderIndex,
                        GroupColumns = groupColumns
                    })
                    .Build();
            }

            innerQueryWhereTokens = whereGroupColumns.SelectNotNull(gc => SqlOperands.Equals(new SqlColumn(innerQueryAlias, gc), new SqlColumn(lastUpdateAlias, gc))).GetAndSqlOperand();
            deleteFromWhereTokens = whereGroupColumns.SelectNotNull(gc => SqlOperands.Equals(new SqlColumn(targetTableName, gc), new SqlColumn(lastUpdateAlias, gc))).GetAndSqlOperand();
            deleteFromGroupByTokens = deleteFromGroupByTokens[..placeholderIndex];
        }

        // Prepare where tokens
        var firstLastUpdateSelectColumns = groupColumns.Select(gc => new SqlColumn(innerQueryAlias, gc))
                .Concat(
                    avaliableColumns.Select(ac =>
                        convertColumnNameToLowestValueDependingOnStrategyType(ac)
                        ??
                        convertNumberColumnNameToLowestValueDependingOnStrategyType(ac)
                        ??
                        convertCharColumnNameToLowestValueDependingOnStrategyType(ac)))
                .ToArray();

        // The MAX columns are the group columns followed by one entry per table column. In the ??
        // chain the first non-null sentinel wins, and non-strategy columns contribute null.
        var innerSelect = new SqlSelect().From(_namingConventions.GetTargetTableName(_deduplicateStep), innerQueryAlias).SelectMethod(SqlMethodType.Max, firstLastUpdateSelectColumns);
        if (innerQueryWhereTokens is not null)
        {
            innerSelect = innerSelect.Where(innerQueryWhereTokens).GroupBy(innerQueryGroupByTokens).NotNull();
        }
        else
        {
            innerSelect = innerSelect.GroupBy(innerQueryGroupByTokens).NotNull();
        }

        // We have query for max values, we have to join it inside our subqquery
        ISqlToken secondLastUpdateWhereTokens = SqlOperands.Equals(new SqlColumn(innerQueryAlias, _deduplicateStep.Strategy.Column), SqlMethodType.Max, innerSelect);
        // The strategy column must equal the inner query's maximum, ANDed with the group-column
        // join when one exists.
        ISqlToken secondLastUpdateOtherWhereTokens = innerQueryTokens is null ? secondLastUpdateWhereTokens : new SqlAnd(innerQueryTokens, secondLastUpdateWhereTokens);

        // Rows are numbered per group in insert-timestamp order, and the fourth table column is
        // carried along under the partition alias.
        var innerSecondQueryColumns = groupColumns
                .SelectNotNull(gc => new SqlColumn(innerQueryAlias, gc).As(gc))
            // When multiple same records exists as last, our row numbers will flip because we are partitioning by group by columns almost same vlaues in first and second
            // So lets use any column for partition and use any intenrnal values column
            .Prepend(new SqlColumn(innerQueryAlias, avaliableColumns[3]).As(Naming.DEDUPLICATOR_PARTITION_COLUMN))
            .Append(new SqlMethods(SqlMethodType.RowNumber).Over(
                    new SqlMethods(SqlMethodType.OrderBy,
                    new SqlMethods(SqlMethodType.Partition, groupColumns.SelectNotNull(gc => new SqlColumn(innerQueryAlias, gc)).ToArray()),
                        new SqlColumn(innerQueryAlias, Naming.INSERT_TIMESTAMP_COLUMN_NAME))
                )?.As(Naming.ROW_NUMBER_COLUMN));

        // Build second query
        var lastUpdateSelect = new SqlSelect()
            .SelectMethod(innerSecondQueryColumns)
            .From(targetTableName, innerQueryAlias)
            .Where(secondLastUpdateOtherWhereTokens)
            .NotNull();

        // The tuple holds the group columns (truncated at the placeholder when there is one), then
        // the partition value, then the row number, in the same order as the subquery's output.
        var deleteFromSelectColumns = deleteFromGroupByTokens.Append(new SqlColumn(Naming.DEDUPLICATOR_PARTITION_COLUMN)).Append(new SqlColumn(Naming.ROW_NUMBER_COLUMN)).ToArray();

        var subQuery = new SqlSelect().From(lastUpdateSelect, lastUpdateAlias);
        if (deleteFromWhereTokens is not null)
        {
            subQuery = subQuery.Where(deleteFromWhereTokens);
        }

        // Rows of the target table whose tuple is in the subquery are deleted in a single
        // statement.
        var deleteSql = new SqlDelete().DeleteFrom(targetTableName).Where(new SqlTuple(deleteFromSelectColumns).In(subQuery));

        // Runs with no sandbox transaction, so it goes through the manager's own connection, and
        // the returned count is SQLite's affected-row count.
        int deletedRows = await RunSqlCommand(deleteSql.Build(_sqlitemManager.Syntax), cancellationToken).ConfigureAwait(false);

        // The summary reports the row-numbering SELECT, not the DELETE that was executed.
        var latestLastUpdateSelect = lastUpdateSelect.Build(_sqlitemManager.Syntax);

        return result
            .WithIsSuccess(true)
            .WithMessage($"{deletedRows} rows was deleted from target table ")
            .WithSummary(new
            {
                TargetTableName = targetTableName,
                Query = latestLastUpdateSelect,
                RowsDeletedCount = deletedRows
            })
            .Build();
    }

    /// <summary>
    /// Threads the transaction through each insert, so the returned transaction comes from the last
    /// InsertRow call. With no rows, the incoming transaction is returned unchanged, including
    /// null.
    /// </summary>
    private async Task<SqliteSandboxTransaction> InsertRow(IDeduplicator deduplicator, IReadOnlyDictionary<int, IReadOnlyDictionary<string, object?>> rowsToInsert, SqliteSandboxTransaction? transaction = null, CancellationToken cancellationToken = default)
    {
        // The single-row path looks the row up by key 0 and skips the deduplicator, so that row
        // must be stored under key 0.
        if (rowsToInsert.Count == 1)
        {
            transaction = await _sqlitemManager.InsertRow
               (_namingConventions.GetTargetTableName(_deduplicateStep), rowsToInsert[0], transaction: transaction, cancellationToken)
               .ConfigureAwait(false);
        }
        else if (rowsToInsert.Count > 0)
        {
            // Only batches of two or more rows pass through the deduplicator, and it decides which
            // rows survive.
            var deduplicatedRows = deduplicator.Deduplicate(rowsToInsert);

            foreach (var row in deduplicatedRows)
            {
                // Cancellation is checked between rows, so rows already inserted stay in the
                // transaction.
                cancellationToken.ThrowIfCancellationRequested();

                transaction =
                    await _sqlitemManager.InsertRow(
                        _namingConventions.GetTargetTableName(_deduplicateStep),
                        row,
                        transaction: transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        return transaction;
    }

    /// <summary>
    /// Type codes SByte through Decimal cover the integer types, Single, Double and Decimal. For
    /// example, int gives Int32 and returns true, while string, bool, char, DateTime and int?
    /// (whose type code is Object) return false. An enum reports its underlying type's code, so it
    /// counts as numeric.
    /// </summary>
    private static bool IsNumericType(Type type)
    {
        var typeCode = Type.GetTypeCode(type);
        return typeCode >= TypeCode.SByte && typeCode <= TypeCode.Decimal;
    }

    /// <summary>
    /// With a sandbox transaction, the command joins that connection and transaction; otherwise it
    /// opens a connection to the manager's Database. The result is the number of affected rows.
    /// </summary>
    private async Task<int> RunSqlCommand(string sql, CancellationToken cancellationToken, SqliteSandboxTransaction? sandboxTransaction = null)
    {
        SqliteCommand command;
        if (sandboxTransaction is not null)
        {
            command = new SqliteCommand(sql, sandboxTransaction.Connection, sandboxTransaction.Transaction);
        }
        else
        {
            var connection = await _sqlitemManager.GetConnectionAsync(_sqlitemManager.Database, cancellationToken).ConfigureAwait(false);
            command = new SqliteCommand(sql, connection);
        }
        var result = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Caches a column-name-to-ordinal map from the first reader it sees, and later readers are
    /// assumed to have the same column layout.
    /// </summary>
    private class ColumnsMappingSqliteDataReader
    {
        private readonly string[] _groupBy;

        private IDictionary<string, int>? _columns;

        public ColumnsMappingSqliteDataReader(DeduplicateStep deduplicateStep)
        {
            // Uses the raw GroupColumns, placeholder included, so each entry must be a column in
            // the reader or the hash lookup throws.
            _groupBy = deduplicateStep.GroupColumns;
        }

        /// <summary>
        /// Keys are case-insensitive, so when two fields share a name the later field's value wins.
        /// </summary>
        public IReadOnlyDictionary<string, object?> ConvertRow(SqliteDataReader row)
        {
            GetColumnMappingInformations(row);

            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < row.FieldCount; i++)
            {
                values[row.GetName(i)] = row.GetValue(i);
            }

            return values;
        }

        /// <summary>
        /// Folds the group values in order as hash = hash * 23 + valueHash, starting at 17. With
        /// two columns a and b this gives (17 * 23 + h(a)) * 23 + h(b). Overflow wraps under the
        /// default unchecked context, and string hashes differ between processes, so the result is
        /// only comparable within one run.
        /// </summary>
        public int GetGroupByHash(SqliteDataReader row)
        {
            GetColumnMappingInformations(row);

            int hashCode = 17;

            foreach (var column in _groupBy)
            {
                var value = row.GetValue(_columns![column]);

                // Null and DBNull hash like an empty string, so they land in the same bucket as an
                // empty-string value.
                if (value is null || value is DBNull)
                {
                    hashCode = hashCode * 23 + string.Empty.GetHashCode();
                }
                else
                {
                    hashCode = hashCode * 23 + value.GetHashCode();
                }
            }

            return hashCode;
        }

        private void GetColumnMappingInformations(SqliteDataReader row)
        {
            // The map is built only once, on the first call; duplicate column names keep their
            // last ordinal.
            if (_columns is not null)
            {
                return;
            }

            _columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < row.FieldCount; i++)
            {
                _columns[row.GetName(i)] = i;
            }
        }
    }
}
