/*
 * Loads the source tables an ETL definition depends on from a data reader into temporary SQLite
 * tables. Table names come from the dependencies of the definition's steps: fixed names are taken
 * as given, and wildcard sources are expanded through a table-name reader. The run fails before
 * any import if a required table is missing from the reader. Each selected table is read row by
 * row, its SQLite table is created and its rows are inserted through a command and sandbox
 * transaction passed from one insert call to the next, and its schema is recorded before the
 * commit.
 */
using System.Diagnostics;
using Microsoft.Data.Sqlite;
using Calsafen.ETL.Lib.Adapters;
using Calsafen.ETL.Lib.Database.Sqlite;
using Calsafen.ETL.Lib.Definition;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Etl.Debugging;
using Calsafen.ETL.Lib.Etl.Tables;

namespace Calsafen.ETL.Lib.Etl;

public partial class Etl : IDisposable, IAsyncDisposable
{
    public async Task ProcessDataReader(IDataReaderAdapter dataReader, int maxSourceRowsPerTable, CancellationToken cancellationToken)
    {
        // Zero means no row limit (see the branch before ReadRows), so only negative values are
        // rejected, before initialization.
        if (maxSourceRowsPerTable < 0)
        {
            throw new ArgumentOutOfRangeException($"{nameof(maxSourceRowsPerTable)} must be greater than or equal to 0.");
        }

        await InitializeAsync(cancellationToken).ConfigureAwait(false);

        var stopwatch = new Stopwatch();
        stopwatch.Start();

        try
        {
            await LogAsync("", Debugging.Importance.Information);
            await LogAsync("Process started.", Debugging.Importance.Information);

            // This is a deferred query, so each OfType loop below runs EnumerateDependencies over
            // all steps again.
            var sources = etlDefinition.Steps.SelectMany(step => step.EnumerateDependencies());

            cancellationToken.ThrowIfCancellationRequested();
            var tablesReader = new DataReaderAdapterTableNamesReader(dataReader, NamingConventions);
            // With no wildcard, the result is the full set of tables the reader reports, compared
            // case-insensitively like the two sets below.
            var existingTables = new HashSet<string>(await tablesReader.FindTables(null, cancellationToken).ConfigureAwait(false), StringComparer.OrdinalIgnoreCase);
            // A name can land in both sets; that is harmless because the import selection below
            // takes their union.
            var requiredDestinationTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var optionalDestinationTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var source in sources.OfType<TableSource>())
            {
                if (source.IsRequired)
                {
                    requiredDestinationTables.Add(source.TableName);
                }
                else
                {
                    optionalDestinationTables.Add(source.TableName);
                }
            }

            // A required wildcard that matches nothing adds no name, so it cannot trigger the
            // unknown-source error.
            foreach (var source in sources.OfType<TablesSource>())
            {
                var tables = await tablesReader.FindTables(source.Wildcard, cancellationToken).ConfigureAwait(false);
                if (source.IsRequired)
                {
                    foreach (var table in tables)
                    {
                        requiredDestinationTables.Add(table);
                    }
                }
                else
                {
                    foreach (var table in tables)
                    {
                        optionalDestinationTables.Add(table);
                    }
                }
            }

            // For example, required {Orders, Customers} against existing {orders} leaves only
            // Customers, giving "There are some unknown sources. Customers".
            var unknownSources = requiredDestinationTables.Where(table => existingTables.Contains(table) == false);

            if (unknownSources.Any() == true)
            {
                throw new InvalidOperationException($"There are some unknown sources. {string.Join(",", unknownSources)}");
            }

            // Iterating the reader's own set keeps its spelling of each name, and skips optional
            // tables the reader does not have.
            var tablesToImport = existingTables.Where(table => requiredDestinationTables.Contains(table) || optionalDestinationTables.Contains(table));
            foreach (var tableName in tablesToImport)
            {
                await LogAsync($"Reading source table '{tableName}'.", Debugging.Importance.Information);
                cancellationToken.ThrowIfCancellationRequested();
                
                IDataRowEnumerator tableRows;
                // For example, 100 reads at most 100 rows of each table, while 0 reads every row.
                if (maxSourceRowsPerTable != 0)
                {
                    tableRows = await dataReader.ReadRows(tableName, maxSourceRowsPerTable, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    tableRows = await dataReader.ReadRows(tableName, cancellationToken).ConfigureAwait(false);
                }

                // Disposes the row enumerator once the table is finished, including when an insert
                // or commit throws.
                using (tableRows)
                {
                    EtlDataTable? targetDataTable = null;
                    SqliteSandboxTransaction? sandboxTransaction = null;
                    try
                    {
                        try
                        {
                            // This table, built from the reader's columns, is what each insert
                            // receives; the one returned by CreateTable is what the schema tracker
                            // gets.
                            EtlDataTable targetTable = new EtlDataTable(tableName, StringComparison.OrdinalIgnoreCase, null);
                            targetTable.Columns.AddRange(tableRows.Columns);

                            SqliteCommand? command = null;
                            try
                            {
                                while (await tableRows.ReadAsync(cancellationToken).ConfigureAwait(false))
                                {
                                    // Creating the table inside the loop means CreateTable sees
                                    // the reader after its first successful read.
                                    if (targetDataTable == null)
                                    {
                                        targetDataTable = await _tmpSqliteManager.CreateTable(tableName, tableRows, cancellationToken).ConfigureAwait(false);
                                    }

                                    cancellationToken.ThrowIfCancellationRequested();

                                    // The command and transaction returned by each InsertRow are
                                    // passed back into the next call, so one table's rows share
                                    // them; the first call gets nulls.
                                    var row = tableRows.CurrentRow;
                                    (command, sandboxTransaction) = await _tmpSqliteManager.InsertRow(targetTable, row, command, sandboxTransaction, cancellationToken).ConfigureAwait(false);
                                }

                                // A table with no rows still gets a SQLite table, so its schema is
                                // recorded too.
                                if (targetDataTable == null)
                                {
                                    targetDataTable = await _tmpSqliteManager.CreateTable(tableName, tableRows, cancellationToken).ConfigureAwait(false);
                                }

                                schemaTracker.SetSchema(targetDataTable);

                                // For an empty table no command exists and nothing is committed.
                                if (command?.Transaction != null)
                                {
                                    await command.Transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                                }
                            }
                            finally
                            {
                                // The command is disposed before the catch below rolls back.
                                if (command != null)
                                {
                                    await command.DisposeAsync().ConfigureAwait(false);
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Any failure while creating, inserting or committing rolls back that
                            // table's sandbox transaction, then the exception propagates and stops
                            // the whole run.
                            if (sandboxTransaction != null)
                            {
                                await sandboxTransaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                            }

                            throw;
                        }
                    }
                    finally
                    {
                        if (sandboxTransaction != null)
                        {
                            await ((IAsyncDisposable)sandboxTransaction).DisposeAsync().ConfigureAwait(false);
                        }
                        else
                        {
                            ((IDisposable?)sandboxTransaction)?.Dispose();
                        }
                    }
                }
            }

            // Reached only if every selected table was imported.
            await LogAsync("Process successfully completed.", Debugging.Importance.Success);
        }
        finally
        {
            // Logged in the finally, so the elapsed time is reported after failures and
            // cancellation as well.
            await LogAsync($"Process stopped. Elapsed {stopwatch.Elapsed}", Debugging.Importance.Technical);
            stopwatch.Stop();
        }
    }
}
