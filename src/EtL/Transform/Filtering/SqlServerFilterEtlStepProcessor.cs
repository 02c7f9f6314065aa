/*
 * Ties the shared filter processing to a SqlServerManager, so this processor can only be built
 * with that manager. It adds no behaviour of its own.
 */
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.SqlServer;
using Calsafen.ETL.Lib.Definition.Steps.Filtering;

namespace Calsafen.ETL.Lib.Etl.Transform.Filtering;

public class SqlServerFilterEtlStepProcessor : FilterEtlStepProcessor
{
    public SqlServerFilterEtlStepProcessor(FilterStep filterStep, SqlServerManager manager, INamingConventions namingConventions, ISchemaTracker schemaTracker) : base(
            filterStep, manager, namingConventions, schemaTracker)
    {
    }
}
