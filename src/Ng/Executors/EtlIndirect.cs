/*
 * Runs an extract, transform and load pass through a private SQLite file used as a staging
 * database. Extraction hands a source reader adapter and the SQLite context to an extract
 * executor, transformation hands the SQLite manager to a transform executor, and loading hands the
 * SQLite context and a target writer adapter to a load executor. The file path is chosen during
 * construction and kept for the object's lifetime. The connection is built then, but only the
 * first of ExtractAsync, TransformAsync or LoadAsync to run creates the file, opens the connection
 * and adds three bookkeeping tables. Disposal releases the registered functions, the connection
 * and the manager, then deletes the file.
 */
using Microsoft.Data.Sqlite;
using Calsafen.ETL.Lib.Adapters;
using Calsafen.ETL.Lib.Adapters.Implementation;
using Calsafen.ETL.Lib.Adapters.Implementation.DataTable;
using Calsafen.ETL.Lib.Adapters.Implementation.MariaDb;
using Calsafen.ETL.Lib.Adapters.Implementation.SqlServer;
using Calsafen.ETL.Lib.Database.Macros;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.Sqlite;
using Calsafen.ETL.Lib.Ng.DatabaseContexts;
using Calsafen.ETL.Lib.Database.Sqlite.Functions;
using Calsafen.ETL.Lib.Etl;
using static Calsafen.ETL.Lib.Etl.Etl;
using Calsafen.ETL.Lib.Etl.Graph;
using Calsafen.ETL.Lib.Etl.Transform.Result;
using Calsafen.ETL.Lib.Ng.Executors.Extract;
using Calsafen.ETL.Lib.Ng.Executors.Load;
using Calsafen.ETL.Lib.Ng.Executors.Transform;

namespace Calsafen.ETL.Lib.Ng.Executors;

/// <summary>
/// Indirect ETL coordinator that delegates all work to sandbox executors.
/// ExtractAsync() → EtlSandboxExtractExecutor, TransformAsync() → EtlSandboxTransformExecutor,
/// LoadAsync() → EtlSandboxLoadExecutor. Owns the SqliteConnection lifecycle.
/// SqlMacroProcessor is instantiated directly as SqliteSqlMacroProcessor.
/// </summary>
public class EtlIndirect : IEtl, IDisposable, IAsyncDisposable, IEtlStepNotification
{
    #region Private Members
    // ============================================================
    // 2.1 SqliteConnection, manager, IDisposable for SqliteManager
    // ============================================================
    private readonly IEtlContext _context;
    /// <summary>
    /// Cached once chosen, so every later call of GetTempDatabasePath returns this value without
    /// checking the disk again. This keeps the connection string, the file created on demand and
    /// the file deleted on cleanup on the same path.
    /// </summary>
    private string? _tempDatabasePath;
    /// <summary>
    /// Resolved once from EtlSettings.TemporaryDirectory, falling back to the system temp path, and
    /// reused for every naming attempt.
    /// </summary>
    private string? _tempDirectory;
    /// <summary>
    /// Handle returned when the SQLite functions are registered on the connection. It stays null
    /// until the database is created and is the first thing disposed in CleanupAsync.
    /// </summary>
    private IDisposable? _sqliteFunctionsRegistration;
    /// <summary>
    /// Stays null until CreateSqliteOnDemandAsync has opened the connection, and serves as the flag
    /// that makes that method run its setup only once. TransformAsync relies on it being set after
    /// that call.
    /// </summary>
    private SqliteManager? _sqliteManager;

    /// <summary>
    /// Wraps the single connection built in the constructor. The extract and load executors receive
    /// this context, while the transform executor receives the manager built over the same
    /// connection.
    /// </summary>
    private readonly SqliteDatabaseContext _sqliteDatabaseContext;

    // ============================================================
    // 2.6 Core components / 2.7 Helper methods
    // ============================================================
    private readonly INamingConventions _namingConventions;
    #endregion

    #region Public Events

    // ============================================================
    // 2.1 Constructor (OWNER: Created here)
    // ============================================================
    public EtlIndirect(IEtlContext context)
    {
        // Create SqliteConnection
        var connectionStringBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = GetTempDatabasePath()
        };
        // Only the connection object is built here. No file is created and the connection is not
        // opened until CreateSqliteOnDemandAsync runs.
        var connection = new SqliteConnection(connectionStringBuilder.ToString());
        _sqliteDatabaseContext = new SqliteDatabaseContext(connection);

        // The context is assigned after the path is chosen, since GetTempDatabasePath reads only
        // settings and its own fields.
        _context = context;

        // Initialize naming conventions (provided by context or created default)
        _namingConventions = _context.NamingConventions ?? new DefaultNamingConventions(context.TransformDefinition);
    }

    /// <summary>
    /// Event wrapper that is raised in context of the step started, used by external adapters.
    /// </summary>
    public event EventHandler<TransformationStepStartedEventArgs>? TransformationStepStarted;

    /// <summary>
    /// Event wrapper that is raised in context of the step finished, used by external adapters.
    /// </summary>
    public event EventHandler<TransformationStepFinishedEventArgs>? TransformationStepFinished;

    /// <summary>
    /// Forwards TransformationStepStarted from the sandbox transform executor.
    /// </summary>
    private void OnSandboxStepStarted(object? sender, TransformationStepStartedEventArgs args)
    {
        // Re-raises with this object as sender, so subscribers see the coordinator rather than the
        // short-lived executor. The event args pass through unchanged, and nothing is raised when
        // no one has subscribed.
        TransformationStepStarted?.Invoke(this, args);
    }

    /// <summary>
    /// Forwards TransformationStepFinished from the sandbox transform executor.
    /// </summary>
    private void OnSandboxStepFinished(object? sender, TransformationStepFinishedEventArgs args)
    {
        // Same forwarding for the finished notification, with this object replacing the executor
        // as sender.
        TransformationStepFinished?.Invoke(this, args);
    }

    // ============================================================
    // 2.2 IDisposable - synchronous (cannot await DisposeAsync)
    // ============================================================
    void IDisposable.Dispose() => CleanupAsync().GetAwaiter().GetResult();

    // ============================================================
    // 2.3 IAsyncDisposable
    // ============================================================
    async ValueTask IAsyncDisposable.DisposeAsync()
    {
        // Both disposal paths end in CleanupAsync; the synchronous IDisposable path blocks the
        // calling thread until the same task completes.
        await CleanupAsync().ConfigureAwait(false);
    }
    #endregion

    #region Operation methods

    // ============================================================
    // ExtractAsync — delegates to EtlSandboxExtractExecutor
    // ============================================================
    public async Task ExtractAsync(CancellationToken cancellationToken = default)
    {
        // 1. Ensure SQLite (creates the SqliteManager and tables if not already created)
        await CreateSqliteOnDemandAsync(cancellationToken).ConfigureAwait(false);

        // 2. Create source adapter from _context.Source
        var sourceAdapter = CreateReaderAdapter(_context.Source);

        // The finally block runs whether the executor constructor or the extraction throws, so the
        // adapter is always released. An adapter that implements both interfaces is disposed only
        // asynchronously.
        try
        {
            // 3. Create sandbox extract executor
            var executor = new EtlSandboxExtractExecutor(
                _context.TransformDefinition,
                sourceAdapter,
                _sqliteDatabaseContext,
                _namingConventions);

            // 4. Delegate extraction
            await executor.ExtractAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // 5. Dispose the source adapter
            if (sourceAdapter is IAsyncDisposable asyncSourceDisposable)
                await asyncSourceDisposable.DisposeAsync().ConfigureAwait(false);
            else if (sourceAdapter is IDisposable syncSourceDisposable)
                syncSourceDisposable.Dispose();
        }
    }

    // ============================================================
    // TransformAsync — delegates to EtlSandboxTransformExecutor
    // ============================================================
    public async Task<IList<StepResult>> TransformAsync(CancellationToken cancellationToken = default)
    {
        // Check for zero steps
        if (!_context.TransformDefinition.Steps.Any())
            return new List<StepResult>();

        // 1. Ensure SQLite
        await CreateSqliteOnDemandAsync(cancellationToken).ConfigureAwait(false);

        // 2. Create sandbox transform executor using external SqliteManager wrapper
        var executor = new EtlSandboxTransformExecutor(
            _context.TransformDefinition,
            _sqliteManager!,
            _namingConventions,
            new SqliteSqlMacroProcessor(),
            new StepGraphResolver(),
            new DatabaseSchemaTracker(_sqliteManager!, _namingConventions),
            _context.Debugger);

        // 3. Wire up event forwarding
        EventHandler<TransformationStepStartedEventArgs> stepStartedHandler = OnSandboxStepStarted;
        // The handlers are kept in locals so the delegates added here are exactly the ones removed
        // in the finally block.
        EventHandler<TransformationStepFinishedEventArgs> stepFinishedHandler = OnSandboxStepFinished;
        // Subscribed before the executor's TransformAsync is called, so any step events raised
        // during that call reach this object's subscribers.
        executor.TransformationStepStarted += stepStartedHandler;
        executor.TransformationStepFinished += stepFinishedHandler;

        try
        {
            // 4. Delegate transformation
            var results = await executor.TransformAsync(cancellationToken).ConfigureAwait(false);

            // The executor's list is returned as is. With zero steps the early return above gives
            // a new empty list without ever creating the SQLite file.
            return results;
        }
        finally
        {
            // 5. Unregister event handlers (prevent memory leaks)
            executor.TransformationStepStarted -= stepStartedHandler;
            // Removal runs even when the transformation throws or is cancelled, so the executor
            // keeps no reference to this object afterwards.
            executor.TransformationStepFinished -= stepFinishedHandler;
        }
    }

    // ============================================================
    // LoadAsync — delegates to EtlSandboxLoadExecutor
    // ============================================================
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // 1. Ensure SQLite
        await CreateSqliteOnDemandAsync(cancellationToken).ConfigureAwait(false);

        // 2. Create target adapter from _context.Target
        var targetAdapter = CreateWriterAdapter(_context.Target, _context.WritingMode);

        // Same pattern as extraction: the target adapter is disposed in the finally block,
        // asynchronously when it supports that. When the context has no OutputTableMapper, an
        // identity mapping is passed, so an output table named "orders" is handed over under the
        // name "orders".
        try
        {
            // 3. Create sandbox load executor
            var executor = new EtlSandboxLoadExecutor(
                _context.TransformDefinition,
                _sqliteDatabaseContext,
                _namingConventions,
                targetAdapter);

            // 4. Delegate loading
            await executor.LoadAsync(_context.OutputTableMapper ?? (name => name), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // 5. Dispose the target adapter
            if (targetAdapter is IAsyncDisposable asyncTargetDisposable)
                await asyncTargetDisposable.DisposeAsync().ConfigureAwait(false);
            else if (targetAdapter is IDisposable syncTargetDisposable)
                syncTargetDisposable.Dispose();
        }
    }

    #endregion

    #region Utilities

    // ============================================================
    // 2.5 Sqlite file path logic
    // ============================================================
    public string GetTempDatabasePath()
    {
        // After the first call, made from the constructor, this returns the cached path even if a
        // file has since appeared there.
        if (_tempDatabasePath != null)
            return _tempDatabasePath;

        if (_tempDirectory == null)
        {
            // The configured directory takes precedence over the system temp path and is kept for
            // any later retries.
            _tempDirectory = EtlSettings.TemporaryDirectory ?? System.IO.Path.GetTempPath();
        }

        // Local to this call, so numbering starts fresh whenever a path has to be found.
        var count = 0;
        // The loop runs at least once because the path starts null; the first name has no counter,
        // and each later collision appends "-1", "-2" and so on. Example: if
        // "calsafen-transform-2024...00.db" exists, the next try is "...00-1.db". The timestamp is
        // re-read each pass, so it can differ between tries.
        while (_tempDatabasePath == null || System.IO.File.Exists(_tempDatabasePath))
        {
            // The counter is bumped before the name is built, so the first pass already leaves
            // count at 1.
            count++;
            // The choice between the plain and the suffixed name depends on whether an earlier
            // pass set the path, not on count. Trace: the first pass sets count to 1 and builds a
            // name with no suffix. If that file exists, the second pass sets count to 2, so the
            // first suffixed name ends in "-2", then "-3", and so on.
            _tempDatabasePath = _tempDatabasePath != null
                    ? System.IO.Path.Combine(
                        _tempDirectory,
                        "calsafen-transform-"
                        + DateTime.Now.ToString("yyyyMMddHHmmssff")
                        + "-" + count + ".db")
                    : System.IO.Path.Combine(
                        _tempDirectory,
                        "calsafen-transform-"
                        + DateTime.Now.ToString("yyyyMMddHHmmssff")
                        + ".db");
        }
        // Returned only after a pass finds no existing file; the file itself is not created here.
        return _tempDatabasePath;
    }

    /// <summary>
    /// Creates the SQLite database on demand (SqliteManager, tables, schema).
    /// </summary>
    private async Task CreateSqliteOnDemandAsync(CancellationToken cancellationToken)
    {
        // Whichever phase runs first builds the database, and later phases and repeated calls
        // reuse it.
        if (_sqliteManager != null)
            return;

        // The path comes from the constructor's cached value. A file that has appeared there since
        // is deleted; otherwise a missing directory is created. A null Directory skips both
        // branches.
        var fileInfo = new System.IO.FileInfo(GetTempDatabasePath());
        if (fileInfo.Exists)
        {
            fileInfo.Delete();
        }
        else if (fileInfo.Directory?.Exists == false)
        {
            fileInfo.Directory.Create();
        }
        // Creates a zero-length file; SQLite treats an empty file as a new database, so the
        // connection opened below starts with no tables.
        await using (var stream = System.IO.File.Create(fileInfo.FullName))
        {
            // Closing releases the file handle before SQLite opens the file; leaving the using
            // block would dispose the stream either way.
            stream.Close();
        }

        // Register SQLite functions
        _sqliteFunctionsRegistration = SqliteFunction.RegisterFunctions(_sqliteDatabaseContext.Connection);

        // The custom functions are registered on the connection just before it is opened here. The
        // registration handle is kept so CleanupAsync can release it.
        await _sqliteDatabaseContext.Connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        // The manager wraps the now open connection. Assigning it here is what makes later calls
        // take the early return above.
        _sqliteManager = SqliteManager.From(_sqliteDatabaseContext.Connection, false);

        // Create the process bookkeeping tables
        await using (var command = _sqliteManager.CreateCommand())
        {
            // Holds one row per process: descriptive metadata, source and target connection
            // strings, extract and runtime settings, CSV and serialization options, and creation
            // and update timestamps stored as text. IF NOT EXISTS makes the statement do nothing
            // if the table is already present.
            command.CommandText = """
                                  CREATE TABLE IF NOT EXISTS etl_processes
                                  (
                                      id                   INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                                      process_name         TEXT    NOT NULL,
                                      process_description  TEXT,
                                      process_version      TEXT,
                                      process_author       TEXT,
                                      source_connection_string TEXT,
                                      target_connection_string TEXT,
                                      extract_config       TEXT,
                                      buffer_size          INTEGER,
                                      resource_pool_worker_count INTEGER,
                                      stop_on_step_failure INTEGER,
                                      csv_delimiter        TEXT,
                                      csv_quote_char       TEXT,
                                      csv_escape_char      TEXT,
                                      csv_bom_enabled      INTEGER,
                                      csv_header_details   TEXT,
                                      csv_header_columns   TEXT,
                                      json_serialization_settings TEXT,
                                      xml_serialization_settings  TEXT,
                                      created              TEXT NOT NULL,
                                      last_update          TEXT NOT NULL
                                  );
                                  """;
            // Each statement is run on its own command and awaited before the next table is
            // created.
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await using (var command = _sqliteManager.CreateCommand())
        {
            // Holds the steps of a process, with step_index recording their order. No foreign key
            // is declared, so SQLite does not check that process_id matches a row in
            // etl_processes.
            command.CommandText = """
                                  CREATE TABLE IF NOT EXISTS etl_processes_steps
                                  (
                                      id                  INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                                      process_id          INTEGER NOT NULL,
                                      type                TEXT    NOT NULL,
                                      step_index          INTEGER NOT NULL,
                                      step_name           TEXT    NOT NULL,
                                      step_description    TEXT,
                                      step_details        TEXT,
                                      created             TEXT NOT NULL,
                                      last_update         TEXT NOT NULL
                                  );
                                  """;
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await using (var command = _sqliteManager.CreateCommand())
        {
            // Holds a per-table record for a process, with the column list and primary key stored
            // as text. process_id is likewise not enforced by a foreign key.
            command.CommandText = """
                                  CREATE TABLE IF NOT EXISTS etl_processed_table_states
                                  (
                                      id                  INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                                      process_id          INTEGER NOT NULL,
                                      table_name          TEXT    NOT NULL,
                                      columns             TEXT,
                                      primary_key         TEXT,
                                      created             TEXT NOT NULL,
                                      last_update         TEXT NOT NULL
                                  );
                                  """;
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Runs last, after the three bookkeeping tables exist, on the same manager and connection.
        await using (var command = _sqliteManager.CreateCommand())
        {
            command.CommandText = "/* schema script */";
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }
    #endregion

    #region Helpers

    // ============================================================
    // 2.4 _context.Source/Target reader/writer inline creation
    // ============================================================
    private IDataReaderAdapter CreateReaderAdapter(IEtlDatabaseContext databaseContext) =>
        databaseContext switch
        {
            SqlServerDatabaseContext sqlServer
                => new SqlServerDataReaderAdapter(sqlServer.Connection, false),
            MariaDbDatabaseContext mariadb
                => new MariaDbDataReaderAdapter(mariadb.Connection, false),
            EtlDataTableCollectionContext dataTable
                => new EtlDataTableDataReaderAdapter(dataTable.Tables),
            _ => throw new NotSupportedException(
                $"Database context type '{databaseContext.GetType().Name}' is not supported as read connection.")
        };

    /// <summary>
    /// Mirrors the reader factory: the runtime type of the context picks the writer. SQL Server and
    /// MariaDB writers receive the writing mode, while the data-table writer works on the context's
    /// Tables collection without it. Any other context type throws NotSupportedException naming
    /// that type.
    /// </summary>
    private IDataWriterAdapter CreateWriterAdapter(IEtlDatabaseContext databaseContext, WritingMode writingMode) =>
        databaseContext switch
        {
            SqlServerDatabaseContext sqlServer
                => new SqlServerDataWriterAdapter(sqlServer.Connection, writingMode, false),
            MariaDbDatabaseContext mariadb
                => new MariaDbDataWriterAdapter(mariadb.Connection, writingMode, false),
            EtlDataTableCollectionContext dataTable
                => new EtlDataTableDataWriterAdapter(dataTable.Tables),
            _ => throw new NotSupportedException(
                $"Write database context type '{databaseContext.GetType().Name}' is not supported.")
        };

    /// <summary>
    /// Releases the SQLite resources and deletes the temporary database file.
    /// </summary>
    public async Task CleanupAsync(CancellationToken cancellationToken = default)
    {
        // Dispose the registered SQLite functions
        _sqliteFunctionsRegistration?.Dispose();

        // Dispose underlying connection via SqliteDatabaseContext
        await _sqliteDatabaseContext.Connection.DisposeAsync().ConfigureAwait(false);

        // Dispose SqliteManager
        if (_sqliteManager != null)
            await _sqliteManager.DisposeAsync().ConfigureAwait(false);

        // Delete temp database file
        await EtL.Connections.Tools.Files.TryDeleteAsync(GetTempDatabasePath(), false, 3, cancellationToken).ConfigureAwait(false);
    }
    #endregion
}
