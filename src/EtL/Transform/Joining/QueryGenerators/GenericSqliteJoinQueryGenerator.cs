/*
 * Builds a SQLite SELECT that joins a join step's source tables on the step's join keys. Create
 * checks that joining is possible and lists the source tables. It asks the base class for the
 * selected columns, records their schemas under the target table name, then adds one join per
 * additional table. Key comparisons are wrapped in date() when either side is typed as DateTime.
 */
using Calsafen.ETL.Lib.Database;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Definition.Steps.Aggregation;
using Calsafen.ETL.Lib.Definition.Steps.Joining;
using Calsafen.ETL.Lib.Etl.Debugging;
using Calsafen.ETL.Lib.Etl.Tables;
using Calsafen.ETL.Lib.Helpers;
using Calsafen.ETL.Lib.Types;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Calsafen.ETL.Lib.Etl.Transform.Joining.QueryGenerators;

using Aggregation = Calsafen.ETL.Lib.Definition.Steps.Aggregation.Aggregation;

public class GenericSqliteJoinQueryGenerator : GenericJoinQueryGenerator
{
	private readonly IDatabaseManager _databaseManager;
	private readonly INamingConventions _namingConventions;
	private readonly ISchemaTracker _schemaTracker;

	public GenericSqliteJoinQueryGenerator(JoinStrategy strategy, IDatabaseManager sqlManager, INamingConventions namingConventions, ISchemaTracker schemaTracker, IDebugger? debugger = null)
		: base(strategy, sqlManager, namingConventions, schemaTracker, debugger)
	{
		_databaseManager = sqlManager;
		_namingConventions = namingConventions;
		_schemaTracker = schemaTracker;
	}

	public override async Task<ISqlToken> Create(JoinStep joinStep, CancellationToken cancellationToken)
	{
		// Runs before any table names are read or schemas are changed.
		await AssertJoiningIsPossible(joinStep, _databaseManager, _namingConventions).ConfigureAwait(false);

		string[] sourceTables = TableNamesEnumerator.EnumerateSourceTableNames(joinStep, _namingConventions, new DatabaseTableNamesReader(_databaseManager, _namingConventions)).ToArray();

		// When the step gives no default aggregation, Coalesce is used.
		var joinValuesResult = await GenerateSelectCommandsForJoining(sourceTables, joinStep.JoinKeys, joinStep.ConflictHandling, joinStep.DefaultAggregation ?? new Aggregation(AggregationType.Coalesce), _databaseManager, _namingConventions, _schemaTracker, joinStep.Columns);

		foreach (var changedColumn in joinValuesResult.SelectedColumns)
		{
			// Stores each selected column's schema under the target table name.
			_schemaTracker.SetSchema(_namingConventions.GetTargetTableName(joinStep), changedColumn.Key, changedColumn.Value);
		}

		// The first source table is the FROM base, and every later table joins to it rather than
		// to its predecessor, so at least one source table is needed.
		var createTableCommand = new SqlSelect()
			.WithColumns(joinValuesResult.Columns)
			.WithFrom(sourceTables[0]);

		for (int i = 1; i < sourceTables.Length; i++)
		{
			// A per-iteration copy keeps the lambda bound to this table even if the Select is
			// enumerated later.
			int currentIndex = i;

			ISqlToken allConditionsSql = SqlOperands.And(joinStep.JoinKeys.Select(joinKey =>
			{
				// A missing schema counts as not a date. For example, if the key is DateTime in
				// the base table but text in the other, both sides become date(...).
				bool shouldTreatAsDate = _schemaTracker.GetSchema(sourceTables[currentIndex], joinKey)?.DataType.Type == typeof(System.DateTime)
					|| _schemaTracker.GetSchema(sourceTables[0], joinKey)?.DataType.Type == typeof(System.DateTime);

				ISqlToken leftKey = new SqlColumn(sourceTables[currentIndex], joinKey);
				ISqlToken rightKey = new SqlColumn(sourceTables[0], joinKey);

				if (shouldTreatAsDate)
				{
					leftKey = new SqlMethod("date", leftKey);
					rightKey = new SqlMethod("date", rightKey);
				}

				return SqlOperands.Equals(leftKey, rightKey);
			}).Cast<ISqlToken>());

			// The join keyword comes from the strategy's enum name.
			createTableCommand = createTableCommand.WithJoin(Strategy.ToString(), sourceTables[i], allConditionsSql);
		}

		return createTableCommand;
	}
}
