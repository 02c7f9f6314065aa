/*
 * Declares schema lookups over an IDataReaderAdapter: source tables arrive as an async stream of
 * EtlDataTable, target tables as EtlDryRunDataTable. Steps are chosen by passing IStep objects or
 * a collection of integer step ids. Single-step target overloads take an id or an IStep and return
 * one Task instead of a stream.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Calsafen.ETL.Lib.Adapters;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Definition.Steps;

namespace Calsafen.ETL.Lib.Etl.DryRun
{
    public interface IEtlDryRun
    {
        public IAsyncEnumerable<EtlDataTable> GetSourceTables(
            IDataReaderAdapter dataReader,
            IEnumerable<IStep> steps,
            CancellationToken cancellationToken = default);

        public IAsyncEnumerable<EtlDataTable> GetSourceTables(
            IDataReaderAdapter dataReader,
            IReadOnlyCollection<int> steps,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// This overload takes no step argument, so it does not itself narrow which steps are
        /// covered.
        /// </summary>
        public IAsyncEnumerable<EtlDataTable> GetSourceTables(
            IDataReaderAdapter dataReader,
            CancellationToken cancellationToken = default);


        public IAsyncEnumerable<EtlDryRunDataTable> GetTargetTables(
            IDataReaderAdapter dataReader,
            IEnumerable<IStep> steps,
            CancellationToken cancellationToken = default);
    
        public Task<EtlDryRunDataTable> GetTargetTables(
            IDataReaderAdapter dataReader,
            int stepId,
            CancellationToken cancellationToken = default);

        public IAsyncEnumerable<EtlDryRunDataTable> GetTargetTables(
            IDataReaderAdapter dataReader,
            IReadOnlyCollection<int> steps,
            CancellationToken cancellationToken = default);

        public Task<EtlDryRunDataTable> GetTargetTables(
            IDataReaderAdapter dataReader,
            IStep step,
            CancellationToken cancellationToken = default);
    }
}
