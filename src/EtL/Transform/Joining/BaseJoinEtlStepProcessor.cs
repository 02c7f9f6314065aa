/*
 * Runs one join step: it validates the step, records each source table with its row count, then
 * builds the target from the referenced tables that exist, and finally registers the target's
 * column types and row count in the step result. With one source table the target is a plain copy
 * or select-all. With several, a join query from the subclass's generator becomes a view or a
 * table. Column types flow from the shared schema tracker into the target's entries.
 */
namespace Calsafen.ETL.Lib.Etl.Transform.Joining {
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Calsafen.ETL.Lib.Database;
    using Calsafen.ETL.Lib.Database.Naming;
    using Calsafen.ETL.Lib.Database.Schema;
    using Calsafen.ETL.Lib.Database.Sql;
    using Calsafen.ETL.Lib.Definition.Steps.Joining;
    using Calsafen.ETL.Lib.Definition.Validation;
    using Calsafen.ETL.Lib.Etl.Debugging;
    using Calsafen.ETL.Lib.Etl.Tables;
    using Calsafen.ETL.Lib.Etl.Transform.Joining.QueryGenerators;
    using Calsafen.ETL.Lib.Etl.Transform.Result;
    using Calsafen.ETL.Lib.Exceptions;
    using Calsafen.ETL.Lib.Helpers;

    /// <summary>
    /// T fixes the concrete database manager type, so subclasses can use its specific members while
    /// this base class uses only the IDatabaseManager surface.
    /// </summary>
    public abstract class BaseJoinEtlStepProcessor<T> : IEtlStepProcessor where T : IDatabaseManager {
        protected readonly T DatabaseManager;
        protected readonly JoinStep JoinStep;
        protected readonly INamingConventions NamingConventions;
        protected readonly ISchemaTracker SchemaTracker;
        protected readonly IDebugger Debugger;
        protected readonly SchemaConflictResolver SchemaConflictResolver;

        /// <summary>
        /// Called only when the step has more than one source table; a new generator is requested
        /// per run and disposed at the end of it.
        /// </summary>
        protected abstract JoinQueryGenerator GetJoinStrategy();

        protected BaseJoinEtlStepProcessor(JoinStep joinStep, T databaseManager, INamingConventions namingConventions, ISchemaTracker schemaTracker, IDebugger debugger = null) {
            DatabaseManager = databaseManager;
            JoinStep = joinStep;
            NamingConventions = namingConventions;
            SchemaTracker = schemaTracker;
            Debugger = debugger;
            // The resolver wraps the same tracker instance, so column types it resolves come from
            // the schemas already recorded for the source tables.
            SchemaConflictResolver = new SchemaConflictResolver(SchemaTracker);
        }

        public async Task<StepResult> InvokeAsync(CancellationToken cancellationToken = default) {
            // Runs before any database access, so a malformed step never touches the database.
            StepValidator.ThrowIfInvalid(JoinStep);
            var resultBuilder = new StepResultBuilder();
            var tableNamesReader = new DatabaseTableNamesReader(DatabaseManager, NamingConventions);

            // Any required table that is absent aborts the step with a validation exception before
            // anything is created.
            string[] missingTables = await tableNamesReader.GetMissingRequiredTables(JoinStep, cancellationToken).ConfigureAwait(false);
            if (missingTables.Any()) {
                throw ExceptionGenerator.GenerateValidationException(JoinStep, "Validation failed for {0}:\n- {1}", new object[] { string.Join(",\r", missingTables) });
            }

            // The final false argument is passed to the enumerator; every name it yields is
            // recorded as a source with its current row count.
            string[] sourceTableNames = TableNamesEnumerator.EnumerateSourceTableNames(JoinStep.JoinedTables, NamingConventions, tableNamesReader, false).ToArray();
            foreach (string sourceTableName in sourceTableNames) {
                resultBuilder.AddExistingSource(sourceTableName, await DatabaseManager.CountRows(sourceTableName).ConfigureAwait(false));
            }

            // If none of the referenced tables exist, the result holds only the source entries and
            // no target is created.
            string[] referencedTables = await tableNamesReader.GetReferencedTableNames(JoinStep, TableNamesReader.Mode.OnlyExisting, cancellationToken).ConfigureAwait(false);
            if (!referencedTables.Any()) {
                return resultBuilder.Build();
            }

            bool preferVirtualOutput = JoinStep.PreferVirtualOutput;
            JoinQueryGenerator queryGenerator = null;
            try {
                // A single source needs no join: the target is either a select-all of it or a copy
                // of it.
                if (sourceTableNames.Length == 1) {
                    if (JoinStep.PreferVirtualOutput) {
                        string targetName = NamingConventions.GetTargetTableName(JoinStep);
                        SqlSelect select = new SqlSelect().WithAllColumns().WithFrom(sourceTableNames[0]);
                        await DatabaseManager.CreateTable(targetName, select.ToString(DatabaseManager.Syntax)).ConfigureAwait(false);
                    }
                    else {
                        await DatabaseManager.CopyTable(sourceTableNames[0], NamingConventions.GetTargetTableName(JoinStep), null, null, null, false, -1, cancellationToken).ConfigureAwait(false);
                    }
                }
                else {
                    // With two or more sources, the generator builds the join query, which is
                    // rendered in the manager's SQL syntax.
                    queryGenerator = GetJoinStrategy();
                    ISqlToken query = await queryGenerator.Create(JoinStep, cancellationToken).ConfigureAwait(false);
                    if (preferVirtualOutput) {
                        string targetName = NamingConventions.GetTargetTableName(JoinStep);
                        await DatabaseManager.CreateView(targetName, query.ToString(DatabaseManager.Syntax)).ConfigureAwait(false);
                    }
                    else {
                        string targetName = NamingConventions.GetTargetTableName(JoinStep);
                        await DatabaseManager.CreateTable(targetName, query.ToString(DatabaseManager.Syntax)).ConfigureAwait(false);
                    }
                }
                // Checked after the target is built, so a cancelled run still leaves the target in
                // place; the finally block still disposes the generator.
                cancellationToken.ThrowIfCancellationRequested();
            }
            finally {
                // The generator is set only in the multi-source branch, and it is disposed even
                // when query creation or object creation throws.
                if (queryGenerator != null) {
                    await ((IAsyncDisposable)queryGenerator).DisposeAsync().ConfigureAwait(false);
                }
            }

            // Each column of each referenced table gets a target schema entry unless one already
            // exists. For example, if two tables both have Id, the first pass sets the target's Id
            // type and the second pass skips it.
            foreach (string tableName in referencedTables) {
                foreach (string columnName in await DatabaseManager.GetColumnNames(tableName, cancellationToken).ConfigureAwait(false)) {
                    if (SchemaTracker.GetSchema(NamingConventions.GetTargetTableName(JoinStep), columnName) == null) {
                        var column = SchemaConflictResolver.GetSchema(referencedTables, columnName);
                        if (column != null) {
                            SchemaTracker.SetSchema(NamingConventions.GetTargetTableName(JoinStep), columnName, column.DataType);
                        }
                    }
                }
            }

            // With no Target the output is reported as temporary, otherwise as persistent; the row
            // count is added only when the object exists.
            string targetTableName = NamingConventions.GetTargetTableName(JoinStep);
            if (await DatabaseManager.ObjectExists(targetTableName).ConfigureAwait(false)) {
                long rowCount = await DatabaseManager.CountRows(targetTableName).ConfigureAwait(false);
                if (JoinStep.Target == null) {
                    resultBuilder.AddTemporaryTable(targetTableName, rowCount);
                }
                else {
                    resultBuilder.AddPersistentTable(targetTableName, rowCount);
                }
            }
            else if (JoinStep.Target == null) {
                resultBuilder.AddTemporaryTable(targetTableName);
            }
            else {
                resultBuilder.AddPersistentTable(targetTableName);
            }

            return resultBuilder.Build();
        }
    }
}
