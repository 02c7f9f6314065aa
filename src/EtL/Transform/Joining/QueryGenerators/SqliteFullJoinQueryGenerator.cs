/*
 * Builds one query that full-outer-joins every existing table of a join step. Each pair of tables
 * is joined as a UNION ALL of an inner join and two one-sided joins. Create first checks that each
 * table has every join key. It then records the target column types in the schema tracker and
 * folds the source tables pairwise. Every intermediate result becomes a temporary view that takes
 * the place of the two tables it merged, both as the next left side and inside custom resolution
 * orders. The final pair's query is returned and depends on those views, so CleanupAsync, which
 * drops them, must run only after that query has been used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Calsafen.ETL.Lib.Database;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps;
using Calsafen.ETL.Lib.Definition.Steps.Aggregation;
using Calsafen.ETL.Lib.Definition.Steps.Joining;
using Calsafen.ETL.Lib.Etl.Tables;
using Calsafen.ETL.Lib.Etl.Transform.Aggregation;
using Calsafen.ETL.Lib.Exceptions;
using Calsafen.ETL.Lib.Helpers;
using Calsafen.ETL.Lib.Types;

namespace Calsafen.ETL.Lib.Etl.Transform.Joining.QueryGenerators;

public class SqliteFullJoinQueryGenerator : JoinQueryGenerator
{
    private readonly IDatabaseManager _sqlManager;
    private readonly INamingConventions _namingConventions;
    private readonly ISchemaTracker _schemaTracker;

    /// <summary>
    /// Names of the temporary views created by Create, compared case-insensitively. The set keeps
    /// growing across calls and is never cleared, so CleanupAsync checks each name again every time
    /// it runs.
    /// </summary>
    private readonly HashSet<string> _cleanupTables;

    public SqliteFullJoinQueryGenerator(
        IDatabaseManager sqlManager,
        INamingConventions namingConventions,
        ISchemaTracker schemaTracker)
    {
        _cleanupTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        
        _sqlManager = sqlManager;
        _namingConventions = namingConventions;
        _schemaTracker = schemaTracker;
    }

    public override async Task<ISqlToken> Create(
        JoinStep joinStep,
        CancellationToken cancellationToken)
    {
        // Validation runs before any view is created or any schema is set, so a table missing a
        // join key fails without side effects.
        await ValidateJoinStep(joinStep, cancellationToken).ConfigureAwait(false);
        
        TableNamesReader tableNamesReader = new DatabaseTableNamesReader(_sqlManager, _namingConventions);
        var referencedTableNames = await tableNamesReader
            .GetReferencedTableNames(joinStep, TableNamesReader.Mode.OnlyExisting, cancellationToken)
            .ConfigureAwait(false);

        // With exactly two tables the folding loop below runs once and returns straight away;
        // fewer tables cannot be joined.
        if (referencedTableNames.Length < 2)
        {
            throw new NotSupportedException("A full join requires at least two existing tables.");
        }

        // The order of this list sets the folding order: its first entry is the initial left side,
        // and each later entry is joined onto the accumulated result.
        var sourceTableNames = TableNamesEnumerator.EnumerateSourceTableNames(
            joinStep, _namingConventions, tableNamesReader, false).ToList();
        
        // A missing conflict handling becomes an empty one. The resolved value is looked up per
        // column below, and its resolution orders are rewritten in place during folding.
        var conflictHandling = await (joinStep.ConflictHandling ?? new JoinConflictHandling())
            .AsResolved(tableNamesReader, _namingConventions);
        
        var table1 = sourceTableNames[0];
        
        var targetTable = _namingConventions.GetTargetTableName(joinStep);
        // Join keys come first, de-duplicated with case-sensitive comparison; other columns are
        // then added only if no entry matches ignoring case. Example: keys [Id], tables A(Id,
        // Name) and B(ID, Name, Age) give Id, Name, Age.
        var columns = new List<string>(joinStep.JoinKeys.Distinct(StringComparer.Ordinal));
        if (joinStep.Columns != null)
        {
            foreach (var column in joinStep.Columns)
            {
                if (!columns.Contains(column, StringComparer.OrdinalIgnoreCase))
                {
                    columns.Add(column);
                }
            }
        }
        else
        {
            foreach (var table in sourceTableNames)
            {
                var tableColumns = await _sqlManager
                    .GetColumnNames(table, cancellationToken).ConfigureAwait(false);
                
                foreach (var column in tableColumns)
                {
                    if (!columns.Contains(column, StringComparer.OrdinalIgnoreCase))
                    {
                        columns.Add(column);
                    }
                }
            }
        }
        
        // For each output column except the hash column, the type comes from the first source
        // table whose schema knows the column, and a per-column aggregation overrides the step's
        // default.
        foreach (var column in columns.Except(new [] { ETLMetaColumns.PkHash }, StringComparer.OrdinalIgnoreCase))
        {
            var columnDataType = sourceTableNames.Select(s => _schemaTracker.GetSchema(s, column)?.DataType).FirstOrDefault(dt => dt.HasValue);
            var aggregationType = conflictHandling?[column]?.Aggregation?.Type ?? joinStep.DefaultAggregation?.Type;
            
            if (aggregationType != null)
            {
                switch (aggregationType)
                {
                    case AggregationType.Concat:
                        columnDataType = new EtlColumnDataType(typeof(string));
                        _schemaTracker.SetSchema(targetTable, column, columnDataType.Value);
                        break;
                    case AggregationType.Coalesce:
                    case AggregationType.Min:
                    case AggregationType.Max:
                        // Without a known source type nothing is recorded for this column, and
                        // continue moves straight to the next column.
                        if (!columnDataType.HasValue)
                        {
                            continue;
                        }
                        _schemaTracker.SetSchema(targetTable, column, columnDataType.Value);
                        break;
                    // An average is recorded as double whatever the source type.
                    case AggregationType.Avg:
                        columnDataType = new EtlColumnDataType(typeof(double));
                        _schemaTracker.SetSchema(targetTable, column, columnDataType.Value);
                        break;
                    case AggregationType.Sum:
                        // A numeric source type is kept; an unknown or non-numeric one becomes
                        // long. Example: a summed int column stays int, a summed string column is
                        // recorded as long.
                        if (columnDataType == null || !IsNumberType(columnDataType.Value.Type))
                        {
                            columnDataType = new EtlColumnDataType(typeof(long));
                        }
                        _schemaTracker.SetSchema(targetTable, column, columnDataType.Value);
                        break;
                    // Every other aggregation type, and no aggregation at all below, keeps the
                    // source type when one is known.
                    default:
                        if (columnDataType != null)
                        {
                            _schemaTracker.SetSchema(targetTable, column, columnDataType.Value);
                        }
                        break;
                }
            }
            else
            {
                if (columnDataType != null)
                {
                    _schemaTracker.SetSchema(targetTable, column, columnDataType.Value);
                }
            }
        }

        // Example with tables A, B, C: at i=1, A and B are joined into view V; at i=2, V and C are
        // joined, and that query is returned.
        for (var i = 1; i < sourceTableNames.Count; i++)
        {
            var table2 = sourceTableNames[i];
            
            var query = await GenerateFullJoinQuery(table1, table2, joinStep.JoinKeys,
                conflictHandling, joinStep.DefaultAggregation, joinStep.Columns).ConfigureAwait(false); 

            if (i + 1 < sourceTableNames.Count)
            {
                var temporaryTableName = _namingConventions.GetTempTableName(nameof(SqliteFullJoinQueryGenerator), true);
                
                // The view is registered for cleanup right after creation, so CleanupAsync can
                // drop it even if a later step throws.
                await _sqlManager.CreateView(temporaryTableName, 
                    query.ToString(_sqlManager.Syntax));
                _cleanupTables.Add(temporaryTableName);
                
                // Resolution orders that named table1 or table2 must now name the view, because
                // those tables no longer appear in later joins.
                foreach (var column in conflictHandling.GetKeys())
                {
                    var resolution = conflictHandling[column];
                    if (resolution.CustomResolutionOrder == null)
                    {
                        continue;
                    }

                    // Entries must be TableSource at this point, otherwise the cast throws. A
                    // table that is not listed yields index -1.
                    var order = resolution.CustomResolutionOrder.Cast<TableSource>().ToList();
                    var idx1 = order.IndexOf(order.FirstOrDefault(w => w.TableName.Equals(table1, StringComparison.OrdinalIgnoreCase)));
                    var idx2 = order.IndexOf(order.FirstOrDefault(w => w.TableName.Equals(table2, StringComparison.OrdinalIgnoreCase)));

                    if (idx1 != -1 || idx2 != -1)
                    {
                        if (idx1 == -1)
                        {
                            order[idx2] = new TableSource(temporaryTableName);
                        }
                        else if (idx2 == -1)
                        {
                            order[idx1] = new TableSource(temporaryTableName);
                        }
                        else
                        {
                            // When both tables are listed, the view takes the earlier slot and the
                            // later slot is removed. Example: order [B, X, A] with table1=A and
                            // table2=B gives indices 2 and 0, so the result is [V, X]. Equal
                            // indices mean one entry matched both names.
                            var minIdx = Math.Min(idx1, idx2);
                            var maxIdx = Math.Max(idx1, idx2); 
                            
                            if (minIdx == maxIdx)
                            {
                                order[minIdx] = new TableSource(temporaryTableName);
                            }
                            else
                            {
                                order[minIdx] = new TableSource(temporaryTableName);
                                order.RemoveAt(maxIdx);
                            }
                        }

                        resolution.CustomResolutionOrder = order.ToArray();
                    }
                }

                // The view becomes the left side of the next pair.
                table1 = temporaryTableName;
            }
            else
            {
                return query;
            }
        }

        // Reached only when the source list has fewer than two entries, because the loop otherwise
        // returns on its last pass.
        throw new InvalidOperationException();
    }

    /// <summary>
    /// Drops every view this instance created, after the base cleanup. The existence check skips
    /// views that are already gone, for example after an earlier call.
    /// </summary>
    public override async Task CleanupAsync()
    {
        await base.CleanupAsync();
        
        foreach (var tableName in _cleanupTables)
        {
            if (await _sqlManager.ObjectExists(tableName))
            {
                await _sqlManager.RemoveObject(tableName).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Only tables that exist are checked. Join keys are matched ignoring case, and the first table
    /// missing any key raises a validation exception that names it.
    /// </summary>
    private async Task ValidateJoinStep(
        JoinStep joinStep,
        CancellationToken cancellationToken = default)
    {
        var tableNamesReader = new DatabaseTableNamesReader(_sqlManager, _namingConventions);
        var tableNames = await tableNamesReader
            .GetReferencedTableNames(joinStep, TableNamesReader.Mode.OnlyExisting, cancellationToken)
            .ConfigureAwait(false);

        foreach (var tableName in tableNames)
        {
            var tableColumns = await _sqlManager
                .GetColumnNames(tableName, cancellationToken).ConfigureAwait(false);

            if (!joinStep.JoinKeys.All(joinKey => tableColumns.Contains(joinKey, StringComparer.OrdinalIgnoreCase)))
            {
                throw ExceptionGenerator.GenerateValidationException(joinStep,
                    "Table '" + tableName + "' does not contain all join keys.", Array.Empty<object>());
            }
        }
    }

    /// <summary>
    /// Returns three selects with the same column order: q1 for matched rows with merged values, q2
    /// for rows found only in table1, and q3 for rows found only in table2.
    /// </summary>
    private async Task<ISqlToken> GenerateFullJoinQuery(
        string table1,
        string table2,
        string[] joinKeys,
        JoinConflictHandling conflictHandling = null,
        Definition.Steps.Aggregation.Aggregation defaultAggregation = null,
        string[] columns = null)
    {
        var table1Columns = await _sqlManager.GetColumnNames(table1).ConfigureAwait(false);
        var table2Columns = await _sqlManager.GetColumnNames(table2).ConfigureAwait(false);
        
        if (columns == null)
        {
            // Without an explicit list, the columns are those of both tables minus the hash
            // column. Union and Distinct compare case-sensitively here, while the hash column is
            // removed ignoring case.
            columns = table1Columns.Union(table2Columns).Except(new [] { ETLMetaColumns.PkHash }, StringComparer.OrdinalIgnoreCase)
                .Distinct().ToArray();
        }
        
        // Each side is wrapped in a select that adds the constant _Fm marker, aliased as its table
        // so the columns keep their table names. The marker is what q2 and q3 test to find
        // unmatched rows.
        ISqlToken left = new SqlRaw("(" + new SqlSelect().WithFrom(table1).WithAllColumns().WithColumn(new SqlValue(1).As("_Fm")).ToString(_sqlManager.Syntax) + ") AS " + new SqlName(table1).ToString(_sqlManager.Syntax));
        ISqlToken right = new SqlRaw("(" + new SqlSelect().WithFrom(table2).WithAllColumns().WithColumn(new SqlValue(2).As("_Fm")).ToString(_sqlManager.Syntax) + ") AS " + new SqlName(table2).ToString(_sqlManager.Syntax));

        // Join keys are emitted separately, so they are removed from the value columns. The
        // default comparer is case-sensitive, so only keys written with the same case are removed.
        columns = columns.Except(joinKeys).ToArray();

        var equals = new List<ISqlToken>();
        foreach (var key in joinKeys)
        {
            ISqlToken left2 = new SqlColumn(table1, key);
            ISqlToken right2 = new SqlColumn(table2, key);

            // If either side is tracked as DateTime, both sides are passed through SQLite's
            // DATETIME so that both values are compared in the same normalized text form.
            if (_schemaTracker.GetSchema(table1, key)?.DataType.Type == typeof(DateTime) || _schemaTracker.GetSchema(table2, key)?.DataType.Type == typeof(DateTime))
            {
                left2 = new SqlMethod("DATETIME", left2);
                right2 = new SqlMethod("DATETIME", right2);
            }
            
            equals.Add(SqlOperands.Equals(left2, right2));
        }
        
        var q1 = new SqlSelect().WithFrom(left).WithJoin("INNER", right, SqlOperands.And(equals));
        // The _Fm marker of the right side is NULL only when the left join found no match, which a
        // data column could not show reliably because its values may be NULL.
        var q2 = new SqlSelect().WithFrom(left).WithJoin("LEFT", right, SqlOperands.And(equals)).WithCondition(SqlOperands.IsNull(new SqlColumn(table2, "_Fm")));
        var q3 = new SqlSelect().WithFrom(right).WithJoin("LEFT", left, SqlOperands.And(equals)).WithCondition(SqlOperands.IsNull(new SqlColumn(table1, "_Fm")));

        foreach (var joinKey in joinKeys)
        {
            q1.WithColumn(new SqlColumn(table1, joinKey));
            q2.WithColumn(new SqlColumn(table1, joinKey));
            // In q3 the table1 side is all NULL, so the keys must be read from table2.
            q3.WithColumn(new SqlColumn(table2, joinKey));
        }

        foreach (var column in columns)
        {
            // Only a column present in both tables needs conflict resolution; without a configured
            // one, the step default or FirstNonNull is used.
            if (table1Columns.Contains(column, StringComparer.OrdinalIgnoreCase) && table2Columns.Contains(column, StringComparer.OrdinalIgnoreCase))
            {
                var aggregationConflictResolution = conflictHandling?[column];
                if (aggregationConflictResolution == null)
                {
                    aggregationConflictResolution = new JoinResolution();
                    aggregationConflictResolution.Aggregation = defaultAggregation ?? new Definition.Steps.Aggregation.Aggregation(AggregationType.FirstNonNull, null);
                }
                
                TableNamesReader reader = new DatabaseTableNamesReader(_sqlManager, _namingConventions);

                IAggregationQueryGenerator aggregationGenerator;
                switch (aggregationConflictResolution?.Aggregation?.Type)
                {
                    case AggregationType.Concat:
                        aggregationGenerator = new ConcatenateAggregationQueryGenerator(reader, _schemaTracker, _namingConventions, aggregationConflictResolution.Aggregation?.Argument);
                        break;
                    case AggregationType.Coalesce:
                    case AggregationType.FirstNonNull:
                        aggregationGenerator = new CoalesceAggregationQueryGenerator(reader, _schemaTracker, _namingConventions, false);
                        break;
                    case AggregationType.FirstNonEmpty:
                        aggregationGenerator = new CoalesceAggregationQueryGenerator(reader, _schemaTracker, _namingConventions, true);
                        break;
                    case AggregationType.Max:
                        aggregationGenerator = new MaxAggregationQueryGenerator(reader, _schemaTracker, _namingConventions);
                        break;
                    case AggregationType.Avg:
                        aggregationGenerator = new AverageAggregationQueryGenerator(reader, _schemaTracker, _namingConventions);
                        break;
                    case AggregationType.Sum:
                        aggregationGenerator = new SumAggregationQueryGenerator(reader, _schemaTracker, _namingConventions);
                        break;
                    case AggregationType.Min:
                        aggregationGenerator = new MinAggregationQueryGenerator(reader, _schemaTracker, _namingConventions);
                        break;
                    // Any aggregation type not listed above, including a null type, is rejected
                    // here rather than producing a query.
                    default:
                        throw new NotSupportedException("The aggregation type is not supported.");
                }
               
                var aggregationSourceTableReader = new DatabaseTableNamesReader(_sqlManager, _namingConventions);

                var sources = new List<Definition.Source.Source>();
                // Wildcard sources are expanded into the tables they currently match, in the order
                // the reader returns them; other sources are kept as given.
                if (aggregationConflictResolution.CustomResolutionOrder != null)
                {
                    foreach (var source in aggregationConflictResolution.CustomResolutionOrder)
                    {
                        if (source is TablesSource w)
                        {
                            foreach (var resolvedTable in await aggregationSourceTableReader.FindTables(w.Wildcard))
                            {
                                sources.Add(new TableSource(resolvedTable));
                            }
                        }
                        else
                        {
                            sources.Add(source);
                        }
                    }
                }

                // Aggregation applies only to q1, because in q2 and q3 only one side carries
                // values.
                q1.WithColumn(aggregationGenerator.GenerateSqlQuery(column, [table1, table2], sources));
            }
            else if (table1Columns.Contains(column, StringComparer.OrdinalIgnoreCase))
            {
                q1.WithColumn(new SqlColumn(table1, column).As(column));
            }
            else if (table2Columns.Contains(column, StringComparer.OrdinalIgnoreCase))
            {
                q1.WithColumn(new SqlColumn(table2, column).As(column));
            }
            else
            {
                // This case arises only with an explicit column list that names a column neither
                // table has.
                q1.WithColumn(SqlValues.Null().As(column));
            }
        }

        // q2 and q3 add their columns in the same order as q1, because UNION ALL matches columns
        // by position.
        foreach (var col in columns)
        {
            if (table1Columns.Contains(col, StringComparer.OrdinalIgnoreCase))
            {
                q2.WithColumn(new SqlColumn(table1, col));
            }
            else
            {
                q2.WithColumn(SqlValues.Null().As(col));
            }

            if (table2Columns.Contains(col, StringComparer.OrdinalIgnoreCase))
            {
                q3.WithColumn(new SqlColumn(table2, col));
            }
            else
            {
                q3.WithColumn(SqlValues.Null().As(col));
            }
        }

        return SqlOperands.UnionAll(q1, q2, q3);
    }

    /// <summary>
    /// Uses the type code of the type, so a nullable type such as int? maps to Object and counts as
    /// not numeric.
    /// </summary>
    private static bool IsNumberType(Type t)
    {
        if (t == null)
        {
            throw new ArgumentNullException(nameof(t));
        }

        var tc = Type.GetTypeCode(t);
        switch (tc)
        {
            case TypeCode.Byte:
            case TypeCode.SByte:
            case TypeCode.Int16:
            case TypeCode.UInt16:
            case TypeCode.Int32:
            case TypeCode.UInt32:
            case TypeCode.Int64:
            case TypeCode.UInt64:
            case TypeCode.Decimal:
            case TypeCode.Double:
            case TypeCode.Single:
                return true;
            default:
                return false;
        }
    }
}
