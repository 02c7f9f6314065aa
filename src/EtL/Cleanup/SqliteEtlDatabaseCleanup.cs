/*
 * Decides whether to run the base table cleanup after a step, based on the SQLite file size and
 * EtlSettings. When the size is unknown (null), cleanup always runs.
 */
using Calsafen.ETL.Lib.Database;
using Calsafen.ETL.Lib.Etl.Cleanup;
using Calsafen.ETL.Lib.Database.Sqlite;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Definition.Steps;

namespace Calsafen.ETL.Lib.Etl.Cleanup;

public class SqliteEtlDatabaseCleanup : EtlDatabaseCleanup
{
    private readonly SqliteManager _database;
    public SqliteEtlDatabaseCleanup(SqliteManager database, INamingConventions sandbox, IReadOnlyCollection<IStep> orderedSteps) : base(database, sandbox, orderedSteps)
    {
        _database = database;
    }

    public override async Task CleanupUnnecessaryTables(IStep currentStep, CancellationToken cancellationToken = default)
    {
        var fileSize = _database.GetSize();
        if (fileSize != null)
        {
            // With a positive threshold, cleanup is skipped while the file is below it, unless
            // CleanupAfterEveryStep is set; with a threshold of zero or less, only
            // CleanupAfterEveryStep enables it.
            if (EtlSettings.CleanupThresholdInMb > 0)
            {
                // The size is divided by 1,000,000 (decimal megabytes): 250,000,000 bytes gives
                // 250, so a threshold of 500 skips cleanup.
                var realSizeFile = fileSize / 1000000;
                if (realSizeFile < EtlSettings.CleanupThresholdInMb && EtlSettings.CleanupAfterEveryStep == false)
                {
                    return;
                }
            }
            else if(EtlSettings.CleanupAfterEveryStep == false)
            {
                return;
            }
        }
        await base.CleanupUnnecessaryTables(currentStep, cancellationToken).ConfigureAwait(false);
    }
}
