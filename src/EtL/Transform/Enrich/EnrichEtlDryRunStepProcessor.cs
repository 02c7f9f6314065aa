/*
 * Builds the schema a later enrich step would produce, without touching a database, from an
 * in-memory collection of table schemas. GetSchema picks the step's first source table, clones it
 * under the step's target name and makes sure the looked-up column exists. It then registers the
 * clone in the shared collection, so later dry-run steps can resolve it as a source.
 */
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Definition.Steps.Enrich;
using Calsafen.ETL.Lib.Etl.Tables;
using Calsafen.ETL.Lib.Helpers;
using Calsafen.ETL.Lib.Database.Naming;

namespace Calsafen.ETL.Lib.Etl.Transform.Enrich;

public class EnrichEtlDryRunStepProcessor : IEtlDryRunStepProcessor
{
    readonly EnrichStep step;
    readonly EtlDataTableCollection tableCollection;
    readonly INamingConventions conventions;

    public EnrichEtlDryRunStepProcessor(EnrichStep step, EtlDataTableCollection tableCollection, INamingConventions context)
    {
        this.step = step;
        this.tableCollection = tableCollection;
        conventions = context;
    }

    public async IAsyncEnumerable<EtlDataTable> GetSchema([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Names are resolved against the in-memory collection rather than a database, and only the
        // first resolved name is used.
        var navigationTable = TableNamesEnumerator
            .EnumerateSourceTableNames(step, conventions, new EtlTableCollectionNamesReader(tableCollection, conventions)).FirstOrDefault();

        // With no resolvable source, the sequence is empty and the collection is left unchanged.
        if (navigationTable == null)
        {
            yield break;
        }

        // The output schema is a clone of the navigation table with the looked-up column, named
        // as the later steps read it.
        EtlDataTable enrichTable = tableCollection[navigationTable].Clone(conventions.GetTargetTableName(step));
        // An existing column of that name keeps its type; only a missing one is added as a string
        // column.
        if (enrichTable.Columns[step.Column] == null)
            enrichTable.Columns.Add(new EtlDataColumn(step.Column, typeof(string)));

        // Adding the clone to the shared collection lets later dry-run steps find this output as
        // their source.
        tableCollection.Add(enrichTable);

        yield return enrichTable;
    }
}
