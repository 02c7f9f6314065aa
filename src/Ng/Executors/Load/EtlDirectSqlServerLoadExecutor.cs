/*
 * Publishes the prefixed output objects of a run under their destination names in SQL Server.
 * LoadAsync first collects the target table names declared by the definition's target steps. It
 * then keeps only the database objects that match the output prefix and are among those names, and
 * sorts them into base tables and views. Views are materialised by creating a table from a SELECT
 * over their columns, while base tables are renamed to their destination. When the destination
 * already exists, the writing mode either drops and rebuilds it or appends the columns both sides
 * share. Objects and columns whose names start with "$$" are skipped unless IncludeVerboseTables
 * is set.
 */
namespace Calsafen.ETL.Lib.Ng.Executors.Load;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Definition;
using Definition.Steps;
using Definition.Target;
using Database.SqlServer;
using Database.Naming;
using Database.Sql;
using Calsafen.ETL.Lib.Adapters.Implementation;

/// <summary>
/// Direct SQL Server database load executor that uses DROP/CREATE/INSERT approach.
/// </summary>
public class EtlDirectSqlServerLoadExecutor : IEtlLoadExecutor {
    private readonly EtlDefinition definition;
    private readonly SqlServerManager sqlServerManager;
    private readonly WritingMode writingMode;
    private readonly INamingConventions namingConventions;

    /// <summary>
    /// Read by both loops of LoadAsync while it runs; when false, objects whose unprefixed name
    /// starts with "$$" and columns starting with "$$" are left out of the load.
    /// </summary>
    private bool includeVerboseTables;

    /// <summary>
    /// Gets or sets whether the final loaded metadata tables are also included.
    /// </summary>
    public bool IncludeVerboseTables {
        get { return includeVerboseTables; }
        set { includeVerboseTables = value; }
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="definition">The definition that will be loaded.</param>
    /// <param name="sqlServerManager">The SQL Server manager through which to load data.</param>
    /// <param name="namingConventions">Naming conventions used during data load.</param>
    /// <param name="writingMode">Writing mode of the load operation.</param>
    public EtlDirectSqlServerLoadExecutor(EtlDefinition definition, SqlServerManager sqlServerManager, INamingConventions namingConventions, WritingMode writingMode = WritingMode.DropExistingTables) {
        this.definition = definition;
        this.sqlServerManager = sqlServerManager;
        this.writingMode = writingMode;
        this.namingConventions = namingConventions;
    }

    /// <summary>
    /// Executes the load operation using direct SQL commands.
    /// </summary>
    /// <param name="cancellationToken">Cancellation toke to support cancelation token.</param>
    public Task LoadAsync(CancellationToken cancellationToken = default) {
        // Passes an identity mapper, so each output object is loaded under its unprefixed name.
        return LoadAsync(t => t, cancellationToken);
    }

    /// <summary>
    /// Executes the load operation using direct SQL commands.
    /// </summary>
    /// <param name="targetTableMapper">Mapper that maps default target tables to names returned by custom mapper.</param>
    /// <param name="cancellationToken">Cancellation toke to support cancelation token.</param>
    public async Task LoadAsync(Func<string, string> targetTableMapper, CancellationToken cancellationToken = default) {
        var sw = new Stopwatch();
        sw.Start();
        try {
            // Keyed case-insensitively by the naming-convention name of each target step. A later
            // step with the same name overwrites the earlier entry, and only the keys are used
            // below.
            var targetTables = new Dictionary<string, TableTarget>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in definition.Steps.OfType<ITargetStep>().Where(t => !string.IsNullOrEmpty(t.Target?.TableName))) {
                var target = t.Target;
                var tableName = namingConventions.GetTargetTableName(t);
                targetTables[tableName] = target;
            }

            var finalOutputTables = new List<string>();
            var intermediateTables = new List<string>();
            // Asks the server for object names built on the output prefix; the next loop narrows
            // them to declared targets.
            var sqlTables = await sqlServerManager.GetTableNames($"{namingConventions.OutputPrefix}__%", cancellationToken).ConfigureAwait(false);

            // ContainsKey uses the dictionary's case-insensitive comparer. A base table goes to
            // the rename path and a view to the copy path; a name that is neither is ignored.
            foreach (var table in sqlTables.Where(targetTables.ContainsKey)) {
                if (await sqlServerManager.TableExists(table).ConfigureAwait(false)) {
                    finalOutputTables.Add(table);
                } else if (await sqlServerManager.ViewExists(table).ConfigureAwait(false)) {
                    intermediateTables.Add(table);
                }
            }

            // Views stay in place and their rows are copied out. Stripping the prefix gives the
            // destination; with OutputPrefix "X_", the view "X_Orders" becomes "Orders" before the
            // mapper runs.
            foreach (var table in intermediateTables.Where(t => t.StartsWith(namingConventions.OutputPrefix))) {
                var newTableName = table.Remove(0, namingConventions.OutputPrefix.Length);

                if (newTableName.StartsWith("$$") && !includeVerboseTables)
                    continue;

                // A null mapper passed to this overload falls back to the unprefixed name.
                var newTargetTableName = targetTableMapper == null ? newTableName : targetTableMapper(newTableName);

                var columns = await sqlServerManager.GetColumnNames(table, cancellationToken).ConfigureAwait(false);

                // Removes "$$" columns from the select list, matching them ordinally and ignoring
                // case.
                if (!includeVerboseTables) {
                    columns = [.. columns.Where(c => !c.StartsWith("$$", StringComparison.OrdinalIgnoreCase))];
                }

                // A missing destination is created from a SELECT over the view, using the filtered
                // column list.
                if (!await sqlServerManager.TableExists(newTargetTableName)) {
                    await sqlServerManager.CreateTable(newTargetTableName,
                        new SqlSelect()
                            .WithColumns(columns)
                            .WithFrom(table)
                            .ToString(sqlServerManager.Syntax));
                } else {
                    // Drop mode removes the existing destination first so that CreateTable does
                    // not collide with it.
                    if (writingMode == WritingMode.DropExistingTables) {
                        await sqlServerManager.RemoveObject(newTargetTableName, cancellationToken).ConfigureAwait(false);
                        await sqlServerManager.CreateTable(newTargetTableName,
                            new SqlSelect()
                                .WithColumns(columns)
                                .WithFrom(table)
                                .ToString(sqlServerManager.Syntax));
                    } else {
                        var existingColumns = await sqlServerManager.GetColumnNames(newTargetTableName, cancellationToken).ConfigureAwait(false);
                        // Append mode inserts only the columns present in both source and
                        // destination, in source order. Intersect uses the default case-sensitive
                        // comparison, so a column whose name differs only in case is not copied.
                        var commonColumns = columns.Intersect(existingColumns).ToList();

                        var select = new SqlSelect()
                            .WithFrom(table)
                            .WithColumns(commonColumns);

                        await sqlServerManager.InsertInto(newTargetTableName,
                            commonColumns,
                            select.ToString(sqlServerManager.Syntax));
                    }
                }
            }

            // Base tables are moved rather than copied when the destination is missing or dropped,
            // so the prefixed table is gone afterwards. In append mode it stays where it is.
            foreach (var table in finalOutputTables.Where(t => t.StartsWith(namingConventions.OutputPrefix))) {
                var newTableName = table.Remove(0, namingConventions.OutputPrefix.Length);
                if (newTableName.StartsWith("$$") && !includeVerboseTables)
                    continue;

                var columns = await sqlServerManager.GetColumnNames(table, cancellationToken).ConfigureAwait(false);
                // Stays empty in verbose mode, so no columns are dropped from the source table.
                var removedColumns = Array.Empty<string>();

                if (!includeVerboseTables) {
                    columns = [.. columns.Where(c => !c.StartsWith("$$", StringComparison.OrdinalIgnoreCase))];
                    // Rereads the full column list to collect exactly the "$$" columns that the
                    // filter above discarded.
                    var allColumns = await sqlServerManager.GetColumnNames(table, cancellationToken).ConfigureAwait(false);
                    removedColumns = [.. allColumns.Where(c => c.StartsWith("$$", StringComparison.OrdinalIgnoreCase))];
                }

                var newTargetTableName = targetTableMapper == null ? newTableName : targetTableMapper(newTableName);

                if (!await sqlServerManager.TableExists(newTargetTableName)) {
                    // The "$$" columns are dropped from the source table itself before the rename,
                    // because renaming carries every column over to the destination.
                    if (removedColumns.Any()) {
                        await sqlServerManager.RemoveColumns(table, removedColumns, cancellationToken).ConfigureAwait(false);
                    }
                    await sqlServerManager.RenameTable(table, newTargetTableName, cancellationToken);
                } else {
                    if (writingMode == WritingMode.DropExistingTables) {
                        if (removedColumns.Any()) {
                            await sqlServerManager.RemoveColumns(table, removedColumns, cancellationToken).ConfigureAwait(false);
                        }
                        // Removing the old destination frees its name for the rename that follows.
                        await sqlServerManager.RemoveObject(newTargetTableName, cancellationToken).ConfigureAwait(false);
                        await sqlServerManager.RenameTable(table, newTargetTableName, cancellationToken);
                    } else {
                        // Append mode works like the view branch: the shared columns are inserted,
                        // and the source table stays in place with any "$$" columns still in it.
                        var existingColumns = await sqlServerManager.GetColumnNames(newTargetTableName, cancellationToken).ConfigureAwait(false);
                        var commonColumns = columns.Intersect(existingColumns).ToList();
                        var select = new SqlSelect()
                            .WithFrom(table)
                            .WithColumns(commonColumns);
                        await sqlServerManager.InsertInto(newTargetTableName, commonColumns, select.ToString(sqlServerManager.Syntax));
                    }
                }
            }
        } finally {
            sw.Stop();
        }
    }
}
