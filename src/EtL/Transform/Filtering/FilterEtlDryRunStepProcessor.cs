using System.Runtime.CompilerServices;

using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Definition.Steps.Filtering;
using Calsafen.ETL.Lib.Etl.Tables;
using Calsafen.ETL.Lib.Helpers;

namespace Calsafen.ETL.Lib.Etl.Transform.Filtering;

/// <summary>
/// Represents a processor for filtering steps in an Extract, Transform, Load (ETL) process.
/// </summary>
public class FilterEtlDryRunStepProcessor : IEtlDryRunStepProcessor
{
    private readonly FilterStep _step;
    private readonly EtlDataTableCollection _tableCollection;
    private readonly Database.Naming.INamingConventions _context;

    /// <summary>
    /// Initializes a new instance of the <see cref="FilterEtlDryRunStepProcessor" /> class.
    /// </summary>
    /// <param name="step">The filter step to process.</param>
    /// <param name="tableCollection">The table collection containing the data to be processed.</param>
    /// <param name="context">The naming conventions used to resolve table names.</param>
    public FilterEtlDryRunStepProcessor(FilterStep step, EtlDataTableCollection tableCollection, Database.Naming.INamingConventions context)
    {
        _step            = step;
        _tableCollection = tableCollection;
        _context         = context;
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<EtlDataTable> GetSchema(
        // ReSharper disable once UnusedParameter.Local
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Only the first source table is used, and any further source tables of the step are
        // ignored.
        var sourceTableName = TableNamesEnumerator.EnumerateSourceTableNames(
                _step, _context, new EtlTableCollectionNamesReader(_tableCollection, _context), false)
            .FirstOrDefault();
            
        // If no source table can be resolved, the step produces no schema instead of throwing.
        if (sourceTableName == null)
        { 
            yield break;
        }
            
        var sourceTable = _tableCollection[sourceTableName];

        // A filter removes rows but keeps every column, so the target layout is a clone of the
        // source table, named as the later steps read it.
        var targetTable = sourceTable.Clone(_context.GetTargetTableName(_step));
        // The new table is registered in the collection, so later steps in the test run can find
        // it as their source.
        _tableCollection.Add(targetTable);
            
        yield return targetTable;
    }
}
