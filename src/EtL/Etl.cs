using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Calsafen.ETL.Lib.Adapters;
using Calsafen.ETL.Lib.Database.Macros;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.Sqlite;
using Calsafen.ETL.Lib.Definition;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps;
using Calsafen.ETL.Lib.Definition.Target;
using Calsafen.ETL.Lib.Etl.Cleanup;
using Calsafen.ETL.Lib.Etl.Debugging;
using Calsafen.ETL.Lib.Etl.Graph;
using Calsafen.ETL.Lib.Etl.Transform.Result;

namespace Calsafen.ETL.Lib.Etl
{
	/// <summary>
	/// <para>Represents an ETL process which gets initialized by the <see cref="EtlDefinition"/> object.</para>
	/// <para>Use one of the <see cref="Extract(IDataReaderAdapter)"/> methods to initialize an internal temporary database with source data.</para>
	/// <para>Use one of the <see cref="Transform"/> methods to perform basic transformation.</para>
	/// <para>Use one of the <see cref="Load(IDataWriterAdapter, bool)"/> methods to get the transformed data.</para>
	/// <para>Implements the <see cref="IDisposable" /> interface, be sure to dispose of when you're finished working with an ongoing instance.</para>
	/// </summary>
	public partial class Etl : IDisposable, IAsyncDisposable
	{
		/// <summary>
		/// Gets the path to the temporary database file that is loaded during the <see cref="Extract(IDataReaderAdapter)"/> method execution.
		/// </summary>
		/// <returns>Temporary Sqlite database file location.</returns>
		/// <remarks>
		/// <para>
		/// Note: If the file doesn't currently exist at the specified location, a following Extract operation has to be performed to create in order to work.
		/// </para>
		/// <para>
		/// You can use this method to query the temporary database after the <see cref="Load(IDataWriterAdapter, bool)">Load</see> operation is finished
		/// if the desired save behavior is <see cref="EtlSettings.EtlCleanupMode.None"/>.
		/// </para>
		/// </remarks>
		/// 
		public string GetTempDatabasePath()
		{
			// The path is computed once per instance and reused, so Extract, Load and Dispose all
			// refer to the same file.
			if (tmpDbPath != null)
				return tmpDbPath! /* Already checked above */;

			// The directory is also cached. The configured temporary directory takes precedence
			// over the system temp path.
			tmpDir ??= EtlSettings.TemporaryDirectory ?? Path.GetTempPath();

			int i = 0;
			// This picks the first name that doesn't exist yet. The first try has no suffix, and
			// later tries append -1, -2 and so on. For example, if "CalsafenEtl_<stamp>.db" exists,
			// the next candidate is "CalsafenEtl_<stamp>-1.db". The timestamp is read again on
			// every iteration, so a retry may also get a new second.
			while (tmpDbPath == null || File.Exists(tmpDbPath))
			{
				i++;
				tmpDbPath = tmpDbPath != null
#pragma warning disable CS8604 // Cannot be null because obviously it's not a first loop iteration
					? Path.Combine(tmpDir, $"CalsafenEtl_{DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss")}-{i}.db")
#pragma warning restore CS8604
					: Path.Combine(tmpDir, $"CalsafenEtl_{DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss")}.db");
			}
			return tmpDbPath;
		}

		protected readonly ISqlMacroProcessor SqlMacroProcessor = new SqliteSqlMacroProcessor();

		protected readonly IStepGraphResolver GraphResolver = new StepGraphResolver();

		private SqliteManager? _tmpSqliteManager;
		private string? tmpDbPath;
		private readonly INamingConventions NamingConventions;
		private readonly EtlDefinition etlDefinition;
		private IDisposable? _debuggerLogWatcher;
		private string? tmpDir;
		private ISchemaTracker schemaTracker;


		/// <summary>
		/// Initializes a new instance of the <see cref="Etl"/> class with the specified the <paramref name="etlDefinition"/>.
		/// </summary>
		/// <param name="etlDefinition">Set of <see cref="Steps"/> determining the flow of the ETL.</param>
		/// <exception cref="EtlException">Thrown when there's an error while expanding the step definitions.</exception>
		public Etl(EtlDefinition etlDefinition)
			: this(etlDefinition, null, TreeShakingMode.DiscardStepsWithoutOutput) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="Etl"/> class with the specified the <paramref name="etlDefinition"/>.
		/// </summary>
		/// <param name="etlDefinition">Set of <see cref="Steps"/> determining the flow of the ETL.</param>
		/// <param name="debugger">An implementation of the <see cref="IDebugger"/> interface for debugging and progress managing purposes.</param>
		/// <exception cref="EtlException">Thrown when there's an error while expanding the step definitions.</exception>
		public Etl(EtlDefinition etlDefinition, IDebugger? debugger)
			: this(etlDefinition, debugger, TreeShakingMode.DiscardStepsWithoutOutput) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="Etl"/> class with the specified the <paramref name="etlDefinition"/>.
		/// </summary>
		/// <param name="etlDefinition">Set of <see cref="IStep"/> determining the flow of the ETL.</param>
		/// <param name="treeShaking">Determines whether to discard unused steps or not.</param>
		/// <exception cref="EtlException">Thrown when there's an error while expanding the step definitions.</exception>
		public Etl(EtlDefinition etlDefinition, TreeShakingMode treeShaking)
			: this(etlDefinition, null, treeShaking) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="Etl"/> class with the specified the <paramref name="etlDefinition"/>.
		/// </summary>
		/// <param name="etlDefinition">Set of <see cref="Steps"/> determining the flow of the ETL.</param>
		/// <param name="debugger">An implementation of the <see cref="IDebugger"/> interface for debugging and progress managing purposes.</param>
		/// <param name="treeShaking">Determines whether to discard unused steps or not.</param>
		/// <exception cref="EtlException">Thrown when there's an error while expanding the step definitions.</exception>
		public Etl(EtlDefinition etlDefinition, IDebugger? debugger, TreeShakingMode treeShaking)
		{
			Debugger = debugger;
			// Steps are expanded before tree shaking so that shaking works on the final step set,
			// including generated steps.
			this.etlDefinition = new StepExpander(etlDefinition).Expand();

			if (treeShaking == TreeShakingMode.DiscardStepsWithoutOutput)
			{
				EtlDefinition shaked = TreeShaking.TreeShakerFactory.CreateStandard(this.etlDefinition).TreeShake();
				// The count is compared with the original, unexpanded definition. The logged
				// difference is therefore expanded-minus-shaken only when expansion added no
				// steps.
				if (shaked.Steps.Count != etlDefinition.Steps.Count)
				{
					// The constructor can't await, so the debugger log is blocked on
					// synchronously.
					debugger?.Log("\t" + (etlDefinition.Steps.Count - shaked.Steps.Count) + " unused steps removed.").GetAwaiter().GetResult();
					etlDefinition = shaked;
				}
				else
					debugger?.Log("\tNo unused steps found.").GetAwaiter().GetResult();

				this.etlDefinition = shaked;
			}

			// Naming conventions are built from the definition parameter, which may have been
			// replaced by the shaken definition above.
			NamingConventions = new DefaultNamingConventions(etlDefinition);
		}


		/// <summary>
		/// Gets or sets the <see cref="IDebugger"/> implementation.
		/// Can be changed to different debugger at any time. Should be set before any ETL method is executed.
		/// </summary>
		/// 
		public IDebugger? Debugger { get; private set; }


		/// <summary>
		/// This is a no-op when no debugger is attached. All progress text in this class goes
		/// through here.
		/// </summary>
		private async Task LogAsync(string log, Importance importanceLevel = Importance.Information)
		{
			if (Debugger != null)
				await Debugger.Log(log, importanceLevel).ConfigureAwait(false);

			return;
		}


		/// <summary>
		/// <para>Loads the transformed data from the internal database file using the implementation of the <see cref="IDataWriterAdapter"/> interface to write the result to selected output(s).</para>
		/// <para>If the <paramref name="includeVerboseTables"/> parameter is set to <see langword="true"/>, all auxiliary and bridge tables will be loaded as well.</para>
		/// </summary>
		/// <param name="dataWriter">Implementation of the <see cref="IDataWriterAdapter"/> interface.</param>
		/// <param name="includeVerboseTables">Whether to pass also auxiliary and bridge tables to the <paramref name="dataWriter"/> or not.</param>
		public void Load(IDataWriterAdapter dataWriter, bool includeVerboseTables = false)
		{
			try
			{
				// Synchronous wrappers unwrap AggregateException so callers see the original
				// exception type.
				LoadAsync(dataWriter, includeVerboseTables).GetAwaiter().GetResult();
			}
			catch (AggregateException ae)
			{
				throw ae.Flatten().GetBaseException();
			}
		}

		/// <summary>
		/// <para>Loads the transformed data from the internal database file using the implementation of the <see cref="IDataWriterAdapter"/> interface to write the result to selected output(s).</para>
		/// <para>If the <paramref name="includeVerboseTables"/> parameter is set to <see langword="true"/>, all auxiliary and bridge tables will be loaded as well.</para>
		/// </summary>
		/// <param name="dataWriter">Implementation of the <see cref="IDataWriterAdapter"/> interface.</param>
		/// <param name="cancellationToken">Optional token to cancel asynchronous operation.</param>
		/// <returns>The task object representing the asynchronous operation.</returns>
		public Task LoadAsync(IDataWriterAdapter dataWriter, CancellationToken cancellationToken)
			=> LoadAsync(dataWriter, false, cancellationToken);

#if KEPT_OUT // written against a reader/writer API the tree does not have; the routed body below runs EtlCore.RunInternalAsync
		/// <summary>
		/// <para>Loads the transformed data from the internal database file using the implementation of the <see cref="IDataWriterAdapter"/> interface to write the result to selected output(s).</para>
		/// <para>If the <paramref name="includeVerboseTables"/> parameter is set to <see langword="true"/>, all auxiliary and bridge tables will be loaded as well.</para>
		/// </summary>
		/// <param name="dataWriter">Implementation of the <see cref="IDataWriterAdapter"/> interface.</param>
		/// <param name="includeVerboseTables">Whether to pass also auxiliary and bridge tables to the <paramref name="dataWriter"/> or not.</param>
		/// <param name="cancellationToken">Optional token to cancel asynchronous operation.</param>
		/// <returns>The task object representing the asynchronous operation.</returns>
		public async Task LoadAsync(IDataWriterAdapter dataWriter, bool includeVerboseTables = false, CancellationToken cancellationToken = default)
		{
			await LogAsync("Writing output...").ConfigureAwait(false);

			if (dataWriter == null)
				throw new ArgumentException("Parameter has to be set.", nameof(dataWriter));

			// Interactive row reading is rejected because the writer receives all tables in one
			// InitializeDataLoad call.
			if (dataWriter.QuerySequentialSupport == RowReadingMode.Interactive)
				throw new InvalidOperationException("Data loading in the interactive mode is not supported by the ETL API.");

			HashSet<string>? tableNames = null;
			List<TableTargetEx>? loadedTargets = null;
			// When tableNames stays null, every table in the internal database is handed to the
			// writer, including auxiliary and bridge tables.
			if (!includeVerboseTables)
			{
				// Only load Dimension and Fact tables and filter the rest

				tableNames = new (etlDefinition.Steps.OfType<ITargetStep>().Where(t => !string.IsNullOrEmpty(t.Target?.TableName)).Select(t => t.Target!.TableName), StringComparer.Ordinal);
				// If several target steps share a table name, TryAdd keeps the first step's target
				// settings.
				var targets = new Dictionary<string, TableTarget>(StringComparer.Ordinal);
				foreach (var tableTarget in etlDefinition.Steps.OfType<ITargetStep>()
					.Where(t => !string.IsNullOrEmpty(t.Target?.TableName))
					.Select(t => t.Target!))
					targets.TryAdd(tableTarget.TableName!, tableTarget);

				loadedTargets = new List<TableTargetEx>(tableNames.Count);

				// The loop bound is re-read on every pass. Surrogate-key lookup tables added
				// inside the loop are visited too, and they become plain TableTargetEx entries
				// unless they are also configured targets.
				for (int i = 0; i < tableNames.Count; i++)
				{
					string sourceTableName = tableNames.ElementAt(i);

					if (targets.TryGetValue(sourceTableName, out var target))
					{
						loadedTargets.Add(new TableTargetEx(target));
						// An empty string is added when there is no lookup table. This keeps the
						// call uniform, and the empty entry is removed after the loop.
						tableNames.Add(loadedTargets.Last().SurrogateKeyLookup?.TableName ?? "");
					}
					else
						loadedTargets.Add(new TableTargetEx(sourceTableName));
				}

				// This removes the empty placeholder so it never reaches the writer as a table
				// name.
				tableNames.Remove("");
			}

			// The cleanup object applies the configured internal-database cleanup mode. It is only
			// triggered here if the load is cancelled.
			EtlDatabaseCleanup cleanup = new(_tmpSqliteManager!, etlDefinition.Settings.CleanupModeInternalDatabase);
			// The writer is disposed as soon as InitializeDataLoad finishes or throws, so it can't
			// be reused after Load.
			using (cancellationToken.Register(() => cleanup.Cleanup(false)))
			using (dataWriter)
				await dataWriter.InitializeDataLoad(loadedTargets ?? _tmpSqliteManager!.GetTableNames().Select(t => new TableTargetEx(t)).ToList(), cancellationToken).ConfigureAwait(false);

			await LogAsync("Done.", Importance.Success).ConfigureAwait(false);
			return;
		}
#else
		/// <summary>
		/// Writes every target of the transformed definition to <paramref name="dataWriter"/>.
		/// </summary>
		public async Task LoadAsync(IDataWriterAdapter dataWriter, bool includeVerboseTables = false, CancellationToken cancellationToken = default)
		{
			await LogAsync("Writing output...").ConfigureAwait(false);

			if (dataWriter == null)
				throw new ArgumentException("Parameter has to be set.", nameof(dataWriter));

			this.dataWriter = dataWriter;
			await RunInternalAsync(dataWriter, includeVerboseTables, cancellationToken).ConfigureAwait(false);

			await LogAsync("Done.", Importance.Success).ConfigureAwait(false);
		}
#endif


		/// <summary>
		/// Loads the data from the data source and performs initial data extraction and transformation.
		/// </summary>
		/// <param name="dataReader">Implementation of the <see cref="IDataReaderAdapter"/> interface.</param>
		public void Extract(IDataReaderAdapter dataReader)
			=> Extract(dataReader, 0);

		/// <summary>
		/// Loads the data from the data source and performs initial data extraction and transformation.
		/// </summary>
		/// <param name="dataReader">Implementation of the <see cref="IDataReaderAdapter" /> interface.</param>
		/// <param name="maxSourceRowsPerTable">The maximum number of rows to read per table.</param>
		public void Extract(IDataReaderAdapter dataReader, int maxSourceRowsPerTable)
		{
			try
			{
				ExtractAsync(dataReader, maxSourceRowsPerTable, new CancellationToken()).GetAwaiter().GetResult();
			}
			catch (AggregateException ae)
			{
				throw ae.Flatten().GetBaseException();
			}
		}

		/// <summary>
		/// Asynchronously loads the data from the data source and performs initial data extraction and transformation.
		/// </summary>
		/// <param name="dataReader">Implementation of the <see cref="IDataReaderAdapter"/> interface.</param>
		/// <param name="cancellationToken">Optional token to cancel asynchronous operation.</param>
		/// <returns>The task object representing the asynchronous operation.</returns>
		public Task ExtractAsync(IDataReaderAdapter dataReader, CancellationToken cancellationToken = default)
			=> ExtractAsync(dataReader, 0, cancellationToken);

#if KEPT_OUT // written against a reader API the tree does not have; the routed body below runs ProcessDataReader (Etl.ProcessDataReader.cs)
		/// <summary>
		/// Asynchronously loads the data from the data source and performs initial data extraction and transformation.
		/// </summary>
		/// <param name="dataReader">Implementation of the <see cref="IDataReaderAdapter" /> interface.</param>
		/// <param name="maxSourceRowsPerTable">The maximum number of rows to read per table.</param>
		/// <param name="cancellationToken">Optional token to cancel asynchronous operation.</param>
		/// <returns>The task object representing the asynchronous operation.</returns>
		public async Task ExtractAsync(IDataReaderAdapter dataReader, int maxSourceRowsPerTable, CancellationToken cancellationToken = default)
		{
			// Extraction needs a reader that can re-read rows. Interactive and forward-only
			// readers are refused before anything is created.
			if (dataReader.QuerySequentialSupport == RowReadingMode.Interactive)
				throw new ArgumentException($"The {nameof(RowReadingMode)} of the {nameof(IDataReaderAdapter)} implementation has to be set to another value than {RowReadingMode.Interactive}.");

			if (dataReader.ForwardOnly)
				throw new ArgumentException($"The {nameof(RowReadingMode)} of the {nameof(IDataReaderAdapter)} implementation can't be forward-only.");

			if (Debugger != null)
			{
				Debugger.GetTransformationStarted();
				// The log subscription is kept until TransformAsync finishes and disposes it. If
				// Transform is never called, Dispose releases it.
				_debuggerLogWatcher = EtlEvent.Log.Subscribe(n => Debugger.Log(n));
			}

			if (dataReader.SourceConnectionSettings != null)
				await LogAsync($"Connecting to data source {dataReader.SourceConnectionSettings.Target} ({dataReader.SourceConnectionSettings.Type})...", Importance.Debug).ConfigureAwait(false);

			// Get list of raw tables and column definitions

			var tasks = new List<Task<TableDefinition>>();
			foreach (var sourceTable in dataReader.ResultTableNames!)
			{
				// Square brackets are stripped only at the ends, so a name like "[db].[t]" keeps
				// its inner brackets.
				string sanitizedSourceTable = sourceTable.TrimStart('[').TrimEnd(']'); // In case SQL source data are MySQL
				// A result table matches when any string property value of a source step equals
				// its name, ignoring case. The match does not depend on which property holds it.
				var matchingSourceStep = etlDefinition.Steps.OfType<ISourceStep>().Where(s => s.Source.Properties?.Values?.OfType<string>()?.Any(x => string.Equals(x, sanitizedSourceTable, StringComparison.OrdinalIgnoreCase)) == true);
				if (!matchingSourceStep.Any())
				{
					await LogAsync($"No matching source step was found for the result table '{sourceTable}' and will be loaded as a verbose table.", Importance.Warning).ConfigureAwait(false);
					// Unmatched tables are not read at all; only a warning is logged.
					continue;
				}

				// Table descriptions are started together and awaited later in one Task.WhenAll. A
				// row limit of 0 is what the parameterless overloads pass.
				tasks.Add(dataReader.GetTableDescriptionAsync(sourceTable, maxSourceRowsPerTable, cancellationToken));
				await LogAsync($"Extracting raw data from the table {sourceTable}...").ConfigureAwait(false);
			}

			// Create an internal database

			await LogAsync("Creating internal database...").ConfigureAwait(false);

			string temporaryDatabasePath = GetTempDatabasePath();

			// A new manager and schema tracker are created only when the file is missing. A second
			// Extract on an existing file appends to the existing database.
			if (!File.Exists(tmpDbPath))
			{
				_tmpSqliteManager?.Dispose();
				_tmpSqliteManager = new SqliteManager(temporaryDatabasePath);
#pragma warning disable CS0618 // Type or member is obsolete
				schemaTracker = new SchemaTracker(_tmpSqliteManager);
#pragma warning restore CS0618 // Type or member is obsolete
			}

			// Create raw source tables and insert the data to them
			foreach (var sourceTableDefinition in await Task.WhenAll(tasks).ConfigureAwait(false))
			{
				// Some source implementations return a definition that already owns its table.
				// Only the data table is ensured for those, and no rows are inserted here.
				if (sourceTableDefinition is TargetTableDefinition targetTableDef)
				{
					// Source step implementation created the table for us
					targetTableDef.EnsureDataTable(_tmpSqliteManager!.Connection);
					continue;
				}

				// Raw tables are created before their rows are added. Both use the shared internal
				// database connection.
				_tmpSqliteManager!.EnsureTable(sourceTableDefinition.Table, sourceTableDefinition.Columns, true);
				_tmpSqliteManager.AddRange(sourceTableDefinition, false);
			}
		}
#else
		/// <summary>
		/// Copies the referenced source tables into the temporary database.
		/// </summary>
		public Task ExtractAsync(IDataReaderAdapter dataReader, int maxSourceRowsPerTable, CancellationToken cancellationToken = default)
			=> ProcessDataReader(dataReader, maxSourceRowsPerTable, cancellationToken);
#endif


#if KEPT_OUT // written against an API the tree does not have; the routed body below runs RunAsyncDryRun (Etl.CleanUpAndDryRun.cs)
		/// <summary>
		/// Extracts, transforms and loads the data from the tables requested by the set of step IDs determined by the <paramref name="stepIds"/> parameter.
		/// </summary>
		/// <param name="dataReader">Implementation of the <see cref="IDataReaderAdapter"/> interface.</param>
		/// <param name="stepIds">List of step IDs which tables should be returned.</param>
		/// <param name="outputTablePrefix">Optional common prefix that will be added to all output/loaded tables that match the <paramref name="stepIds"/> parameter.</param>
		/// <param name="cancellationToken">Optional cancellation token that determines whether to cancel pending asynchronous operations though the playground extraction might get finished canceled.</param>
		/// <returns>The task object representing the asynchronous operation.</returns>
		/// <exception cref="EtlConfigurationException">Thrown when there's an input error in the passed parameters.</exception>
		/// <remarks>This API always uses consistent naming conventions, page size of 100, <see cref="EtlSettings.EtlCleanupMode.All">cleanup mode</see> and a <see cref="NamingConvention.OneToOne"> naming convention</see>.</remarks>
		/// 
		public async Task DryRunAsync(IDataReaderAdapter dataReader, IEnumerable<int> stepIds, string? outputTablePrefix = null, CancellationToken cancellationToken = default)
		{
			if (dataReader == null)
				throw new EtlConfigurationException($"{nameof(dataReader)} parameter can't be null.");
			if (dataReader.SourceConnectionSettings == null)
				throw new EtlConfigurationException($"{nameof(dataReader)} parameter must specify the source connection.");

			// Validation happens before any temporary database is created. An empty or negative ID
			// list never touches the source.
			if (stepIds?.Any() != true)
				throw new EtlConfigurationException($"{nameof(stepIds)} parameter can't be empty.");
			if (stepIds.Any(s => s < 0))
				throw new EtlConfigurationException($"{nameof(stepIds)} can't contain negative values.");

			// Every requested ID must exist in the expanded and shaken definition. The first
			// missing one is reported.
			if (stepIds.Any(stepId => null == etlDefinition.Steps.Find(s => s.Id == stepId)))
			{
				int notFoundStepId = stepIds.FirstOrDefault(stepId => null == etlDefinition.Steps.Find(s => s.Id == stepId));
				throw new EtlConfigurationException($"Can't build a dataset for a step ID that hasn't been specified in the target ETL ({notFoundStepId}).");
			}

			if (dataReader.QuerySequentialSupport == RowReadingMode.Interactive)
				throw new ArgumentException($"The {nameof(RowReadingMode)} of the {nameof(IDataReaderAdapter)} implementation must be set to a mode different than {RowReadingMode.Interactive}.");

			outputTablePrefix ??= "";
			const int pageSize = 100;

			static string Quote(string identifier) => $"\"{identifier.Replace("\"", "\"\"")}\"";

			// A separate ETL is used so this instance's settings and database stay untouched. All
			// steps are kept because the step list is replaced below anyway.
			using var tempEtl = EtlFactory.Create(etlDefinition, Debugger, TreeShakingMode.KeepAllSteps);
			tempEtl.etlDefinition.Settings.CleanupModeInternalDatabase = EtlSettings.EtlCleanupMode.All;
			tempEtl.etlDefinition.Settings.NumericEncoding = ValueEncoding.Invariant;
			tempEtl.NamingConventions.DatabaseNamingConvention = NamingConvention.OneToOne;
			tempEtl.NamingConventions.ReservedWordsDelimiterCharacter = '`';

			using var mem = new MemoryDataWriter();

			// Only steps that both prefer virtual output and are requested are kept. Each clone
			// gets the prefix plus its ID through the copy cache, and is forced to write a real
			// table.
			tempEtl.etlDefinition.Steps = etlDefinition.Steps
				.OfType<IStepWithOutput>().Where(s => s.PreferVirtualOutput && stepIds.Contains(s.Id))
				.Select(t =>
				{
					var clone = t.Clone(new DeepCopyCache($"{outputTablePrefix}{t.Id}"));
					((IStepWithOutput)clone).PreferVirtualOutput = false;
					return clone;
				})
				.Cast<IStep>().ToList();

			tempEtl.Extract(dataReader);
			tempEtl.Transform();

			// Remove rows from tables with unlimited rows

			var h = tempEtl._tmpSqliteManager!.GetTableNames();
			// Tables whose names start with "." are excluded from trimming and loading.
			var tableNames = h.Except(tempEtl._tmpSqliteManager.GetTableNames().Where(t => t.StartsWith(".")));

			int transformedStepTables = 0;
			foreach (string tableName in tableNames)
			{
				// Skip loading general- or source-step tables
				if (!tableName.StartsWith(outputTablePrefix))
					continue;

				Console.WriteLine($"Creating dataset for test run from '{tableName}' table...");
				transformedStepTables++;

				// The first 100 rows (pageSize) are copied into "__<name>", the original is
				// emptied, other tables are dropped, and the copy is renamed back. Names are
				// quoted with doubled double-quotes.
				tempEtl._tmpSqliteManager.Execute(new SqliteCommand() { CommandText = $"CREATE TABLE {Quote($"__{tableName}")} AS SELECT * FROM {Quote(tableName)} LIMIT {pageSize}" });

				tempEtl._tmpSqliteManager.Execute(new SqliteCommand() { CommandText = $"DELETE FROM {Quote(tableName)}" }); // VACUUM doesn't work
				tableNames.Where(t => t == tableName || !t.StartsWith(outputTablePrefix)).Except(new[] { $"__{tableName}" }).ToList().ForEach(t => tempEtl._tmpSqliteManager.Execute(new SqliteCommand() { CommandText = $"DROP TABLE IF EXISTS {Quote(t)}" }));

				tempEtl._tmpSqliteManager.RenameTable($"__{tableName}", tableName);
				tempEtl._tmpSqliteManager.Execute(new SqliteCommand() { CommandText = $"VACUUM" });
			}

			// The check counts tables that were trimmed, not matching IDs. Fewer tables than
			// requested IDs is treated as a missing output step.
			if (transformedStepTables < stepIds.Count())
				throw new ArgumentException($"An explicit step which provides output with the ID of {string.Join(',', stepIds)} does not exist. Check for typos and/or misspelled prefix name.");

			// Load data

			await tempEtl.LoadAsync(mem, false, cancellationToken).ConfigureAwait(false);
		}
#else
		/// <summary>
		/// Reports the source and output tables of the steps <paramref name="stepIds"/> to the
		/// debugger, without running them.
		/// </summary>
		public Task DryRunAsync(IDataReaderAdapter dataReader, IEnumerable<int> stepIds, string? outputTablePrefix = null, CancellationToken cancellationToken = default)
		{
			int[] missingStepIds = stepIds.Where(stepId => etlDefinition.Steps.All(s => s.Id != stepId)).ToArray();
			if (missingStepIds.Any())
				throw new ArgumentException($"Can't build a dataset for a step ID that hasn't been specified in the target ETL ({missingStepIds[0]}).", nameof(stepIds));

			return RunAsyncDryRun(stepIds, dataReader, outputTablePrefix ?? "", cancellationToken);
		}
#endif


		/// <summary>
		/// Transforms the raw source tables into dimention and fact tables.
		/// </summary>
		/// <param name="maxParallelism">Maximum degree of the possible parallelism.</param>
		/// <exception cref="EtlException">Thrown when a runtime error occurs.</exception>
		/// <returns>Collection of the result objects for each step.</returns>
		/// 
		public IList<StepResult> Transform(int maxParallelism = 10)
		{
			try
			{
				return TransformAsync(maxParallelism).GetAwaiter().GetResult();
			}
			catch (AggregateException ae)
			{
				throw ae.Flatten().GetBaseException();
			}
		}

		/// <summary>
		/// Transforms the raw source tables into dimention and fact tables.
		/// </summary>
		/// <param name="maxParallelism">Maximum degree of the possible parallelism.</param>
		/// <param name="cancellationToken">Optional token to cancel asynchronous operation.</param>
		/// <exception cref="EtlException">Thrown when a runtime error occurs.</exception>
		/// <returns>Collection of the result objects for each step.</returns>
		/// 
		public Task<IList<StepResult>> TransformAsync(int maxParallelism = 10, CancellationToken cancellationToken = default)
			=> TransformAsync(maxParallelism, cancellationToken, null);

		/// <summary>
		/// Transforms the raw source tables into dimension and fact tables.
		/// </summary>
		/// <param name="cancellationToken">Token to cancel asynchronous operation. Also uses the default <c>maxParallelism = 10</c>.</param>
		/// <param name="progress">Optional receiver of the transformation progress.</param>
		/// <exception cref="EtlException">Thrown when a runtime error occurs.</exception>
		/// <returns>Collection of the result objects for each step.</returns>
		/// 
		public Task<IList<StepResult>> TransformAsync(CancellationToken cancellationToken, IProgress<EtlProgress>? progress = null)
			=> TransformAsync(10, cancellationToken, progress);

#if KEPT_OUT // written against an API the tree does not have; the routed body below runs Run (Etl.Run.cs)
		/// <summary>
		/// Transforms the raw source tables into dimention and fact tables.
		/// </summary>
		/// <param name="maxParallelism">Maximum degree of the possible parallelism.</param>
		/// <param name="cancellationToken">Token to cancel asynchronous operation.</param>
		/// <param name="progress">Optional receiver of the transformation progress.</param>
		/// <exception cref="EtlException">Thrown when a runtime error occurs.</exception>
		/// <returns>Collection of the result objects for each step.</returns>
		/// 
		public async Task<IList<StepResult>> TransformAsync(int maxParallelism, CancellationToken cancellationToken, IProgress<EtlProgress>? progress)
		{
			// Transform
			try
			{
				// Create cleanup scehduler

				using var cleanup = new EtlDatabaseCleanup(_tmpSqliteManager!, etlDefinition.Settings.CleanupModeInternalDatabase);
				// On cancellation, cleanup runs with true. Normal batch cleanups run with false.
				cancellationToken.Register(() => cleanup.Cleanup(true));

				// Decide whether it is required to load step outputs
				PreloadOutput(etlDefinition.Steps);
				// Output preferences are decided before the graph is resolved, so every step's
				// virtual or real output is fixed before any step runs.
				var stepsOrder = GraphResolver.ResolveGraph(etlDefinition.Steps);


				// Disable/Enable foreign keys
				_tmpSqliteManager!.RecreateIndexes = true;
				_tmpSqliteManager.EagerForeignKeysDisabling = true;

				// Transform the data for the 'Load' operation
				await LogAsync("Transforming step dependencies...").ConfigureAwait(false);
				// The progress total is the step count plus one.
				using var etlProgress = new EtlProgress(stepsOrder.Steps.Length + 1);
				var reporter = new CancellableProgress(progress, cancellationToken);
				// Every EtlEvent log message is also recorded in the progress object until the
				// subscription is disposed after the last batch.
				using var watch = EtlEvent.Log.Subscribe(_ => etlProgress.AddTransformationLog());

				var promises = new List<Task<StepResult>>();
				var results = new List<StepResult>();
				int processedSteps = 0;

				foreach (var step in stepsOrder.Steps)
				{
					cancellationToken.ThrowIfCancellationRequested();

					etlProgress.StepCurrentlyExecuting(step.Id);
					reporter.Report(etlProgress);

					promises.Add(ExecuteStepAsync(step, cleanup, cancellationToken));
					processedSteps++;

					// Steps are started in dependency order and awaited in groups of
					// maxParallelism. For example, 23 steps with the default 10 run as batches of
					// 10, 10 and 3. maxParallelism must be at least 1, because 0 makes this modulo
					// throw DivideByZeroException.
					if (processedSteps % maxParallelism != 0)
						continue;

					// Await the tasks in batches - useful for HUGE ETLs with huuuge amouns of data and independent target steps

					await Task.WhenAll(promises).ConfigureAwait(false);
					// Results are collected in start order, batch by batch. This holds even when
					// steps finish out of order.
					results.AddRange(promises.Select(p => p.Result));
					promises.Clear();

					// Cleanup
					cleanup.Cleanup(false);
				}

				// Await the remaining tasks
				if (promises.Count > 0)
				{
					await Task.WhenAll(promises).ConfigureAwait(false);
					results.AddRange(promises.Select(p => p.Result));
				}

				// Cleanup
				cleanup.Cleanup(false);

				watch.Dispose();
				Debugger?.TransformationCompleted(etlProgress.GetLogs());

				return results;
			}
			catch (AggregateException aex)
			{
				// Every failure, including cancellation, reaches the caller as
				// EtlRuntimeException, with the original as the inner exception.
				var ex = aex.GetBaseException();
				throw new EtlRuntimeException(ex.Message, ex.Source!, null, ex);
			}
			catch (Exception ex)
			{
				throw new EtlRuntimeException(ex.Message, ex.Source!, null, ex);
			}
			finally
			{
				// The debugger log subscription from Extract ends here whether or not the
				// transform succeeds.
				if (_debuggerLogWatcher != null)
				{
					_debuggerLogWatcher.Dispose();
					_debuggerLogWatcher = null;
				}
			}
		}
#else
		/// <summary>
		/// Runs the steps in dependency order in the temporary database.
		/// </summary>
		public Task<IList<StepResult>> TransformAsync(int maxParallelism, CancellationToken cancellationToken, IProgress<EtlProgress>? progress)
			=> Run(maxParallelism, progress, cancellationToken);
#endif

		/// <summary>
		/// Queries required steps for optimal memory throughput.
		/// </summary>
		/// <param name="steps">Collection of the internal step definitions.</param>
		private void PreloadOutput(IEnumerable<IStep> steps)
		{
			// This counts how many steps read each parent step's output. A parent is counted once
			// per reading step, even if it is referenced twice.
			var usage = new Dictionary<int, int>();
			foreach (var s in steps)
				foreach (var d in s.EnumerateDependencies().OfType<StepSource>().Select(s => s.ParentStepId).Distinct())
					if (!usage.ContainsKey(d))
						usage[d] = 1;
					else
						usage[d]++;

			// Join steps keep their own output preference
			foreach (var target in steps.OfType<ITargetStep>())
			{
				// A target used by fewer than two steps keeps a virtual output, and one used by
				// two or more is materialized as a table. For example, a target read by steps 4
				// and 7 gets PreferVirtualOutput = false.
				if (target is not Definition.Steps.Joining.JoinStep)
					target.PreferVirtualOutput = !usage.TryGetValue(target.Id, out int v) || v < 2;
			}
		}


#if KEPT_OUT // repeat of EtlCore.TransformAsync(step, cleanup), written against an API the tree does not have
		/// <summary>
		/// Executes transformation of the <paramref name="step"/> and cleans up unnecessary tables.
		/// </summary>
		/// <param name="step">Internal step definition for transformation.</param>
		/// <param name="cleanup">Shared instance of the cleanup scheduler.</param>
		/// <returns>Step output.</returns>
		/// <exception cref="EtlRuntimeException">Thrown when a runtime error occurs.</exception>
		private async Task<StepResult> ExecuteStepAsync(IStep step, EtlDatabaseCleanup cleanup, CancellationToken cancellationToken = default)
		{
			// Execute step
			await LogAsync($"Executing step {step.Id} - {step.Type}...", Importance.Debug).ConfigureAwait(false);
			StepResult stepResult;

			// Timing is measured only when a debugger is attached. The stopwatch is null
			// otherwise.
			Stopwatch? sw = null;
			if (Debugger != null)
			{
				sw = new Stopwatch();
				Debugger.SetStepStarted(step.Id);
			}

			// Start and finish events are raised on whatever thread runs the step. Handlers from
			// steps in the same batch may run concurrently.
			TransformationStepStarted?.Invoke(this, new TransformationStepStartedEventArgs(step));

			// Execute the step
			sw?.Start();
			// Each step gets a fresh context over the shared internal database, naming conventions
			// and macro processor.
			stepResult = await step.Execute(new StepContext(step.Loader, step.Debugger, SqlMacroProcessor, _tmpSqliteManager, NamingConventions), schemaTracker, cancellationToken).ConfigureAwait(false);
			sw?.Stop();

			if (Debugger != null)
				Debugger.SetTransformationResult(step.Id, stepResult, sw!.Elapsed);

			TransformationStepFinished?.Invoke(this, new TransformationStepFinishedEventArgs(step, stepResult));

			// Cleanup no-longer used tables
			await Task.Run(() => cleanup.Cleanup(step.EnumerateDependencies().OfType<StepSource>()), cancellationToken).ConfigureAwait(false);

			await LogAsync($"Finished execution of step {step.Id} - {step.Type}", Importance.Debug).ConfigureAwait(false);

			return stepResult;
		}

#endif
		/// <summary>
		/// Occurs when the transformation of a step has finished.
		/// </summary>
		public event EventHandler<TransformationStepFinishedEventArgs>? TransformationStepFinished;

		/// <summary>
		/// Occurs when the transformation of a step has started.
		/// </summary>
		public event EventHandler<TransformationStepStartedEventArgs>? TransformationStepStarted;

		public void Dispose()
		{
			try
			{
				// The database is vacuumed before the manager is disposed, because the connection
				// is closed afterwards.
				if (_tmpSqliteManager != null)
				{
					using (var command = _tmpSqliteManager.CreateCommand())
					{
						command.CommandText = "VACUUM;";
						command.ExecuteNonQuery();
					}
				}

				_debuggerLogWatcher?.Dispose();
				_tmpSqliteManager?.Dispose();

				// The temporary file is deleted only when it exists. The number of attempts is
				// passed as 3.
				if (tmpDbPath != null && File.Exists(tmpDbPath))
					EtL.Connections.Tools.Files.TryDeleteAsync(tmpDbPath, false, 3).Wait();
			}
			catch (Exception ex)
			{
				// Ignore all disposal exceptions
				LogAsync("Operation failed." + Environment.NewLine + ex, Importance.Warning).GetAwaiter().GetResult();
			}
		}

		/// <summary>
		/// This runs the synchronous Dispose, so it blocks on the file deletion.
		/// </summary>
		public async ValueTask DisposeAsync()
			=> Dispose();

		/// <summary>
		/// This suppresses progress reports once cancellation is requested, and when no receiver
		/// was given.
		/// </summary>
		private class CancellableProgress : IProgress<EtlProgress>
		{
			private readonly IProgress<EtlProgress>? _inner;
			private readonly CancellationToken _cancellationToken;

			public CancellableProgress(IProgress<EtlProgress>? inner, CancellationToken cancellationToken)
			{
				_inner = inner;
				_cancellationToken = cancellationToken;
			}

			public void Report(EtlProgress value)
			{
				if (_inner == null || _cancellationToken.IsCancellationRequested)
					return;

				_inner.Report(value);
			}
		}

		/// <summary>
		/// Data of the <see cref="TransformationStepFinished"/> event.
		/// </summary>
		public class TransformationStepFinishedEventArgs
		{
			public TransformationStepFinishedEventArgs(IStep step, StepResult result)
			{
				Step = step;
				Result = result;
			}

			public IStep Step { get; }

			public StepResult Result { get; }
		}

		/// <summary>
		/// Data of the <see cref="TransformationStepStarted"/> event.
		/// </summary>
		public class TransformationStepStartedEventArgs
		{
			public TransformationStepStartedEventArgs(IStep step)
			{
				Step = step;
			}

			public IStep Step { get; }
		}
	}
}
