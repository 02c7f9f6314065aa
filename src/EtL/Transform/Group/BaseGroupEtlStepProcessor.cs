/*
 * Validates that a group step's input tables exist, runs its action, then reports the source and
 * target tables with their row counts. InvokeAsync chooses between deduplication, done here by
 * building one grouped SELECT, and recognition, which subclasses provide through Recognize.
 * Deduplication turns each non-group column into an aggregate expression, records the column
 * schemas with the schema tracker, and writes the result as a view or a table under the step's
 * target name. The step, naming conventions and database manager are shared by both paths.
 */
using Calsafen.ETL.Lib.Database;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Database.SqlServer;
using Calsafen.ETL.Lib.Definition.Steps;
using Calsafen.ETL.Lib.Definition.Steps.Aggregation;
using Calsafen.ETL.Lib.Definition.Steps.Group;
using Calsafen.ETL.Lib.Definition.Steps.Group.Actions;
using Calsafen.ETL.Lib.Etl.Debugging;
using Calsafen.ETL.Lib.Etl.Tables;
using Calsafen.ETL.Lib.Etl.Transform.Result;
using Calsafen.ETL.Lib.Exceptions;
using Calsafen.ETL.Lib.Helpers;

namespace Calsafen.ETL.Lib.Etl.Transform.Group
{
    using Aggregation = Calsafen.ETL.Lib.Definition.Steps.Aggregation.Aggregation;

    /// <summary>
    /// Base processor for group steps; subclasses supply only Recognize, while validation,
    /// deduplication and result reporting live here.
    /// </summary>
    public abstract class BaseGroupEtlStepProcessor : IEtlStepProcessor
    {
        /// <summary>
        /// Used for existence checks, column and row lookups, and for creating the output view or
        /// table.
        /// </summary>
        private readonly IDatabaseManager _manager;
        protected readonly GroupStep Step;
        protected readonly INamingConventions NamingConventions;
        protected readonly ISchemaTracker SchemaTracker;
        protected readonly IDebugger? Debugger;

        protected BaseGroupEtlStepProcessor(GroupStep step, IDatabaseManager manager, INamingConventions context, ISchemaTracker schemaTracker, IDebugger? debugger = null)
        {
            _manager = manager;
            Step = step;
            NamingConventions = context;
            SchemaTracker = schemaTracker;
            Debugger = debugger;
        }

        public async Task<StepResult> InvokeAsync(CancellationToken cancellationToken = default)
        {
            var reader = new DatabaseTableNamesReader(_manager, NamingConventions);

            // The check runs before any action, so a missing input stops the step before anything
            // is written.
            var missingTables =
                await reader.GetMissingRequiredTables(Step, cancellationToken).ConfigureAwait(false);

            var builder = new StepResultBuilder();

            if (missingTables.Any())
                throw ExceptionGenerator.GenerateValidationException(Step, "Missing tables ({0})", string.Join(", ", missingTables));

            // A null action counts as recognition, so recognition is the default, and any other
            // action type is rejected.
            if (Step.Action is DeduplicateGroupAction)
                await Deduplicate(cancellationToken).ConfigureAwait(false);
            else if (Step.Action is null or RecognizeGroupAction)
                await Recognize(cancellationToken).ConfigureAwait(false);
            else
                throw new NotSupportedException();

            // Row counts are read after the action has run, so the result reflects the state after
            // the step.
            foreach (var source in TableNamesEnumerator.EnumerateSourceTableNames(Step, NamingConventions, reader))
            {
                var sourceRows = await _manager.CountRows(source).ConfigureAwait(false);

                builder.AddExistingSource(source, sourceRows);
            }

            var result = NamingConventions.GetTargetTableName(Step);

            if (await _manager.TableExists(result).ConfigureAwait(false))
            {
                var rows = await _manager.CountRows(result).ConfigureAwait(false);

                // A step without a Target writes to a temporary table; with one, the table is
                // reported as persistent, with a row count only if it exists.
                if (Step.Target == null)
                    builder.AddTemporaryTable(result, rows);
                else
                    builder.AddPersistentTable(result, rows);
            }
            else
            {
                if (Step.Target == null)
                    builder.AddTemporaryTable(result);
                else
                    builder.AddPersistentTable(result);
            }

            return builder.Build();
        }

        /// <summary>
        /// Implemented by subclasses; InvokeAsync calls it when the action is null or
        /// RecognizeGroupAction.
        /// </summary>
        protected abstract Task Recognize(CancellationToken cancellationToken = default);

        /// <summary>
        /// Deduplicates the table by grouping.
        /// </summary>
        protected virtual async Task Deduplicate(CancellationToken cancellationToken = default)
        {
            var dedupAction = Step.Action as DeduplicateGroupAction
                              ?? throw new NotSupportedException();

            // The output name comes from the step, and only the first source table is read; with
            // no source table the method returns without creating output.
            var reader = new DatabaseTableNamesReader(_manager, NamingConventions);

            var sourceTableName = NamingConventions.GetTargetTableName(Step);
            var inputTable = TableNamesEnumerator.EnumerateSourceTableNames(Step.Source, NamingConventions, reader).FirstOrDefault();

            if (inputTable is null)
                return;

            var inputColumnNames = await _manager.GetColumnNames(TableNamesEnumerator.EnumerateSourceTableNames(Step.Source, NamingConventions, reader).First(), cancellationToken).ConfigureAwait(false);

            var countColumn = dedupAction.GroupCountColumn;

            // Group columns come first, without duplicates, followed by the other input columns;
            // with input [a,b,c] and GroupColumns [c] the order is [c,a,b].
            IList<string> columns = Step.GroupColumns is not { } || !Step.GroupColumns.Any()
                ? inputColumnNames
                : Step.GroupColumns.Distinct().Concat(inputColumnNames.Except(Step.GroupColumns).Distinct()).ToList();

            // Without group columns every input column is grouped, so the query reduces to a plain
            // distinct over whole rows.
            IList<string> groupColumns = Step.GroupColumns is not { } || !Step.GroupColumns.Any()
                ? inputColumnNames
                : Step.GroupColumns;

            // The name check ignores case and happens before any SQL is built.
            if (!string.IsNullOrEmpty(countColumn) && columns.Any(c => string.Equals(c, countColumn, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"Cannot create a new group count column '{countColumn}', because a column with such name already exists!");

            var statement = new SqlSelect();

            foreach (var column in columns)
            {
                if (groupColumns.Contains(column, StringComparer.OrdinalIgnoreCase))
                {
                    statement.WithColumn(column);
                }
                else
                {
                    // Each column gets its own resolution if one is given, otherwise the action's
                    // default aggregation, otherwise FirstNonNull.
                    var aggregation = dedupAction.ColumnResolution is not null && dedupAction.ColumnResolution.TryGetValue(column, out var aggr)
                        ? aggr : dedupAction.DefaultAggregation ?? new Aggregation(AggregationType.FirstNonNull, null);

                    var name = column;
                    var type = aggregation?.Type ?? dedupAction.DefaultAggregation?.Type ?? AggregationType.FirstNonNull;

                    switch (type)
                    {
                        case AggregationType.Concat:
                        {
                            // Joins all values of the group with the argument as separator, or
                            // with a comma if there is no argument.
                            statement.WithColumn(new SqlMethod("group_concat", new SqlColumn(name), new SqlValue(aggregation?.Argument ?? ",")).As(name));
                            break;
                        }
                        case AggregationType.FirstNonEmpty:
                        {
                            // Null and whitespace-only values become empty strings, so they leave
                            // only empty entries in the concatenation.
                            var trimmedColumn = SqlMethods.Iif(SqlOperands.Equals(SqlMethods.Trim(SqlMethods.Coalesce(new SqlColumn(name), new SqlValue(string.Empty))), new SqlValue("")), new SqlValue(""), new SqlColumn(name));
                            var something = SqlMethods.Char(7);
                            var ltrimmed = new SqlMethod("group_concat", trimmedColumn, something);
                            // Position of the first separator left after the leading separators
                            // are trimmed, or 0 if only one value remains.
                            var length = new SqlMethod("instr", SqlMethods.LeftTrim(ltrimmed, something), something);
                            // A one-row group keeps its value; if everything was empty the result
                            // is NULL; otherwise the first value is taken. For null, " ", "abc",
                            // "def" the string "abc", separator, "def" remains, the separator is
                            // at position 4, and substr(…,1,3) gives "abc".
                            statement.WithColumn(new SqlCase()
                                .Add(new SqlWhen(SqlOperands.Equals(SqlMethods.Count(), new SqlValue(1)), new SqlColumn(name)))
                                .Add(new SqlWhen(SqlOperands.Equals(SqlMethods.LeftTrim(ltrimmed, something), new SqlValue("")), SqlValues.Null()))
                                .Add(new SqlWhen(SqlOperands.Equals(length, new SqlValue(0)), SqlMethods.LeftTrim(ltrimmed, something)))
                                .AddDefault(new SqlMethod("substr", SqlMethods.LeftTrim(ltrimmed, something), new SqlValue(1), SqlOperands.Minus(length, new SqlValue(1)))).As(name));
                            break;
                        }
                        case AggregationType.FirstNonNull:
                        case AggregationType.Coalesce:
                        {
                            // Same string technique as FirstNonEmpty, except that only NULL counts
                            // as empty, so whitespace-only values can be picked.
                            var something = SqlMethods.Char(7);
                            var coalesced = new SqlMethod("group_concat", SqlMethods.Coalesce(new SqlColumn(name), new SqlValue("")), something);
                            statement.WithColumn(new SqlCase()
                                .Add(new SqlWhen(SqlOperands.Equals(SqlMethods.Count(), new SqlValue(1)), _manager.Syntax is SqlServerSyntax ? coalesced : (ISqlToken)new SqlColumn(name)))
                                .Add(new SqlWhen(SqlOperands.Equals(SqlMethods.LeftTrim(coalesced, something), new SqlValue("")), SqlValues.Null()))
                                .Add(new SqlWhen(SqlOperands.Equals(new SqlMethod("instr", SqlMethods.LeftTrim(coalesced, something), something), new SqlValue(0)), SqlMethods.LeftTrim(coalesced, something)))
                                .AddDefault(new SqlMethod("substr", SqlMethods.LeftTrim(coalesced, something), new SqlValue(1), SqlOperands.Minus(new SqlMethod("instr", SqlMethods.LeftTrim(coalesced, something), something), new SqlValue(1)))).As(name)
                                );
                            break;
                        }
                        case AggregationType.Max:
                        {
                            // NULLs become int.MinValue so MAX ignores them; a result equal to
                            // that value means the group had no value and is turned back into
                            // NULL.
                            var coalesced = SqlMethods.Max(SqlMethods.Coalesce(new SqlColumn(name), new SqlValue(int.MinValue)));
                            statement.WithColumn(new SqlCase().Add(new SqlWhen(SqlOperands.Equals(coalesced, new SqlValue(int.MinValue)), SqlValues.Null())).AddDefault(coalesced).As(name));
                            break;
                        }
                        case AggregationType.Avg:
                        {
                            // NULLs count as 0 here, so values 2 and NULL average to 1, not 2.
                            statement.WithColumn(SqlMethods.Avg(SqlMethods.Coalesce(new SqlColumn(name), new SqlValue(0))).As(name));
                            break;
                        }
                        case AggregationType.Sum:
                        {
                            statement.WithColumn(SqlMethods.Sum(SqlMethods.Coalesce(new SqlColumn(name), new SqlValue(0))).As(name));
                            break;
                        }
                        case AggregationType.Min:
                        {
                            // Mirror of Max: NULLs become int.MaxValue, and that result becomes
                            // NULL again.
                            var coalesced = SqlMethods.Min(SqlMethods.Coalesce(new SqlColumn(name), new SqlValue(int.MaxValue)));
                            statement.WithColumn(new SqlCase().Add(new SqlWhen(SqlOperands.Equals(coalesced, new SqlValue(int.MaxValue)), SqlValues.Null())).AddDefault(coalesced).As(name));
                            break;
                        }
                        default:
                            throw new NotSupportedException();
                    }

                    // Each aggregated column takes its schema from the same column of the input
                    // table.
                    SchemaTracker.CopySchema(inputTable, column, sourceTableName, column);
                }
            }

            if (!string.IsNullOrEmpty(countColumn))
            {
                // COUNT(*) of each group is added last and recorded as long in the schema.
                statement.WithColumn(SqlMethods.Count().As(countColumn));
                SchemaTracker.SetSchema(sourceTableName, countColumn, typeof(long));
            }

            statement.WithFrom(inputTable).WithGroup(groupColumns);

            // PreferVirtualOutput makes the grouped query a view instead of materialising it as a
            // table under the same name.
            if (Step.PreferVirtualOutput)
            {
                await _manager.CreateView(sourceTableName, statement.ToString(_manager.Syntax)).ConfigureAwait(false);
            }
            else
            {
                await _manager.CreateTable(sourceTableName, statement.ToString(_manager.Syntax)).ConfigureAwait(false);
            }
        }
    }
}
