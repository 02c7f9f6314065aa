/*
 * Works out, without touching data, the table a group step would output. It clones the step's
 * first source table under the step's target name, appends the columns the group action writes,
 * stores the clone in the shared table collection and yields it once. If no source name is found,
 * nothing is yielded or stored.
 */
using System.Runtime.CompilerServices;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Definition.Steps.Group;
using Calsafen.ETL.Lib.Definition.Steps.Group.Actions;
using Calsafen.ETL.Lib.Etl.Tables;
using Calsafen.ETL.Lib.Helpers;

namespace Calsafen.ETL.Lib.Etl.Transform.Group;

public class GroupEtlDryRunStepProcessor : IEtlDryRunStepProcessor
{
    private readonly GroupStep _step;
    private readonly EtlDataTableCollection _tableCollection;
    private readonly INamingConventions _context;

    public GroupEtlDryRunStepProcessor(GroupStep step, EtlDataTableCollection tableCollection, INamingConventions context)
    {
        _step = step;
        _tableCollection = tableCollection;
        _context = context;
    }

    public async IAsyncEnumerable<EtlDataTable> GetSchema([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Only the first source name counts; any further sources are ignored.
        var tableName = TableNamesEnumerator.EnumerateSourceTableNames(_step, _context, new EtlTableCollectionNamesReader(_tableCollection, _context), false).FirstOrDefault();
        if (tableName == null) yield break;

        var sourceTable = _tableCollection[tableName];
        // The clone is named as the later steps read it.
        var newTable = sourceTable.Clone(_context.GetTargetTableName(_step));

        if (_step.Action is RecognizeGroupAction recognizeAction)
        {
            // The ?? defaults replace only null, so an empty name is kept as given.
            string keyColumn = recognizeAction.GroupKeyColumn ?? "VASKelicko";
            string countColumn = recognizeAction.GroupCountColumn ?? "SkupinaID";
            newTable.Columns.Add(new EtlDataColumn(keyColumn, typeof(int)));
            newTable.Columns.Add(new EtlDataColumn(countColumn, typeof(int)));
        }
        else if (_step.Action is DeduplicateGroupAction deduplicateAction)
        {
            // With no count column name, the clone keeps exactly the source columns.
            if (!string.IsNullOrEmpty(deduplicateAction.GroupCountColumn))
            {
                newTable.Columns.Add(new EtlDataColumn(deduplicateAction.GroupCountColumn, typeof(long)));
            }
        }

        // Storing the clone here lets later dry-run steps find it by its target name.
        _tableCollection.Add(newTable);
        yield return newTable;
    }
}
