using System;
using System.Threading;
using System.Threading.Tasks;

namespace Calsafen.ETL.Lib.Ng.Executors.Load
{
    public interface IEtlLoadExecutor
    {
        /// <summary>
        /// Gets or sets a boolean value indicating whether to include verbose data tables during the load/transfering operation.
        /// </summary>
        public bool IncludeVerboseTables { get; set; }

        /// <summary>
        /// Writes the results using the table names unchanged.
        /// </summary>
        public Task LoadAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Each result table name passes through targetTableMapper before it is written.
        /// </summary>
        public Task LoadAsync(Func<string, string> targetTableMapper,
            CancellationToken cancellationToken = default);
    }
}
