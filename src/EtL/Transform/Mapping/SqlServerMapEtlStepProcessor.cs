/*
 * Runs one mapping step against SQL Server and reports which tables it read and wrote. It
 * validates the step, stops if any required source table is missing, then records the row count of
 * each source table before the mapping runs. The SQL Server mapping strategy does the actual work
 * on a clone of the step. Afterwards the target table is recorded in the same result builder, as
 * temporary when the step has no Target and as persistent otherwise, with a row count only if the
 * table exists.
 */
using Calsafen.ETL.Lib.Database.Macros;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.SqlServer;
using Calsafen.ETL.Lib.Definition.Steps.Mapping;
using Calsafen.ETL.Lib.Definition.Validation;
using Calsafen.ETL.Lib.Etl.Debugging;
using Calsafen.ETL.Lib.Etl.Tables;
using Calsafen.ETL.Lib.Etl.Transform.Mapping.Strategies;
using Calsafen.ETL.Lib.Etl.Transform.Result;
using Calsafen.ETL.Lib.Exceptions;
using Calsafen.ETL.Lib.Helpers;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Calsafen.ETL.Lib.Etl.Transform.Mapping
{
	public class SqlServerMapEtlStepProcessor : IEtlStepProcessor
	{
		private readonly SqlServerManager _manager;
		private readonly MapStep _mapStep;
		private readonly ISqlMacroProcessor _macroProcessor;
		private readonly INamingConventions _context;
		private readonly ISchemaTracker _schemaTracker;
		private readonly IDebugger _debugger;

		public SqlServerMapEtlStepProcessor(
			MapStep mapStep,
			SqlServerManager manager,
			ISqlMacroProcessor macroProcessor,
			INamingConventions context,
			ISchemaTracker schemaTracker,
			IDebugger debugger)
		{
			_manager = manager;
			_mapStep = mapStep;
			_macroProcessor = macroProcessor;
			_context = context;
			_schemaTracker = schemaTracker;
			_debugger = debugger;
		}

		public async Task<StepResult> InvokeAsync(CancellationToken cancellationToken = default)
		{
			// Validation runs before any database access, so an invalid step fails without
			// querying the server.
			StepValidator.ThrowIfInvalid(_mapStep);

			var stepBuilder = new StepResultBuilder();
			var dbTableReader = new DatabaseTableNamesReader(_manager, _context);
			var missingTables = await dbTableReader.GetMissingRequiredTables(_mapStep, cancellationToken).ConfigureAwait(false);

			// All missing names are joined into one message, e.g. "a, b", so the caller sees every
			// absent source at once rather than one per run.
			if (missingTables.Any())
				throw ExceptionGenerator.GenerateValidationException(_mapStep, "Source table(s) do not exist : {0}", string.Join(", ", missingTables));

			// The strategy works on this clone, while the untouched _mapStep is used below to name
			// the target and decide its kind.
			var stepClone = _mapStep.Clone();
			var sourceTableNames = TableNamesEnumerator.EnumerateSourceTableNames(_mapStep, _context, dbTableReader, false);

			// Counts are taken here, before the strategy runs, so they reflect the sources as they
			// were when the step started.
			foreach (var tableName in sourceTableNames)
			{
				var count = await _manager.CountRows(tableName).ConfigureAwait(false);
				stepBuilder
					.AddExistingSource(tableName, count);
			}

			var strategy = new SqlServerMapEtlStrategy(_context, _schemaTracker, _macroProcessor, _manager, _debugger);
			await strategy.Handle(stepClone, cancellationToken).ConfigureAwait(false);

			var targetTable = _context.GetTargetTableName(_mapStep);

			// The target may not exist after the strategy finishes, so its row count is read only
			// when TableExists confirms it.
			if (await _manager.TableExists(targetTable).ConfigureAwait(false))
			{
				var targetCount = await _manager.CountRows(targetTable).ConfigureAwait(false);
				if (_mapStep.Target == null)
					stepBuilder.AddTemporaryTable(targetTable, targetCount);
				else stepBuilder.AddPersistentTable(targetTable, targetCount);
			}
			else
			{
				// With no table to count, the target is still listed, just without a row count.
				if (_mapStep.Target == null)
					stepBuilder.AddTemporaryTable(targetTable);
				else stepBuilder.AddPersistentTable(targetTable);
			}

			return stepBuilder.Build();
		}
	}
}
