/*
 * Runs extract, transform and load inside one SQL Server database that acts as both source and
 * target. The constructor checks the context, then builds one SqlServerManager, one set of naming
 * conventions and one DatabaseSchemaTracker. The extract executor, and the transform and load
 * executors created per call, all share these. Step events from the transform executor are raised
 * again with this object as sender. Disposal removes tables named with the temp and output
 * prefixes, then disposes the manager.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Data.Common;
using System.Threading.Tasks;
using Calsafen.ETL.Lib.Adapters.Implementation;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.SqlServer;
using Calsafen.ETL.Lib.Database.Macros;
using Calsafen.ETL.Lib.Etl.Graph;
using Calsafen.ETL.Lib.Etl.Transform.Result;
using Calsafen.ETL.Lib.Ng.DatabaseContexts;
using Calsafen.ETL.Lib.Ng.Executors.Extract;
using Calsafen.ETL.Lib.Ng.Executors.Load;
using Calsafen.ETL.Lib.Ng.Executors.Transform;

namespace Calsafen.ETL.Lib.Ng.Executors;

using Etl = Calsafen.ETL.Lib.Etl.Etl;

public class EtlSqlServerDirect : IEtl, IDisposable, IAsyncDisposable, IEtlStepNotification
{
    /// <summary>
    /// Raised only while TransformAsync is running, forwarded from the inner transform executor
    /// with this instance as sender.
    /// </summary>
    public event EventHandler<Etl.TransformationStepFinishedEventArgs>? TransformationStepFinished;

    public event EventHandler<Etl.TransformationStepStartedEventArgs>? TransformationStepStarted;

    private readonly IEtlContext context;
    private readonly IEtlExtractExecutor extractExecutor;
    private readonly INamingConventions namingConventions;
    /// <summary>
    /// One tracker shared by the extract and transform executors, so both work from the same
    /// instance.
    /// </summary>
    private readonly DatabaseSchemaTracker databaseSchemaTracker;
    /// <summary>
    /// Built from the source connection, which must match the target's, so it serves both sides; it
    /// is disposed with this object.
    /// </summary>
    private readonly SqlServerManager sqlServerDatabaseManager;

    /// <summary>
    /// Throws ArgumentException before any member is set, so a rejected context never creates a
    /// manager or executor.
    /// </summary>
    public EtlSqlServerDirect(IEtlContext context)
    {
        if (context.Source is not SqlServerDatabaseContext sqlServerDirectContext)
        {
            throw new ArgumentException("Source must be sql server without PROXY.");
        }
        if (context.Target is not SqlServerDatabaseContext sqlServerDirectContext2)
        {
            throw new ArgumentException("Target must be sql server without PROXY.");
        }
        // The ordinal comparison of full connection strings is the only same-database check, so
        // two strings naming one database in different forms are rejected.
        // Compared after normalising, as EtlFactory compares them, so key order and spacing do not
        // matter.
        if (!string.Equals(new SqlConnectionStringBuilder(sqlServerDirectContext.Connection.ConnectionString).ToString(), new SqlConnectionStringBuilder(sqlServerDirectContext2.Connection.ConnectionString).ToString()))
        {
            throw new ArgumentException("Source and target must be the same database.");
        }
        if (context.Source is not SqlServerDatabaseContext)
        {
            throw new ArgumentException("Source using PROXY!");
        }
        this.context = context;
        sqlServerDatabaseManager = SqlServerManager.Create(((SqlServerDatabaseContext)this.context.Source).Connection);
        // Falls back to default conventions built from the transform definition when the context
        // supplies none.
        namingConventions = context.NamingConventions ?? new DefaultNamingConventions(context.TransformDefinition, true);
        databaseSchemaTracker = new DatabaseSchemaTracker(sqlServerDatabaseManager, namingConventions);
        // Built once here, so repeated ExtractAsync calls reuse the same executor.
        extractExecutor = new EtlDirectSqlServerExtractExecutor(sqlServerDirectContext, namingConventions, databaseSchemaTracker, this.context.TransformDefinition);
    }

    public Task ExtractAsync(CancellationToken cancellationToken = default)
    {
        return extractExecutor.ExtractAsync(cancellationToken);
    }

    public async Task<IList<StepResult>> TransformAsync(CancellationToken cancellationToken = default)
    {
        // A new executor on each call, sharing the manager, conventions and schema tracker with
        // the other phases.
        EtlSqlServerTransformExecutor executor = new EtlSqlServerTransformExecutor(context.TransformDefinition, sqlServerDatabaseManager, namingConventions, new SqlServerSqlMacroProcessor(), new StepGraphResolver(), databaseSchemaTracker, null, 1);
        // Kept in locals so that the delegates removed in the finally block are exactly the ones
        // subscribed.
        EventHandler<Etl.TransformationStepStartedEventArgs> handlerStarted = OnTransformationStepStarted;
        EventHandler<Etl.TransformationStepFinishedEventArgs> handlerFinished = OnTransformationStepFinished;
        try
        {
            executor.TransformationStepStarted += handlerStarted;

            executor.TransformationStepFinished += handlerFinished;

            return await executor.TransformAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
        finally
        {
            // Runs even when TransformAsync throws or is cancelled, so the short-lived executor
            // keeps no handler pointing back at this object.
            executor.TransformationStepStarted -= handlerStarted;
            executor.TransformationStepFinished -= handlerFinished;
        }
    }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // The context's writing mode decides whether an existing table of the same name is
        // replaced or appended to.
        await new EtlDirectSqlServerLoadExecutor(context.TransformDefinition, sqlServerDatabaseManager, namingConventions, context.WritingMode).LoadAsync(context.OutputTableMapper, cancellationToken);
    }

    public async Task CleanupAsync(CancellationToken cancellationToken = default)
    {
        // Each name returned for the temp prefix followed by % is removed one at a time; any
        // failure stops the loop and skips the output-prefix pass.
        string[] tables = await sqlServerDatabaseManager.GetTableNames(namingConventions.TempTablePrefix + "%", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        foreach (string name in tables)
        {
            await this.sqlServerDatabaseManager.RemoveObject(name, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }

        // Second pass, for the output prefix, runs only after every temp-prefix removal has
        // succeeded.
        tables = await sqlServerDatabaseManager.GetTableNames(namingConventions.OutputPrefix + "%", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        foreach (string name in tables)
        {
            await this.sqlServerDatabaseManager.RemoveObject(name, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    /// <summary>
    /// Blocks on CleanupAsync, which needs the manager, so cleanup must come before the manager is
    /// disposed. The inner finally disposes the manager even when cleanup fails, and the empty
    /// catch swallows exceptions from both, so Dispose does not throw.
    /// </summary>
    public void Dispose()
    {
        try
        {
            try
            {
                CleanupAsync().GetAwaiter().GetResult();
            }
            finally
            {
                sqlServerDatabaseManager.Dispose();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Same order as Dispose, but awaited: cleanup first, then manager disposal regardless of the
    /// outcome, with every exception discarded.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            try
            {
                await CleanupAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
            finally
            {
                await sqlServerDatabaseManager.DisposeAsync();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Swaps the inner executor as sender for this object; nothing happens when there are no
    /// subscribers.
    /// </summary>
    private void OnTransformationStepStarted(object sender, Etl.TransformationStepStartedEventArgs args)
    {
        this.TransformationStepStarted?.Invoke(this, args);
    }

    private void OnTransformationStepFinished(object sender, Etl.TransformationStepFinishedEventArgs args)
    {
        this.TransformationStepFinished?.Invoke(this, args);
    }
}
