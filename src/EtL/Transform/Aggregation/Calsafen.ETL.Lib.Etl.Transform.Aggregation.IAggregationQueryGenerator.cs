/*
 * Builds an ISqlToken in one of two ways: for one column across several tables with Source
 * ordering, or for several columns under an optional aggregated name that defaults to null.
 */
using System.Collections.Generic;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Definition.Source;

namespace Calsafen.ETL.Lib.Etl.Transform.Aggregation
{
    public interface IAggregationQueryGenerator
    {
        public ISqlToken GenerateSqlQuery(string column, string[] tables, IEnumerable<Source> ordering);

        public ISqlToken GenerateSqlQuery(string[] columns, string aggregatedName = null);
    }
}
