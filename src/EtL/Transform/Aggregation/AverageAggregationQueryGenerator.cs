/*
 * Builds an SQL average over several columns, or over one column taken from several tables. Each
 * term is wrapped in COALESCE(…, 0), so a NULL counts as zero but still counts in the divisor.
 */
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Etl.Tables;
using Calsafen.ETL.Lib.Helpers;

namespace Calsafen.ETL.Lib.Etl.Transform.Aggregation;

public class AverageAggregationQueryGenerator(TableNamesReader tableReader, ISchemaTracker schemaTracker,
        INamingConventions namingConventions)
    : AggregationQueryGenerator(tableReader, schemaTracker)
{
    private readonly INamingConventions _namingConventions = namingConventions;

    /// <summary>
    /// Zero columns give an aliased NULL and one column gives that column with NULL turned into 0.
    /// Otherwise the coalesced terms go through SumAggregationQueryGenerator.Add with a " / n.0"
    /// suffix. For example, a, b and c get " / 3.0"; the ".0" keeps the division from being integer
    /// division.
    /// </summary>
    public override ISqlToken GenerateSqlQuery(string[] columns, string? aggregatedName = null)
    {
        switch (columns.Length)
        {
            case 0:
                return SqlValues.Null().As(aggregatedName);
            case 1:
                return SqlMethods.Coalesce(new SqlColumn(columns[0]), new SqlValue(0)).As(aggregatedName);
        }

        return SumAggregationQueryGenerator
            .Add(columns.Select(column => SqlMethods.Coalesce(new SqlColumn(column), new SqlValue(0))),
                $" / {columns.Length}.0")
            .As(aggregatedName);
    }

    public override ISqlToken GenerateSqlQuery(string column, string[] tables,
        IEnumerable<Source> ordering)
    {
        var tableNamesList =
            TableNamesEnumerator.EnumerateSourceTableNames(ordering, _namingConventions, TableReader)
                .ToList();

        // Tables are sorted by where they first appear among the ordered source tables; a table
        // not in that list gets index -1 and sorts first.
        var tablesOrdered = tables.OrderBy(t => tableNamesList.IndexOf(t))!;

        switch (tables.Length)
        {
            case 0:
                return SqlValues.Null().As(column);
            case 1:
                return SqlMethods.Coalesce(new SqlColumn(tables[0], column), new SqlValue(0))
                    .As(column);
        }

        return SumAggregationQueryGenerator
            .Add(tablesOrdered.Select(table => SqlMethods.Coalesce(new SqlColumn(table, column), new SqlValue(0))),
                $" / {tables.Length}.0")
            .As(column);
    }
}
