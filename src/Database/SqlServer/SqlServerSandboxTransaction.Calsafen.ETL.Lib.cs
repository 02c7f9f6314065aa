/*
 * Wraps a DbTransaction for a SqlServerManager and ties its end to the manager. Each commit,
 * rollback or dispose path first finishes the wrapped transaction, then calls the manager's
 * ReleaseTransaction. If the wrapped call throws, the release step is skipped.
 * AsSqlServerTransaction exposes the underlying SqlTransaction for callers that need
 * provider-specific access.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace Calsafen.ETL.Lib.Database.SqlServer;

public sealed class SqlServerSandboxTransaction : ISandboxTransaction, IDisposable, IAsyncDisposable
{
    private readonly SqlServerManager _manager;

    /// <summary>
    /// IsTransactionInProgress treats the transaction as finished once this object's Connection
    /// turns null.
    /// </summary>
    private readonly DbTransaction m_implementation;

    public SqlServerSandboxTransaction(SqlServerManager manager, DbTransaction transaction)
    {
        _manager = manager;
        m_implementation = transaction;
    }

    /// <summary>
    /// True until the transaction is committed or rolled back.
    /// </summary>
    public bool IsTransactionInProgress => m_implementation.Connection != null;

    public async Task CommitAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        // ReleaseTransaction runs only after a successful commit; if the commit throws, the manager stays open.
        await m_implementation.CommitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        _manager.ReleaseTransaction();
    }

    public async Task RollbackAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        await m_implementation.RollbackAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        _manager.ReleaseTransaction();
    }

    public void Commit()
    {
        m_implementation.Commit();
        _manager.ReleaseTransaction();
    }

    public void Rollback()
    {
        m_implementation.Rollback();
        _manager.ReleaseTransaction();
    }

    /// <summary>
    /// Disposing without a commit also releases the manager's transaction, after the wrapped
    /// transaction is disposed.
    /// </summary>
    void IDisposable.Dispose()
    {
        m_implementation.Dispose();
        _manager.ReleaseTransaction();
    }

    async ValueTask IAsyncDisposable.DisposeAsync()
    {
        await m_implementation.DisposeAsync();
        _manager.ReleaseTransaction();
    }

    public SqlTransaction AsSqlServerTransaction()
    {
        // The cast throws InvalidCastException if the wrapped DbTransaction is not a
        // SqlTransaction.
        return (SqlTransaction)m_implementation;
    }
}
