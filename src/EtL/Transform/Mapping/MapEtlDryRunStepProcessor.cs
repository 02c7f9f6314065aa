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
        // The table is named as the later steps read it.
        var schemaTable = new EtlDataTable(_context.GetTargetTableName(_step));

        var sources = sourceTables.Select(name => _tableCollection[name]).Where(table => table != null).ToList();

        // Each mapping gives its target column, typed from its source column where it has one and
        // as text otherwise (fixed, sql, auto and multi-column mappings).
        foreach (var mapping in _step.Columns)
            if (schemaTable.Columns[mapping.TargetName] == null)
                schemaTable.Columns.Add((mapping as ISingleColumnMapping)?.SourceName is { } sourceName
                    && sources.Select(table => table.Columns[sourceName]).FirstOrDefault(column => column != null) is { } mapped
                        ? mapped.Clone(mapping.TargetName)
                        : new EtlDataColumn(mapping.TargetName, typeof(string)));

        // Without MapRemaining, only the mapped columns are kept. Names that resolve to no table
        // in the collection are skipped.
        if (_step.MapRemaining)
            foreach (var col in sources.SelectMany(sourceTable => sourceTable.Columns))
            {
                // The first source table containing a column name wins; same-named columns in
                // later tables are skipped.
                if (schemaTable.Columns[col.ColumnName] == null)
                    schemaTable.Columns.Add(col);
            }

        // The schema table is registered in the shared collection so later steps can resolve it by
        // name.
        _tableCollection.Add(schemaTable);
        yield return schemaTable;
    }
}
