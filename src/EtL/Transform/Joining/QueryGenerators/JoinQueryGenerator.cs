/*
 * Builds the SQL select list used to join several source tables and validates that a join can run.
 * AssertJoiningIsPossible checks each source table for the join keys before generation.
 * GenerateSelectCommandsForJoining maps every column to the tables that hold it and then emits
 * select items in three passes: join keys, columns shared by several tables, and columns found in
 * one table. Shared columns are merged through an aggregation generator chosen per column, and the
 * data types that aggregation implies are returned alongside the list. Disposal of either kind
 * routes to CleanupAsync and swallows its exceptions.
 */
using Calsafen.ETL.Lib.Database;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps.Aggregation;
using Calsafen.ETL.Lib.Definition.Steps.Joining;
using Calsafen.ETL.Lib.Etl.Tables;
using Calsafen.ETL.Lib.Etl.Transform.Aggregation;
using Calsafen.ETL.Lib.Exceptions;
using Calsafen.ETL.Lib.Helpers;
using Calsafen.ETL.Lib.Types;

namespace Calsafen.ETL.Lib.Etl.Transform.Joining.QueryGenerators;

using Aggregation = Calsafen.ETL.Lib.Definition.Steps.Aggregation.Aggregation;

public abstract class JoinQueryGenerator : IDisposable, IAsyncDisposable
{
	/// <summary>
	/// Derived generators turn a join step into the full SQL token; the static helpers below are
	/// their shared building blocks.
	/// </summary>
	public abstract Task<ISqlToken> Create(JoinStep joinStep, CancellationToken cancellationToken);

	/// <summary>
	/// Async method for custom cleanup logic in derived classes
	/// </summary>
	public virtual Task CleanupAsync()
	{
		// Default implementation does nothing - override in derived classes if needed
		return Task.CompletedTask;
	}

	void IDisposable.Dispose()
	{
		// Synchronous disposal calls the async version synchronously
		try
		{
			// Blocks on the async cleanup so that using-statements without await still run derived
			// cleanup logic.
			CleanupAsync().GetAwaiter().GetResult();
		}
		catch
		{
			// Ignore disposal exceptions
		}
	}

	/// <summary>
	/// Asynchronous disposal method
	/// </summary>
	async ValueTask IAsyncDisposable.DisposeAsync()
	{
		try
		{
			await CleanupAsync();
		}
		catch
		{
			// Ignore disposal exceptions
		}
	}

	protected static async Task AssertJoiningIsPossible(JoinStep joinStep, IDatabaseManager databaseManager, INamingConventions namingConventions)
	{
		// validate join keys
		TableNamesReader tableNamesReader = new DatabaseTableNamesReader(databaseManager, namingConventions);

		// The enumerator is driven by hand so each table can be awaited in turn; the finally block
		// disposes it even when validation throws.
		IEnumerator<string> tableEnumerator = TableNamesEnumerator.EnumerateSourceTableNames(joinStep, namingConventions, tableNamesReader, false).GetEnumerator();
		try
		{
			while (tableEnumerator.MoveNext())
			{
				string sourceTableName = tableEnumerator.Current;

				string[] tableColumns = await databaseManager.GetColumnNames(sourceTableName).ConfigureAwait(false);

				// Key names are matched case-insensitively, so a key "Id" is satisfied by a column
				// "ID".
				if (!joinStep.JoinKeys.All(jk => tableColumns.Contains(jk, StringComparer.OrdinalIgnoreCase)))
				{
					throw ExceptionGenerator.GenerateValidationException(joinStep, $"{sourceTableName} does not have all the necessary join keys");
				}

				if (tableColumns.Length == 0)
				{
					throw ExceptionGenerator.GenerateValidationException(joinStep, "{sourceTable.WildColumnName} has 0 rows");
				}
			}
		}
		finally
		{
			tableEnumerator.Dispose();
		}
	}

	protected static async Task<(SqlList Columns, Dictionary<string, EtlColumnDataType> SelectedColumns)> GenerateSelectCommandsForJoining(IEnumerable<string> allSourceTables, IEnumerable<string> joinKeys, JoinConflictHandling conflictHandling, Aggregation defaultAggregationFallback, IDatabaseManager databaseManager, INamingConventions namingConventions, ISchemaTracker schemaTracker, string[]? selectedColumns = null)
	{
		// Holds data types only for the columns whose type the aggregation step sets or infers;
		// plain pass-through columns are not recorded here.
		Dictionary<string, EtlColumnDataType> columns = new(StringComparer.OrdinalIgnoreCase);

		// Maps each column name to the set of tables containing it; both levels ignore case, so
		// "Name" in table A and "NAME" in table B share one entry.
		Dictionary<string, HashSet<string>> tableColumnsValue = new(StringComparer.OrdinalIgnoreCase);

		SchemaConflictResolver schemaConflictResolver = new(schemaTracker);

		// find out all the columns and in which table they exist
		foreach (string sourceTable in allSourceTables)
		{
			string[] allColumns = await databaseManager.GetColumnNames(sourceTable);

			foreach (string columnName in allColumns)
			{
				// The set is created on first sight of a column, so later tables just add
				// themselves to it.
				if (!tableColumnsValue.TryGetValue(columnName, out HashSet<string>? columnExistsIn))
				{
					columnExistsIn = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
					tableColumnsValue[columnName] = columnExistsIn;
				}

				tableColumnsValue[columnName].Add(sourceTable);
			}
		}

		// Drops the entry keyed by Constants.DebugTableName, so a column of that name never
		// reaches the select list.
		tableColumnsValue.Remove(Constants.DebugTableName);

		// With a column selection, only the keys and the selected columns are kept.
		if (selectedColumns != null)
		{
			// ToArray snapshots the keys first, because removing from the dictionary while
			// enumerating its Keys would throw.
			foreach (string column in tableColumnsValue.Keys.Except(joinKeys.Concat(selectedColumns), StringComparer.OrdinalIgnoreCase).ToArray())
			{
				tableColumnsValue.Remove(column);
			}
		}

		SqlList sqlList = new();

		// first part key in all tables
		foreach (string columnWithSingleKeyMatch in tableColumnsValue.Select(o => o.Key).Intersect(joinKeys, StringComparer.OrdinalIgnoreCase))
		{
			HashSet<string> existIn = tableColumnsValue[columnWithSingleKeyMatch];

			if (existIn.Count == 1)
			{
				sqlList.Add(new SqlColumn(existIn.First(), columnWithSingleKeyMatch).As(columnWithSingleKeyMatch));
			}
			else
			{
				sqlList.Add(SqlMethods.Coalesce(existIn.Select(t => new SqlColumn(t, columnWithSingleKeyMatch))
						.Cast<ISqlToken>())
					.As(columnWithSingleKeyMatch));
			}
		}

		// keys exists in more tables than join base
		foreach (string tableColumn in tableColumnsValue.Where(o => o.Value.Count > 1).Select(o => o.Key).Except(joinKeys, StringComparer.OrdinalIgnoreCase))
		{
			string[] aggregateFrom = tableColumnsValue[tableColumn].ToArray();

			if (aggregateFrom.Length == 1)
			{
				sqlList.Add(new SqlColumn(aggregateFrom.First(), tableColumn).As(tableColumn));

				continue;
			}

			// The indexer yields null when no resolution is configured for the column; the
			// fallback uses the step's default aggregation, else FirstNonNull.
			JoinResolution tableColumnConflictHandling = conflictHandling[tableColumn] ?? new JoinResolution
			{
				Aggregation = defaultAggregationFallback ?? new Aggregation(AggregationType.FirstNonNull)
			};

			IAggregationQueryGenerator aggregationQueryGenerator;
			TableNamesReader tableNamesReader = new DatabaseTableNamesReader(databaseManager, namingConventions);

			// The column's type is resolved from the schemas of the contributing tables before the
			// switch, which may then override it.
			if (!columns.ContainsKey(tableColumn))
			{
				EtlDataColumn? fromColumn = schemaConflictResolver.GetSchema(aggregateFrom, tableColumn);

				if (fromColumn != null)
				{
					columns[tableColumn] = fromColumn.DataType;
				}
			}

			// Example: no per-column aggregation and a null default gives FirstNonNull, which uses
			// the non-empty-insensitive coalesce generator.
			switch (tableColumnConflictHandling.Aggregation?.Type ?? defaultAggregationFallback?.Type ?? AggregationType.FirstNonNull)
			{
				case AggregationType.Concat:
					aggregationQueryGenerator = new ConcatenateAggregationQueryGenerator(tableNamesReader, schemaTracker, namingConventions, tableColumnConflictHandling.Aggregation?.Argument);
					if (!columns.ContainsKey(tableColumn) || columns[tableColumn].Type != typeof(string))
					{
						// Concatenation produces text, so the column type is forced to string
						// unless it already is one.
						columns[tableColumn] = new EtlColumnDataType(typeof(string));
					}
					break;
				case AggregationType.FirstNonNull:
				case AggregationType.Coalesce:
					aggregationQueryGenerator = new CoalesceAggregationQueryGenerator(tableNamesReader, schemaTracker, namingConventions, false);
					break;
				case AggregationType.FirstNonEmpty:
					aggregationQueryGenerator = new CoalesceAggregationQueryGenerator(tableNamesReader, schemaTracker, namingConventions, true);
					break;
				case AggregationType.Max:
					aggregationQueryGenerator = new MaxAggregationQueryGenerator(tableNamesReader, schemaTracker, namingConventions);
					break;
				case AggregationType.Avg:
					aggregationQueryGenerator = new AverageAggregationQueryGenerator(tableNamesReader, schemaTracker, namingConventions);
					// Averages are always typed as double, replacing any inferred type.
					columns[tableColumn] = new EtlColumnDataType(typeof(double));
					break;
				case AggregationType.Sum:
					aggregationQueryGenerator = new SumAggregationQueryGenerator(tableNamesReader, schemaTracker, namingConventions);
					if (!columns.ContainsKey(tableColumn))
					{
						EtlDataColumn? fromColumn = schemaConflictResolver.GetSchema(aggregateFrom, tableColumn);

						if (fromColumn != null)
						{
							columns[tableColumn] = fromColumn.DataType;
						}
					}
					// When no schema could be resolved for a summed column, it falls back to
					// double.
					if (!columns.ContainsKey(tableColumn))
					{
						columns[tableColumn] = new EtlColumnDataType(typeof(double));
					}
					break;
				case AggregationType.Min:
					aggregationQueryGenerator = new MinAggregationQueryGenerator(tableNamesReader, schemaTracker, namingConventions);
					break;
				default:
					throw new NotImplementedException();
			}

			List<Source> sources = [];

			TableNamesReader tableNamesReader2 = new DatabaseTableNamesReader(databaseManager, namingConventions);

			// A custom order lets the aggregation prefer sources in a given sequence; without one
			// the list stays empty.
			if (tableColumnConflictHandling.CustomResolutionOrder != null)
			{
				foreach (Source source in tableColumnConflictHandling.CustomResolutionOrder!)
				{
					if (source is TablesSource tablesSource)
					{
						// A wildcard source is expanded to one TableSource per matching table
						// name, keeping its place in the order.
						foreach (string result in tableNamesReader2.FindTables(tablesSource.Wildcard).Result)
						{
							sources.Add(new TableSource(result));
						}
					}
					else
					{
						sources.Add(source);
					}
				}
			}

			sqlList.Add(aggregationQueryGenerator.GenerateSqlQuery(tableColumn, aggregateFrom, sources));
		}

		// key does not exist in join base
		foreach (string tableColumn in tableColumnsValue.Where(o => o.Value.Count == 1).Select(o => o.Key))
		{
			string fromTableName = tableColumnsValue[tableColumn].First();

			sqlList.Add(new SqlColumn(fromTableName, tableColumn).As(tableColumn));
		}

		// The second item carries only the types gathered during aggregation, keyed
		// case-insensitively.
		return (sqlList, columns);
	}
}
