/*
 * Holds, per column name, the rule for resolving a join conflict in that column, and produces
 * copies of that map. Entries are written through the Add overloads or the indexer, read through
 * the indexer, GetKeys and GetAggregationType, and duplicated deeply by Clone. AsResolved builds a
 * new map in which each resolution's custom source order holds only concrete table sources:
 * wildcard sources become one entry per matching table and step sources become the step's source
 * table name.
 */
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps.Aggregation;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Etl.Tables;

namespace Calsafen.ETL.Lib.Definition.Steps.Joining;

/// <summary>
/// Describes how columns should be resolved if a join results in a conflict in that respective column
/// </summary>
public partial class JoinConflictHandling : ICloneable<JoinConflictHandling>
{
    private readonly StringComparer columnNameComparer;
    /// <summary>
    /// Lookups, overwrites and removals all use the comparer passed to the constructor.
    /// </summary>
    private readonly IDictionary<string, JoinResolution?> resolutionByColumnName;

    public JoinConflictHandling() : this(StringComparer.OrdinalIgnoreCase)
    {
    }

    public JoinConflictHandling(StringComparer columnNameComparer)
    {
        this.columnNameComparer = columnNameComparer;
        resolutionByColumnName = new Dictionary<string, JoinResolution?>(columnNameComparer);
    }

    public void Add(string columnName, JoinResolution? resolution)
    {
        // A null resolution is ignored and leaves any existing entry in place; only the indexer
        // setter removes an entry.
        if (resolution == null) return;

        // A later Add for an equal column name replaces the earlier entry.
        resolutionByColumnName[columnName] = resolution;
    }

    public void Add(string columnName, Aggregation.Aggregation? aggregation)
    {
        if (aggregation == null) return;

        resolutionByColumnName[columnName] = new JoinResolution(aggregation);
    }

    /// <summary>
    /// Wraps the type and optional argument in an Aggregation through the JoinResolution
    /// constructor, then goes through the null-skipping overload.
    /// </summary>
    public void Add(string columnName, AggregationType aggregationType, string? aggregationArgument = null)
    {
        Add(columnName, new JoinResolution(aggregationType, aggregationArgument));
    }

    /// <summary>
    /// Returns all column names that have conflict resolution.
    /// </summary>
    public IEnumerable<string> GetKeys()
    {
        return resolutionByColumnName.Keys;
    }

    public JoinResolution? this[string columnName]
    {
        get
        {
            // A column without an entry yields null instead of throwing.
            if (!resolutionByColumnName.TryGetValue(columnName, out var resolution))
            {
                return null;
            }

            return resolution;
        }

        set
        {
            if (value == null)
            {
                resolutionByColumnName.Remove(columnName);
                return;
            }

            resolutionByColumnName[columnName] = value;
        }
    }

    public Aggregation.Aggregation? GetAggregationType(string columnName, Aggregation.Aggregation? fallback = null)
    {
        // The fallback is returned both when the column has no entry and when its resolution has
        // no aggregation.
        return this[columnName]?.Aggregation ?? fallback;
    }

    /// <summary>
    /// Resolving the tables in every single <see cref="JoinResolution"/>.
    /// Flattening Xtables in place</summary>
    public async Task<JoinConflictHandling> AsResolved(TableNamesReader reader, INamingConventions namingConvention)
    {
        JoinConflictHandling resolutions = new();
        foreach (var resolutionKvp in resolutionByColumnName)
        {
            var sources = new List<Source.Source>();

            // Stored values are never null, because Add skips null and the indexer removes the
            // entry on null.
            if (resolutionKvp.Value!.CustomResolutionOrder != null)
            {
                foreach (var t in resolutionKvp.Value.CustomResolutionOrder)
                {
                    if (t is TableSource tableSource)
                        sources.Add(tableSource);
                    else if (t is TablesSource tablesSource)
                        foreach (var tableName in await reader.FindTables(tablesSource.Wildcard))
                            sources.Add(new TableSource(tableName));
                    else if (t is StepSource stepSource)
                    {
                        // A step source is replaced by the table name the naming convention gives
                        // for its parent step.
                        var syncName = namingConvention.GetSourceTableName(stepSource.ParentStepId);
                        sources.Add(new TableSource(syncName));
                    }
                }
            }

            // Source kinds other than the three handled are dropped, and an empty list ends up as
            // a null order in the constructor.
            var resolution = new JoinResolution(resolutionKvp.Value.Aggregation, sources.ToArray());
            resolutions.Add(resolutionKvp.Key, resolution);
        }

        return resolutions;
    }

    public JoinConflictHandling Clone()
    {
        // Keeps this instance's comparer, and each resolution is cloned, so changing the copy
        // leaves the original untouched.
        var handling = new JoinConflictHandling(columnNameComparer);

        foreach (var kvp in resolutionByColumnName)
        {
            handling.Add(kvp.Key, kvp.Value?.Clone());
        }

        return handling;
    }
}
