using System;
using System.Threading;
using System.Threading.Tasks;

namespace Calsafen.ETL.Lib.Database
{
    /// <summary>
    /// Supports both sync and async commit, rollback and disposal, so one object can serve either
    /// call style.
    /// </summary>
    public interface ISandboxTransaction : IDisposable, IAsyncDisposable
    {
        public Task CommitAsync(CancellationToken cancellationToken = default);

        public Task RollbackAsync(CancellationToken cancellationToken = default);

        public void Commit();

        public void Rollback();
    }
}
