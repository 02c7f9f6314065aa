/*
 * Ties a DbTransaction to the SqliteManager that began it, so the manager learns when the
 * transaction ends. Commit, rollback and both dispose paths each act on the transaction first and
 * call EndTransaction only after that call returns, in sync and async forms alike.
 */
using Microsoft.Data.Sqlite;
using System.Data.Common;

namespace Calsafen.ETL.Lib.Database.Sqlite;

public class SqliteSandboxTransaction : ISandboxTransaction, IDisposable, IAsyncDisposable
{
    private readonly SqliteManager _manager;
    /// <summary>
    /// Held as the general DbTransaction type; the SQLite-specific form is reached only through
    /// AsSqliteTransaction.
    /// </summary>
    private readonly DbTransaction _transaction;

    public SqliteSandboxTransaction(SqliteManager manager, DbTransaction transaction)
    {
        _manager = manager;
        _transaction = transaction;
    }

    public async Task CommitAsync(CancellationToken cancellationToken = default)
    {
        // If the commit throws, EndTransaction is not reached here; disposing the wrapper
        // afterwards still returns it.
        await _transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        _manager.EndTransaction();
    }

    public async Task RollbackAsync(CancellationToken cancellationToken = default)
    {
        await _transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
        _manager.EndTransaction();
    }

    public void Commit()
    {
        _transaction.Commit();
        _manager.EndTransaction();
    }

    public void Rollback()
    {
        _transaction.Rollback();
        _manager.EndTransaction();
    }

    void IDisposable.Dispose()
    {
        // Dispose also returns the connection, so commit followed by dispose calls
        // EndTransaction twice.
        _transaction.Dispose();
        _manager.EndTransaction();
    }

    async ValueTask IAsyncDisposable.DisposeAsync()
    {
        await _transaction.DisposeAsync();
        _manager.EndTransaction();
    }

    public SqliteTransaction AsSqliteTransaction()
    {
        // Throws InvalidCastException if the constructor was given a transaction that is not a
        // SqliteTransaction.
        return (SqliteTransaction)_transaction;
    }
}
