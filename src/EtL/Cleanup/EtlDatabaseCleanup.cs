/*
 * Drops intermediate target tables of earlier ETL steps once no remaining step needs them.
 * CleanupUnnecessaryTables splits the ordered step list at the current step's Id. It collects the
 * existing target objects of earlier target steps that have no explicit table name. It then
 * strikes out every name read as a source by the current step, a later step, or an earlier step
 * whose target is a view. Whatever is left is removed from the database. Source names come from
 * TableNamesEnumerator, using the naming conventions and one shared DatabaseTableNamesReader.
 */
using log4net;
using Calsafen.ETL.Lib.Database;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps;
using Calsafen.ETL.Lib.Definition.Steps.Enrich;
using Calsafen.ETL.Lib.Etl.Tables;
using Calsafen.ETL.Lib.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Calsafen.ETL.Lib.Etl.Cleanup
{
    public class EtlDatabaseCleanup
    {
        private readonly IDatabaseManager _database;
        private readonly INamingConventions _sandbox;
        private readonly IReadOnlyCollection<IStep> _orderedSteps;
        private static readonly ILog Log = LogManager.GetLogger(typeof(EtlDatabaseCleanup));

        public EtlDatabaseCleanup(IDatabaseManager database, INamingConventions sandbox, IReadOnlyCollection<IStep> orderedSteps)
        {
            _database = database;
            _sandbox = sandbox;
            _orderedSteps = orderedSteps;
        }

        /// <summary>
        /// If currentStep's Id is not in the list, every step counts as preceding and none as
        /// following, so only the view check can keep a candidate. Example: with steps A, B, C and
        /// B current, A's existing target is a candidate; it is kept if B or C reads it, otherwise
        /// it is removed.
        /// </summary>
        public virtual async Task CleanupUnnecessaryTables(IStep currentStep, CancellationToken cancellationToken = default)
        {
            // Holds the removal candidates, compared case-insensitively so a source name that
            // differs only in letter case still protects a target table.
            HashSet<string> usedTableNames = new(StringComparer.OrdinalIgnoreCase);

            // First, iterate through target steps before the current step
            IEnumerable<IStep> precedingSteps = _orderedSteps.TakeWhile(s => s.Id != currentStep.Id).ToList();

            // Then continue with the current and all following steps
            IEnumerable<IStep> followingSteps = _orderedSteps.SkipWhile(s => s.Id != currentStep.Id);

            // Only collect the actual target table names if step was already executed (table still exists in database) 
            foreach (ITargetStep precedingStep in precedingSteps
                .OfType<ITargetStep>()
                .Where(t => string.IsNullOrEmpty(t.Target?.TableName)))
            {
                string targetTableName = _sandbox.GetTargetTableName(precedingStep);

                // Targets that were never created or are already gone are not candidates, so
                // RemoveObject is only called for objects that existed at this check.
                if (await _database.ObjectExists(targetTableName).ConfigureAwait(false))
                    usedTableNames.Add(targetTableName);
            }

            // Nothing to remove, so return before building the reader or enumerating any sources.
            if (!usedTableNames.Any())
                return;

            // One reader is shared by all enumerations below.
            DatabaseTableNamesReader databaseTablesReader = new(_database, _sandbox);

            // Remove all table names which are used by another step. They must not be cleaned up
            foreach (IStep followingStep in followingSteps)
            {
                if (followingStep is ISourceStep sourceStep)
                {
                    foreach (string sourceName in TableNamesEnumerator.EnumerateSourceTableNames(sourceStep, _sandbox, databaseTablesReader, false))
                        usedTableNames.Remove(sourceName);
                }

                if (followingStep is ISourcesStep sourcesStep)
                {
                    foreach (string sourceName in TableNamesEnumerator.EnumerateSourceTableNames(sourcesStep, _sandbox, databaseTablesReader, false))
                        usedTableNames.Remove(sourceName);
                }

                if (followingStep is EnrichStep enrichStep)
                {
                    // Null when the step has no lookups; lookups whose In is null add no sources.
                    Definition.Source.Source[]? sources = enrichStep.Lookups?
                        .Where(w => w.In != null)
                        .SelectMany(s => s.In)
                        .ToArray();

                    if (sources != null)
                    {
                        foreach (string sourceName in TableNamesEnumerator.EnumerateSourceTableNames(sources, _sandbox, databaseTablesReader, false)) 
                            usedTableNames.Remove(sourceName);
                    }
                }

                // Every candidate is still needed, so the remaining steps and the view check are
                // skipped.
                if (!usedTableNames.Any())
                    return;
            }

            // Preceding targets created as views still read their sources, so these tables stay
            foreach (ITargetStep precedingStep in precedingSteps
                .OfType<ITargetStep>())
            {
                string targetTableName = _sandbox.GetTargetTableName(precedingStep);

                // Unlike the first loop, this checks every preceding target step, including those
                // with an explicit table name.
                if (await _database.ViewExists(targetTableName))
                {
                    if (precedingStep is ISourceStep sourceStep)
                    {
                        foreach (string sourceName in TableNamesEnumerator.EnumerateSourceTableNames(sourceStep, _sandbox, databaseTablesReader, false)) 
                            usedTableNames.Remove(sourceName);
                    }

                    if (precedingStep is ISourcesStep sourcesStep)
                    {
                        foreach (string sourceName in TableNamesEnumerator.EnumerateSourceTableNames(sourcesStep, _sandbox, databaseTablesReader, false)) 
                            usedTableNames.Remove(sourceName);
                    }

                    // A step's enumeration lists an enrich step's lookup tables too.
                    if (precedingStep is EnrichStep)
                    {
                        foreach (string sourceName in TableNamesEnumerator.EnumerateSourceTableNames(precedingStep, _sandbox, databaseTablesReader, false))
                            usedTableNames.Remove(sourceName);
                    }

                    if (!usedTableNames.Any())
                        return;
                }
            }
            
            // Each remaining name is read by no current or later step and sits behind no preceding
            // view; each is removed in turn with the same cancellation token.
            foreach (string unusedTableName in usedTableNames)
            {
                Log.DebugFormat("Removing unnecessary data table {0}.", unusedTableName);
                await _database.RemoveObject(unusedTableName, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
