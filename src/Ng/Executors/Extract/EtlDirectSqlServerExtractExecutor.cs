/*
 * Records the column types of every SQL Server table that the ETL definition reads from, so later
 * steps can look them up in the schema tracker. Source names come from the dependencies of all
 * steps. Single-table sources give their names directly, and wildcard sources are expanded through
 * the table-name reader. The combined set is then narrowed to tables the database actually lists.
 * For each remaining table, INFORMATION_SCHEMA.COLUMNS is queried and every column's data type is
 * stored in the tracker.
 */
namespace Calsafen.ETL.Lib.Ng.Executors.Extract;

using Microsoft.Data.SqlClient;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.SqlServer;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Etl.Tables;
using Calsafen.ETL.Lib.Ng.DatabaseContexts;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

public class EtlDirectSqlServerExtractExecutor : IEtlExtractExecutor
{
    private readonly SqlServerDatabaseContext _databaseContext;
    private readonly INamingConventions _namingConventions;
    private readonly ISchemaTracker _schemaTracker;
    private readonly Definition.EtlDefinition _etlDefinition;

    public EtlDirectSqlServerExtractExecutor(SqlServerDatabaseContext databaseContext, INamingConventions namingConventions, ISchemaTracker schemaTracker, Calsafen.ETL.Lib.Definition.EtlDefinition etlDefinition)
    {
        _databaseContext = databaseContext;
        _namingConventions = namingConventions;
        _schemaTracker = schemaTracker;
        _etlDefinition = etlDefinition;
    }

    public async Task ExtractAsync(CancellationToken cancellationToken = default)
    {
        // This query is lazy, so each OfType loop below enumerates the step dependencies again.
        var sources = _etlDefinition.Steps.SelectMany(s => s.EnumerateDependencies());

        cancellationToken.ThrowIfCancellationRequested();

        // The manager wraps the context's existing connection and is disposed when the method
        // returns.
        await using var manager = SqlServerManager.Create(_databaseContext.Connection);

        var reader = new DatabaseTableNamesReader(manager, _namingConventions);
        var allTables = await reader.FindTables(null, cancellationToken).ConfigureAwait(false);
        var allTablesHash = new HashSet<string>(allTables, StringComparer.OrdinalIgnoreCase);

        var tablesHash = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in sources.OfType<TableSource>())
        {
            // Names are added without checking that they exist; the intersection below removes any
            // the database did not list.
            tablesHash.Add(source.TableName);
        }
        foreach (var source in sources.OfType<TablesSource>())
        {
            var tables = await reader.FindTables(source.Wildcard, cancellationToken).ConfigureAwait(false);
            foreach (var table in tables)
            {
                tablesHash.Add(table);
            }
        }

        // Only names present in both the database listing and the requested set are queried.
        foreach (var table in allTablesHash.Intersect(tablesHash))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var sqlCommand = manager.CreateCommand();
            // The table name is embedded as an escaped string literal, and rows are filtered by
            // table name alone.
            sqlCommand.CommandText = @"SELECT
	COLUMN_NAME
	,	DATA_TYPE
FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_NAME = " + manager.Syntax.GetEscapedString(table);

            var schema = new Dictionary<string, string>();

            await using (var reader1 = await sqlCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                while (await reader1.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var columnName = reader1.GetString(0);
                    var columnType = reader1.GetString(1);

                    // If a column name comes back more than once, the last type read overwrites
                    // the earlier ones.
                    schema[columnName] = columnType;
                }
            }

            foreach (var kvp in schema)
            {
                _schemaTracker.SetSchema(table, kvp.Key, Types.EtlColumnDataType.FromString(kvp.Value));
            }
        }
    }
}
