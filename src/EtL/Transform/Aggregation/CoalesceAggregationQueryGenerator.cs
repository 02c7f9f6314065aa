/*
 * Builds an SQL COALESCE that takes the first non-NULL value from several columns, or from one
 * column across several tables. An option can make blank strings count as missing.
 */
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Etl.Tables;
using Calsafen.ETL.Lib.Helpers;

namespace Calsafen.ETL.Lib.Etl.Transform.Aggregation;

public class CoalesceAggregationQueryGenerator(TableNamesReader tableReader, ISchemaTracker schemaTracker,
        INamingConventions namingConventions,
        bool treatEmptyAsNull)
    : AggregationQueryGenerator
        (tableReader, schemaTracker)
{
    /// <summary>
    /// When set, a value that is empty after TRIM is turned into NULL through IIF, so COALESCE
    /// moves on to the next candidate.
    /// </summary>
    private readonly bool _treatEmptyAsNull = treatEmptyAsNull;

    private readonly INamingConventions _namingConventions = namingConventions;

    /// <summary>
    /// The result follows the order of the columns array, so the first column has priority. A
    /// single column is returned as it is, without the blank check.
    /// </summary>
    public override ISqlToken GenerateSqlQuery(string[] columns, string? aggregatedName = null)
    {
        switch (columns.Length)
        {
            case 0:
                return SqlValues.Null().As(aggregatedName);
            case 1:
                return new SqlColumn(columns[0]).As(aggregatedName);
        }

        return SqlMethods.Coalesce(columns.Select(column =>
        {
            if (_treatEmptyAsNull)
                return SqlMethods.Iif(new SqlOperand(SqlMethods.Trim(new SqlColumn(column)), @"=",
                        new SqlValue(string.Empty)), SqlValues.Null() as ISqlToken,
                    new SqlColumn(column));

            return new SqlColumn(column) as ISqlToken;
        })).As(aggregatedName);
    }

    public override ISqlToken GenerateSqlQuery(string column, string[] tables,
        IEnumerable<Source> ordering)
    {
        // The source table names are reversed before LastIndexOf, so each table is ranked by its
        // first position in the source ordering. With sources A, B, C the reversed list is C, B,
        // A. The indexes are A=2, B=1, C=0, and the descending sort gives A, B, C, so earlier
        // sources win. A table not found gets -1 and goes last.
        var tableNamesList =
            TableNamesEnumerator
                .EnumerateSourceTableNames(ordering, _namingConventions, TableReader).Reverse()
                .ToList();

        var tablesOrdered = tables.OrderByDescending(t => tableNamesList.LastIndexOf(t))!;

        switch (tables.Length)
        {
            case 0:
                return SqlValues.Null().As(column);
            case 1:
                // With one table, no COALESCE and no blank-to-NULL check are applied.
                return new SqlColumn(tables[0], column).As(column);
        }

        if (_treatEmptyAsNull)
            return SqlMethods
                .Coalesce(tablesOrdered.Select(table => SqlMethods.Iif(
                    new SqlOperand(
                        SqlMethods.Trim(new SqlColumn(table, column)), @"=",
                        new SqlValue(string.Empty)), SqlValues.Null() as ISqlToken,
                    new SqlColumn(table, column))).Cast<ISqlToken>()).As(column);

        return SqlMethods.Coalesce(tablesOrdered.Select(table => new SqlColumn(table, column)).Cast<ISqlToken>())
            .As(column);
    }
}
