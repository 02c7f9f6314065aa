/*
 * Builds SQL expressions that take the smallest of several values, either from several columns or
 * from one column across several tables. No inputs give NULL, and one input gives the column
 * itself. For more inputs, NULLs are coalesced to decimal.MaxValue so they cannot win, and a
 * result equal to that value is turned back into NULL.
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
    public class MinAggregationQueryGenerator : AggregationQueryGenerator
    {
        private readonly INamingConventions namingConventions;
        /// <summary>
        /// Stands in for NULL inputs; any real value equal to decimal.MaxValue also comes out as
        /// NULL.
        /// </summary>
        private static readonly decimal maxValueReplacement = decimal.MaxValue;

        public MinAggregationQueryGenerator(TableNamesReader tableNameReader, ISchemaTracker schemaTracker,
            INamingConventions namingConventions)
            : base(tableNameReader, schemaTracker)
        {
            this.namingConventions = namingConventions;
        }

        public override ISqlToken GenerateSqlQuery(string[] columns, string aggregatedName = null)
        {
            switch (columns.Length)
            {
                case 0:
                    return SqlValues.Null().As(aggregatedName);
                case 1:
                    return new SqlColumn(columns[0]).As(aggregatedName);
                default:
                    // For example, inputs NULL and 5 give Min(MaxValue, 5) = 5, while inputs NULL
                    // and NULL give MaxValue, which the CASE below maps to NULL.
                    var minExpression = SqlMethods.Min(columns.Select(column => SqlMethods.Coalesce(new SqlColumn(column), new SqlValue(maxValueReplacement))).Cast<ISqlToken>()); // To handle NULL values properly
                    var caseExpression = new SqlCase(
                        new SqlWhen(SqlOperands.Equals(minExpression, new SqlValue(maxValueReplacement)), SqlValues.Null()), // Back from replacement to NULL value
                        minExpression);
                    return caseExpression.As(aggregatedName);
            }
        }

        public override ISqlToken GenerateSqlQuery(string column, string[] tables, IEnumerable<Definition.Source.Source> ordering)
        {
            // Tables are sorted by their first position in the source ordering, which fixes the
            // argument order in the generated Min; tables missing from the ordering get -1 and
            // sort first.
            var orderingList = ordering.EnumerateSourceTableNames(namingConventions, TableReader, false).ToList();
            var orderedTables = tables.OrderBy(t => orderingList.IndexOf(t));
            switch (tables.Length)
            {
                case 0:
                    return SqlValues.Null().As(column);
                case 1:
                    return new SqlColumn(tables[0], column).As(column);
                default:
                    var minExpression = SqlMethods.Min(orderedTables.Select(table => SqlMethods.Coalesce(new SqlColumn(table, column), new SqlValue(maxValueReplacement))).Cast<ISqlToken>()); // To handle NULL values properly
                    var caseExpression = new SqlCase(
                        new SqlWhen(SqlOperands.Equals(minExpression, new SqlValue(maxValueReplacement)), SqlValues.Null()), // Back from replacement to NULL value
                        minExpression);
                    return caseExpression.As(column);
            }
        }
    }
}
