using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.Sqlite;

namespace Calsafen.ETL.Lib.Etl.Transform.Group
{
    /// <summary>
    /// The rows of a group step's source, copied into a work table that the grouping queries read
    /// and join; <see cref="Cleanup"/> drops it again.
    /// </summary>
    public class GroupedTableDescription(SqliteManager manager, string sourceTableName, string outputTableName, string[]? groupColumns, ISchemaTracker schemaTracker)
    {
        private readonly string groupedTableName = $"{outputTableName}_grouped";

        /// <summary>
        /// Copies the source rows into the work table, whose columns keep the source's types.
        /// </summary>
        public async Task Prepare(CancellationToken cancellationToken = default)
        {
            await manager.RemoveObject(groupedTableName, cancellationToken).ConfigureAwait(false);
            await manager.CreateTable(groupedTableName, $"SELECT * FROM {manager.Syntax.GetEscapedName(sourceTableName)}").ConfigureAwait(false);
            schemaTracker.CopySchema(sourceTableName, groupedTableName);
        }

        /// <summary>
        /// Name of the work table that holds the rows to group.
        /// </summary>
        public string GetGroupedTableQuery() => groupedTableName;

        public Task Cleanup(CancellationToken cancellationToken = default)
            => manager.RemoveObject(groupedTableName, cancellationToken);
    }
}
