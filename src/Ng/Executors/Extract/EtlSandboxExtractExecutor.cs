/*
 * Copies source tables into the SQLite sandbox. ExtractAsync collects the table dependencies of
 * every ETL step, resolves plain names and wildcards against the tables the reader reports, and
 * fails if a required table is absent. It then streams each requested table row by row into the
 * sandbox. Each table gets one transaction, which is committed after its schema is recorded and
 * rolled back on error. The sandbox manager and the schema tracker are built once in the
 * constructor and shared by all tables.
 */
namespace Calsafen.ETL.Lib.Ng.Executors.Extract {

	using Microsoft.Data.Sqlite;
	using Calsafen.ETL.Lib.Adapters;
	using Calsafen.ETL.Lib.Database.Naming;
	using Calsafen.ETL.Lib.Database.Schema;
	using Calsafen.ETL.Lib.Database.Sqlite;
	using Calsafen.ETL.Lib.Definition;
	using Calsafen.ETL.Lib.Definition.DataTable;
	using Calsafen.ETL.Lib.Definition.Source;
	using Calsafen.ETL.Lib.Etl.Tables;
	using Calsafen.ETL.Lib.Ng.DatabaseContexts;
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>
	/// Implements the process of extracting data into the sandbox.
	/// </summary>
	public class EtlSandboxExtractExecutor : IEtlExtractExecutor {

		private readonly EtlDefinition etlDefinition;

		private readonly IDataReaderAdapter reader;

		private readonly INamingConventions namingConventions;

		private readonly SqliteManager sandbox;

		private readonly ISchemaTracker schemaTracker;

		/// <summary>
		/// Constructs the extract executor.
		/// </summary>
		/// <param name="etlDefinition">ETL definition the executor is working with.</param>
		/// <param name="reader">Tabular data reader used for reading the source data.</param>
		/// <param name="sandboxDatabaseContext">Sandbox database context, target of the extract process.</param>
		/// <param name="namingConventions">Naming conventions the database follows.</param>
		public EtlSandboxExtractExecutor(EtlDefinition etlDefinition, IDataReaderAdapter reader, SqliteDatabaseContext sandboxDatabaseContext, INamingConventions namingConventions) {
			this.etlDefinition = etlDefinition;
			this.reader = reader;
			this.namingConventions = namingConventions;
			this.sandbox = SqliteManager.From(sandboxDatabaseContext.Connection, true);
			// The tracker uses the same manager as the inserts, so the schemas it records describe
			// tables on this connection.
			this.schemaTracker = new DatabaseSchemaTracker(this.sandbox, this.namingConventions);
		}

		/// <summary>
		/// Performs the extract into the sandbox.
		/// </summary>
		public async Task ExtractAsync(CancellationToken cancellationToken = default) {
			Stopwatch stopwatch = new Stopwatch();
			stopwatch.Start();
			try {
				// This is a deferred query, so each OfType pass below enumerates the steps'
				// dependencies again.
				IEnumerable<Source> allDependencies = this.etlDefinition.Steps.SelectMany(s => s.EnumerateDependencies());
				cancellationToken.ThrowIfCancellationRequested();
				TableNamesReader tableNamesReader = new DataReaderAdapterTableNamesReader(this.reader, this.namingConventions);
				// All three sets ignore case, so "Orders" and "ORDERS" count as one table whether
				// they are checked or added.
				HashSet<string> availableTables = new HashSet<string>(await tableNamesReader.FindTables(null, cancellationToken).ConfigureAwait(false), StringComparer.OrdinalIgnoreCase);
				HashSet<string> requiredTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				HashSet<string> allowedTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				// Requested inputs should be unique per required/optional mode.
				foreach (TableSource tableSource in allDependencies.OfType<TableSource>()) {
					if (tableSource.IsRequired) {
						requiredTables.Add(tableSource.TableName);
					} else {
						allowedTables.Add(tableSource.TableName);
					}
				}
				foreach (TablesSource tablesSource in allDependencies.OfType<TablesSource>()) {
					// Wildcards are resolved by the reader. A required wildcard that matches
					// nothing adds no names, so it never triggers the missing-table error.
					IList<string> tables = await tableNamesReader.FindTables(tablesSource.Wildcard, cancellationToken).ConfigureAwait(false);
					if (tablesSource.IsRequired) {
						foreach (string table in tables) {
							requiredTables.Add(table);
						}
					} else {
						foreach (string table in tables) {
							allowedTables.Add(table);
						}
					}
				}
				// If the user requests a table both as required and as optional, we will go with required.
				IEnumerable<string> missingRequiredTables = requiredTables.Where(t => !availableTables.Contains(t));
				// The deferred query is evaluated by Any and again by Join when building the
				// message.
				if (missingRequiredTables.Any()) {
					throw new InvalidOperationException("Missing required tables: " + string.Join(", ", missingRequiredTables));
				}
				// Iteration follows availableTables. Because it is a set, a table that is both
				// required and allowed is extracted only once.
				IEnumerator<string> requestedTables = availableTables.Where(t => requiredTables.Contains(t) || allowedTables.Contains(t)).GetEnumerator();
				try {
					while (requestedTables.MoveNext()) {
						string sourceTable = requestedTables.Current;
						cancellationToken.ThrowIfCancellationRequested();
						using IDataRowEnumerator rows = await this.reader.ReadRows(sourceTable, cancellationToken).ConfigureAwait(false);
						EtlDataTable? destinationTable = null;
						SqliteSandboxTransaction? transaction = null;
						try {
							try {
								// This in-memory table carries only the reader's column layout.
								// InsertRow uses it to shape each row insert, and no rows are
								// added to it.
								EtlDataTable zenTable = new EtlDataTable(sourceTable, StringComparison.OrdinalIgnoreCase);
								zenTable.Columns.AddRange(rows.Columns);
								SqliteCommand? sandboxInsertCommand = null;
								try {
									while (await rows.ReadAsync(cancellationToken).ConfigureAwait(false)) {
										// The sandbox table is created on the first row and then
										// reused for every later row of this source table.
										destinationTable = destinationTable ?? await this.sandbox.CreateTable(sourceTable, rows, cancellationToken).ConfigureAwait(false);
										cancellationToken.ThrowIfCancellationRequested();
										EtlDataRow currentRow = rows.CurrentRow;
										(sandboxInsertCommand, transaction) = await this.sandbox.InsertRow(zenTable, currentRow, sandboxInsertCommand, transaction, cancellationToken).ConfigureAwait(false);
									}
									// If everything has gone well, commit the schema and data.
									destinationTable = destinationTable ?? await this.sandbox.CreateTable(sourceTable, rows, cancellationToken).ConfigureAwait(false);
									// For an empty source the loop body never runs, so the table
									// is created just above. An empty sandbox table still exists
									// and its schema is recorded, while transaction stays null and
									// nothing is committed.
									this.schemaTracker.SetSchema(destinationTable);
									if (!(transaction is null)) {
										await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
									}
								} finally {
									if (!(sandboxInsertCommand is null)) {
										await sandboxInsertCommand.DisposeAsync().ConfigureAwait(false);
									}
								}
							} catch (Exception) {
								// Any error, including cancellation, rolls back this table's rows
								// and is rethrown. That stops the remaining tables, but tables
								// committed earlier stay in the sandbox.
								if (!(transaction is null)) {
									await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
								}
								throw;
							}
						} finally {
							// Async disposal is preferred when the transaction supports it, with
							// synchronous Dispose as the fallback.
							if (transaction is IAsyncDisposable transactionAsyncDisposable) {
								await transactionAsyncDisposable.DisposeAsync().ConfigureAwait(false);
							} else {
								((IDisposable?)transaction)?.Dispose();
							}
						}
					}
				} finally {
					requestedTables?.Dispose();
				}
			} finally {
				stopwatch.Stop();
			}
		}

	}

}
