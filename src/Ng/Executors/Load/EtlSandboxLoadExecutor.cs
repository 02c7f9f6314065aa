namespace Calsafen.ETL.Lib.Ng.Executors.Load;

using Calsafen.ETL.Lib.Adapters;
using Calsafen.ETL.Lib.Adapters.Implementation;
using Calsafen.ETL.Lib.Adapters.Implementation.Sqlite;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.Sqlite;
using Calsafen.ETL.Lib.Definition;
using Calsafen.ETL.Lib.Definition.Steps;
using Calsafen.ETL.Lib.Definition.Target;
using Calsafen.ETL.Lib.Ng.DatabaseContexts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Takes the ETL processor's sandbox data and pushes it to a target
/// <see cref="IDataWriterAdapter">adapter</see>, enumerating all output tables
/// that belong to a target step of the definition.
/// </summary>
public class EtlSandboxLoadExecutor : IEtlLoadExecutor, IDisposable, IAsyncDisposable
{
    private readonly EtlDefinition _definition;
    private readonly IDataWriterAdapter _writer;
    private readonly SqliteManager _database;
    private readonly ISchemaTracker _schemaTracker;
    private readonly INamingConventions _namingConventions;

    /// <summary>
    /// Initializes the executor.
    /// </summary>
    /// <param name="definition">ETL Definition</param>
    /// <param name="sandboxDatabaseContext">Sandbox database context</param>
    /// <param name="namingConventions">Naming conventions</param>
    /// <param name="writer">Target writer</param>
    public EtlSandboxLoadExecutor(EtlDefinition definition, SqliteDatabaseContext sandboxDatabaseContext, INamingConventions namingConventions, IDataWriterAdapter writer)
    {
        _definition = definition;
        _namingConventions = namingConventions;
        _writer = writer;

        _database = SqliteManager.From(sandboxDatabaseContext.Connection);
        _schemaTracker = new DatabaseSchemaTracker(_database, _namingConventions);
    }

    public bool IncludeVerboseTables { get; set; } = false;

    public Task LoadAsync(CancellationToken cancellationToken = default)
    {
        return LoadAsync(t => t, cancellationToken);
    }

    public async Task LoadAsync(Func<string, string> targetTableMapper, CancellationToken cancellationToken = default)
    {
        IEnumerable<string> outputTables;

        // Keys compare without regard to case, so the sandbox table names returned below match
        // target names whatever their casing; a later step with the same target name replaces the
        // earlier one.
        var targetTables = new Dictionary<string, TableTarget>(StringComparer.OrdinalIgnoreCase);

        foreach (var step in _definition.Steps.OfType<ITargetStep>().Where(t => !string.IsNullOrEmpty(t.Target?.TableName)))
        {
            var targetTableName = _namingConventions.GetTargetTableName(step);

            targetTables[targetTableName] = step.Target;
        }

        // Only tables whose names start with the output prefix are read, so other sandbox tables
        // are never loaded.
        var ids = await _database.GetTableNames($@"{_namingConventions.OutputPrefix}", cancellationToken).ConfigureAwait(false);

        // Loop through only the output tables that belong to a target step
        outputTables = ids.Where(t => targetTables.ContainsKey(t));

        foreach (var idTable in outputTables)
        {
            // The output prefix is stripped before the mapper runs, e.g. with prefix "out_" the
            // table "out_Orders" reaches the mapper as "Orders".
            var targetTableName = targetTableMapper(idTable.Remove(0, _namingConventions.OutputPrefix.Length));

            SqliteDataRowEnumerator enumerator;
            // Unless verbose tables are requested, the filtered enumerator is used; either way it
            // is disposed once its table has been written.
            using (enumerator = IncludeVerboseTables
                ? new SqliteDataRowEnumerator(idTable, _database, _schemaTracker)
                : new SqliteDataFilteredRowEnumerator(idTable, _database, _schemaTracker, _namingConventions))
            {
                // This pulls from the database the first row
                var proceed = await enumerator.PreProcess(cancellationToken).ConfigureAwait(false);

                // This sends the data to the writer
                if (proceed)
                {
                    // Checked after the first row is read and before the writer starts, so a
                    // cancelled load never opens a write for the next table.
                    cancellationToken.ThrowIfCancellationRequested();
                    await _writer.Write(targetTableName, enumerator, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }

    /// <summary>
    /// Disposing the executor disposes the sandbox manager built in the constructor; the writer
    /// passed in is left open.
    /// </summary>
    void IDisposable.Dispose()
    {
        _database.Dispose();
    }

    ValueTask IAsyncDisposable.DisposeAsync()
    {
        return _database.DisposeAsync();
    }
}
