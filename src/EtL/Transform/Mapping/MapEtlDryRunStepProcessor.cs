using System.Runtime.CompilerServices;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Definition.Steps.Mapping;
using Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns;
using Calsafen.ETL.Lib.Etl.Tables;
using Calsafen.ETL.Lib.Helpers;

namespace Calsafen.ETL.Lib.Etl.Transform.Mapping;

public class MapEtlDryRunStepProcessor : IEtlDryRunStepProcessor
{
    private readonly MapStep _step;
    private readonly EtlDataTableCollection _tableCollection;
    private readonly INamingConventions _context;

    public MapEtlDryRunStepProcessor(MapStep step, EtlDataTableCollection tableCollection,
        INamingConventions context)
    {
        _step = step;
        _tableCollection = tableCollection;
        _context = context;
    }

    public async IAsyncEnumerable<EtlDataTable> GetSchema(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var sourceTables = TableNamesEnumerator.EnumerateSourceTableNames(_step, _context,
            new EtlTableCollectionNamesReader(_tableCollection, _context), false).ToList();
        // Steps without a target get a name built from the step Id.
        var schemaTable = new EtlDataTable(_step.Target != null
            ? _context.GetTargetTableName(_step)
            : "TableFromStep" + _step.Id);

        foreach (var sourceTableName in sourceTables)
        {
            var sourceTable = _tableCollection[sourceTableName];
            // Names that resolve to no table in the collection are skipped.
            if (sourceTable != null)
                foreach (var col in sourceTable.Columns)
                {
                    if (!_step.MapRemaining)
                    {
                        // Without MapRemaining, a source column is kept only if some single or
                        // multiple column mapping names it as a source, ignoring case.
                        if (!_step.Columns.OfType<ISingleColumnMapping>().Select(singleColumn => singleColumn.SourceName)
                                .Any(colName => string.Equals(colName, col.ColumnName,
                                    StringComparison.OrdinalIgnoreCase)) &&
                            !_step.Columns.OfType<IMultipleColumnMapping>()
                                .SelectMany(multipleColumns => multipleColumns.SourceNames).Any(colName =>
                                    string.Equals(colName, col.ColumnName, StringComparison.OrdinalIgnoreCase)))
                            continue;
                    }

                    // The first source table containing a column name wins; same-named columns in
                    // later tables are skipped.
                    if (schemaTable.Columns[col.ColumnName] == null)
                        schemaTable.Columns.Add(col);
                }
        }

        // The schema table is registered in the shared collection so later steps can resolve it by
        // name.
        _tableCollection.Add(schemaTable);
        yield return schemaTable;
    }
}
