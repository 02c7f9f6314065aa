/*
 * Computes the schema a split step would produce without touching the database. It resolves the
 * first source table name from the in-memory table collection and clones that table under the
 * step's target name. The clone is then added to the shared collection and yielded. Nothing is
 * yielded when no source name resolves.
 */
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Definition.Steps.Splitting;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Etl.Debugging;
using Calsafen.ETL.Lib.Etl.Tables;
using Calsafen.ETL.Lib.Helpers;

namespace Calsafen.ETL.Lib.Etl.Transform.Splitting;

public class SplitEtlDryRunStepProcessor : IEtlDryRunStepProcessor
{
    private readonly SplitStep _step;
    private readonly EtlDataTableCollection _tableCollection;
    private readonly INamingConventions _namingConventions;

    public SplitEtlDryRunStepProcessor(SplitStep step, EtlDataTableCollection tableCollection, INamingConventions context)
    {
        _step = step;
        _tableCollection = tableCollection;
        _namingConventions = context;
    }

    public async IAsyncEnumerable<EtlDataTable> GetSchema([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        TableNamesReader sourceReader = new EtlTableCollectionNamesReader(_tableCollection, _namingConventions);
        // Only the first resolved source name is used; any further names are ignored.
        var sourceName = TableNamesEnumerator.EnumerateSourceTableNames(_step, _namingConventions, sourceReader).FirstOrDefault();

        if (sourceName == null)
            yield break;

        var table = _tableCollection[sourceName]
            .Clone(_namingConventions.GetTargetTableName(_step));

        // Registering the clone in the shared collection lets later dry-run steps look up this
        // target by name.
        _tableCollection.Add(table);
        yield return table;
    }
}
