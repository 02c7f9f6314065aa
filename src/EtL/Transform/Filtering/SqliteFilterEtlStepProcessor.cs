/*
 * Ties the shared filter processing to a SqliteManager, so this processor can only be built with
 * that manager. It adds no behaviour of its own.
 */
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.Sqlite;
using Calsafen.ETL.Lib.Definition.Steps.Filtering;

namespace Calsafen.ETL.Lib.Etl.Transform.Filtering;

public class SqliteFilterEtlStepProcessor : FilterEtlStepProcessor
{
    public SqliteFilterEtlStepProcessor(FilterStep filterStep, SqliteManager manager, INamingConventions namingConventions, ISchemaTracker schemaTracker) : base(
        filterStep, manager, namingConventions, schemaTracker)
    {
    }
}
