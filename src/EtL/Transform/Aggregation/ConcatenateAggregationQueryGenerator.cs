/*
 * Builds SQL expressions that merge several values into one string, either from several columns of
 * one row or from one column spread over several tables. Both overloads return NULL for no inputs
 * and the bare column for one input. For more inputs, each value becomes a piece ending in the
 * separator, the pieces are concatenated, and the trailing separator is trimmed. The table
 * overload first sorts the tables by their position in the source ordering, so the string follows
 * that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Etl.Tables;
using Calsafen.ETL.Lib.Helpers;

namespace Calsafen.ETL.Lib.Etl.Transform.Aggregation
{
    public class ConcatenateAggregationQueryGenerator : AggregationQueryGenerator
    {
        private readonly INamingConventions namingConventions;
        /// <summary>
        /// Holds the caller's separator, or the default when null is passed; an explicit empty
        /// string is kept as is.
        /// </summary>
        private readonly string separator;
        private static readonly string default_AggregationSeparator = "\x7";

        public ConcatenateAggregationQueryGenerator(TableNamesReader tableReader, ISchemaTracker schemaTracker,
            INamingConventions namingConventions, string separator = null)
            : base(tableReader, schemaTracker)
        {
            this.namingConventions = namingConventions;
            this.separator = separator ?? default_AggregationSeparator;
        }

        public override ISqlToken GenerateSqlQuery(string[] columns, string aggregatedName = null)
        {
            // Rules: 0 (null), 1 (first) and many (concat).

            switch (columns.Length)
            {
                case 0:
                    {
                        SqlValue nullValue = SqlValues.Null();
                        return nullValue.As(aggregatedName);
                    }
                case 1:
                    {
                        return new SqlColumn(columns[0]).As(aggregatedName);
                    }
                default:
                    {
                        var separatorValue = new SqlValue(separator);

                        // A column that is NULL or '' contributes '' and so leaves no separator
                        // behind; any other column contributes its value plus the separator. For
                        // example, a='x', b=NULL, c='y' with ',' gives 'x,y,' before trimming.
                        SqlOperand concatted =
                            SqlOperands.ConcatStrings(
                                columns.Select(column =>
                                        SqlMethods.Iif(
                                            SqlOperands.Or(
                                                SqlOperands.IsNull(new SqlColumn(column)),
                                                SqlOperands.Equals(new SqlColumn(column), new SqlValue(string.Empty))),
                                            new SqlValue(string.Empty),
                                            SqlOperands.ConcatStrings(new SqlColumn(column), separatorValue))
                                ).Cast<ISqlToken>()
                        );

                        // With the default or an empty separator, separators are stripped from the
                        // result and an all-empty concatenation becomes NULL, so 'x' and 'y' join
                        // as 'xy'.
                        if (string.IsNullOrEmpty(separator) || separator.Equals(default_AggregationSeparator, StringComparison.Ordinal))
                        {
                            return SqlMethods.Replace( // Replace the aggregation separator with empty string
                                    SqlMethods.NullIfBothEqual(
                                        SqlMethods.RightTrim(concatted, separatorValue), // Remove trailing character from the end
                                        new SqlValue(string.Empty)),
                                    separatorValue,
                                    new SqlValue(string.Empty))
                                .As(aggregatedName);
                        }
                        else
                        {
                            // With a custom separator the separators stay, and when every column
                            // is NULL or empty the result is '' rather than NULL.
                            return SqlMethods.RightTrim(concatted, separatorValue).As(aggregatedName); // Remove trailing character from the end
                        }
                    }
            }
        }

        public override ISqlToken GenerateSqlQuery(string column, string[] tables, IEnumerable<Definition.Source.Source> ordering)
        {
            // Rules: 0 (null), 1 (first) and many (concat).

            var orderingList = ordering.EnumerateSourceTableNames(namingConventions, TableReader, false).Reverse().ToList();
            // Reversing before LastIndexOf gives each table the mirror of its first position in
            // the source ordering, so descending order lists the tables in source order; tables
            // absent from the ordering score -1 and go last. For example, [A,B,A] reversed scores
            // A=2 and B=1, giving A then B.
            var orderedTables = tables.OrderByDescending(t => orderingList.LastIndexOf(t));

            switch (tables.Length)
            {
                case 0:
                    {
                        SqlValue nullValue = SqlValues.Null();
                        return nullValue.As(column);
                    }
                case 1:
                    {
                        return new SqlColumn(tables[0], column);
                    }
                default:
                    {
                        var separatorValue = new SqlValue(separator);

                        // An empty string is swapped for the Char(7) marker so it still takes a
                        // slot followed by the separator, while a NULL piece becomes '' through
                        // Coalesce and leaves no slot.
                        SqlOperand concatted =
                            SqlOperands.ConcatStrings(
                                orderedTables.Select(table =>
                                    SqlMethods.Coalesce(
                                        SqlOperands.ConcatStrings(
                                            SqlMethods.Iif(
                                                SqlOperands.Equals(new SqlColumn(table, column), new SqlValue(string.Empty)),
                                                SqlMethods.Char(7),
                                                new SqlColumn(table, column)),
                                            separatorValue),
                                        new SqlValue(string.Empty)
                                    )).Cast<ISqlToken>()
                            );

                        // The steps are trim, then turn an all-NULL result into NULL, then remove
                        // the marker. With ',' the values 'x', '' and NULL give 'x,<marker>,',
                        // then 'x,<marker>', then 'x,'.
                        return SqlMethods.Replace( // Replace the empty-value marker with empty string
                                SqlMethods.NullIfBothEqual(
                                    SqlMethods.RightTrim(concatted, separatorValue), // Remove trailing character from the end
                                    new SqlValue(string.Empty)),
                                SqlMethods.Char(7),
                                new SqlValue(string.Empty))
                            .As(column);
                    }
            }
        }
    }
}
