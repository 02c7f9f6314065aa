/*
 * Produces the output schema of a deduplicate step without reading any rows. It takes the step's
 * first source table name, resolved against the shared table collection, and clones that table's
 * definition under the step's target table name. It then adds the clone to the same collection and
 * yields it. If no source name resolves, nothing is yielded.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Definition.Steps.Deduplicate;
using Calsafen.ETL.Lib.Helpers;
using Calsafen.ETL.Lib.Etl.Tables;
using System.Linq;

namespace Calsafen.ETL.Lib.Etl.Transform.Deduplication
{
    public class DeduplicateEtlDryRunStepProcessor : IEtlDryRunStepProcessor
    {
        private readonly DeduplicateStep _step;
        private readonly EtlDataTableCollection _tableCollection;
        private readonly INamingConventions _context;

        public DeduplicateEtlDryRunStepProcessor(DeduplicateStep step, EtlDataTableCollection tableCollection, INamingConventions context)
        {
            _step = step;
            _tableCollection = tableCollection;
            _context = context;
        }

        public async IAsyncEnumerable<EtlDataTable> GetSchema([EnumeratorCancellation] CancellationToken cancellationToken = default(CancellationToken))
        {
            var tableName = _step.EnumerateSourceTableNames(_context, new EtlTableCollectionNamesReader(_tableCollection, _context), false).FirstOrDefault();

            if (tableName == null)
            {
                yield break;
            }

            // The clone takes the target name from the naming conventions. Adding it changes the
            // collection passed to the constructor, so anyone holding that collection can see the
            // new table.
            var dataTable = _tableCollection[tableName].Clone(_context.GetTargetTableName(_step));
            _tableCollection.Add(dataTable);
            yield return dataTable;
        }
    }
}
