/*
 * Base for generators that turn several columns, or one column spread over several tables, into
 * one aliased SQL expression; subclasses implement both overloads using the shared table-name
 * reader.
 */
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Etl.Tables;

namespace Calsafen.ETL.Lib.Etl.Transform.Aggregation;

public abstract class AggregationQueryGenerator(TableNamesReader tableReader, ISchemaTracker schemaTracker)
    : IAggregationQueryGenerator
{
    protected readonly TableNamesReader TableReader = tableReader;

    public abstract ISqlToken GenerateSqlQuery(string column, string[] tables, IEnumerable<Source> ordering);

    public abstract ISqlToken GenerateSqlQuery(string[] columns, string? aggregatedName = null);
}
