using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Definition.Steps.Joining;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Definition.Steps.Aggregation;
using Calsafen.ETL.Lib.Helpers;
using Calsafen.ETL.Lib.Etl.Tables;
using System.Collections.Generic;

namespace Calsafen.ETL.Lib.Etl.Transform.Joining;

/// <summary>
/// Processes a JoinStep in dry-run mode. Produces an output table schema without writing data.
/// </summary>
public class JoinEtlDryRunStepProcessor : IEtlDryRunStepProcessor
{
    /// <summary>
    /// The join step configuration.
    /// </summary>
    private readonly JoinStep JoinStep;

    /// <summary>
    /// Collection of tables resolved/parsed from previous ETL steps.
    /// </summary>
    private readonly EtlDataTableCollection TableCollection;

    /// <summary>
    /// Naming conventions used for resolving table names.
    /// </summary>
    private readonly INamingConventions NamingConventions;

    /// <summary>
    /// Initializes a new instance of the <see cref="JoinEtlDryRunStepProcessor"/> class.
    /// </summary>
    /// <param name="step">The join step configuration.</param>
    /// <param name="tableCollection">The collection of available tables with their schemas.</param>
    /// <param name="context">Naming conventions for table/schema mapping.</param>
    public JoinEtlDryRunStepProcessor(JoinStep step, EtlDataTableCollection tableCollection, INamingConventions context)
    {
        // Nothing is checked here. A null step or collection fails only when GetSchema is
        // enumerated.
        JoinStep = step;
        TableCollection = tableCollection;
        NamingConventions = context;
    }

    /// <summary>
    /// Produces the output DataTable definition for the join without executing data writes.
    /// </summary>
    /// <param name="cancellationToken">A cancellation token.</param>
    /// <returns>An asynchronous sequence containing the produced output EtlDataTable.</returns>
    public async IAsyncEnumerable<EtlDataTable> GetSchema([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Resolve legacy source table names referenced by this step.
        List<string> legacySourceTableNames = [.. TableNamesEnumerator.EnumerateSourceTableNames(JoinStep, NamingConventions, new EtlTableCollectionNamesReader(TableCollection, NamingConventions))];

        // Initialize the result table with an id-based stable name
        EtlDataTable result = new(
            NamingConventions.GetTargetTableName(JoinStep), // The name the later steps read it under
            StringComparison.OrdinalIgnoreCase);

        // For each source table, add any new columns to the result (set-union of columns)
        foreach (string table in legacySourceTableNames)
        {
            // The indexer returns null for a name it cannot resolve, so a missing source only
            // narrows the union. With no resolvable sources, the result has no columns but is
            // still registered and returned.
            EtlDataTable? dataTable = TableCollection[table];
            if (dataTable is null)
            {
                continue; // we can't resolve this table; skip
            }

            foreach (EtlDataColumn column in dataTable.Columns)
            {
                // Lookup by name is case-insensitive because of OrdinalIgnoreCase, so "Id" and
                // "ID" count as one column. The first table in source order that has a name
                // decides that column's definition.
                if (result.Columns[column.ColumnName] is null)
                {
                    // The column object is added as it stands. A name that is already present is
                    // never added a second time, so a key column shared by every source appears
                    // only once.
                    result.Columns.Add(column);
                }
            }
        }

        // Register the result table so subsequent steps can reference it
        TableCollection.Add(result);
        // The result is added to the collection before it is yielded, so a caller that stops
        // enumerating at this point still sees it registered.
        yield return result;
    }
}
