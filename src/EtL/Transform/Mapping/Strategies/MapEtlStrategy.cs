/*
 * Maps one or more source tables into a single target table or view for a map step, and records
 * the type of each output column in the schema tracker. Handle reads each source's column names
 * from the database and checks the step's column mappings against them. It turns each mapping into
 * a SQL expression through PrepareColumnMapExpression and the per-kind builders it dispatches to,
 * then emits one SELECT per source and joins them with UNION ALL. A source that lacks a mapped
 * column gets its fallback, a literal or NULL in that column, and auto-number columns are
 * renumbered across the whole union when several sources are merged. The output becomes a view
 * when virtual output is preferred and exactly one SELECT was produced, and a table otherwise.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Calsafen.ETL.Lib.Database;
using Calsafen.ETL.Lib.Database.Macros;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps;
using Calsafen.ETL.Lib.Definition.Steps.Aggregation;
using Calsafen.ETL.Lib.Definition.Steps.Mapping;
using Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns;
using Calsafen.ETL.Lib.Etl.Debugging;
using Calsafen.ETL.Lib.Etl.Tables;
using Calsafen.ETL.Lib.Etl.Transform.Aggregation;
using Calsafen.ETL.Lib.Etl.Transform.Mapping.ValueTransforms;
using Calsafen.ETL.Lib.Exceptions;
using Calsafen.ETL.Lib.Helpers;
using Calsafen.ETL.Lib.Types;
using IColumnMapping = Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns.IColumnMapping;

namespace Calsafen.ETL.Lib.Etl.Transform.Mapping.Strategies;

/// <summary>
/// Base class for map strategies. Handle and CanHandle are not virtual, so PrepareSelectStatement
/// is the only member a derived class can override to change the generated SQL.
/// </summary>
public abstract class MapEtlStrategy : IMapEtlStrategy
{
    protected readonly INamingConventions NamingConventions;

    /// <summary>
    /// Shared type registry. Handle writes the target table's column types here, while the
    /// compact-value detectors and SchemaResolver read source column types from it.
    /// </summary>
    protected readonly ISchemaTracker SchemaTracker;

    /// <summary>
    /// Expands macros in the raw SQL text of SqlColumnMapping before that text is embedded in a
    /// SELECT.
    /// </summary>
    protected readonly ISqlMacroProcessor MacroProcessor;

    /// <summary>
    /// Reads source column names, checks whether a source is a view, renders SQL in its own syntax
    /// and creates the output table or view.
    /// </summary>
    protected readonly IDatabaseManager DatabaseManager;

    /// <summary>
    /// Looks up the type a column has across a set of source tables. Handle uses it whenever
    /// neither a mapping builder nor DbType supplies a type.
    /// </summary>
    protected readonly SchemaConflictResolver SchemaResolver;

    /// <summary>
    /// Optional. Every log call checks it for null first, so leaving it null only turns off
    /// technical logging.
    /// </summary>
    protected readonly IDebugger? Debugger;

    protected MapEtlStrategy(
        INamingConventions namingConventions,
        ISchemaTracker schemaTracker,
        ISqlMacroProcessor macroProcessor,
        IDatabaseManager databaseManager,
        IDebugger? debugger)
    {
        NamingConventions = namingConventions;
        SchemaTracker = schemaTracker;
        MacroProcessor = macroProcessor;
        DatabaseManager = databaseManager;
        Debugger = debugger;
        // Built here from the same tracker this strategy writes to, so resolved types include any
        // schema set earlier through SchemaTracker.
        SchemaResolver = new SchemaConflictResolver(SchemaTracker);
    }

    /// <summary>
    /// Accepts every map step, so choosing between strategies can't depend on this check.
    /// </summary>
    public bool CanHandle(MapStep mapStep)
    {
        return true;
    }

    /// <inheritdoc />
    public async Task Handle(MapStep mapStep, CancellationToken cancellationToken)
    {
        // Maps each column name to the set of source tables that contain it, ignoring case. It is
        // used to validate mappings and, with MapRemaining, to find columns that no mapping uses
        // yet.
        var sourceColumnTableMap = new SortedDictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        //NOTE: Populate source columns
        var tableReader =
            new DatabaseTableNamesReader(
                DatabaseManager,
                NamingConventions);

        // Source names are deduplicated without regard to case, so a table listed twice still
        // yields only one SELECT in the union.
        var sourceNames =
            TableNamesEnumerator
                .EnumerateSourceTableNames(mapStep.Sources, NamingConventions, tableReader)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

        var tableName =
            NamingConventions
                .GetTargetTableName(mapStep);

        // Working copy of the step's mappings. MapRemaining appends generated mappings here and
        // leaves mapStep.Columns unchanged.
        var columns = new List<IColumnMapping>();

        columns.AddRange(mapStep.Columns);

        // Holds each source table's own column list. The per-source loop uses it to decide whether
        // a mapped column exists in that particular table.
        var sourceColumnNames = new SortedDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        foreach (var sourceName in sourceNames)
        {
            if (!sourceColumnNames.TryGetValue(sourceName, out var list))
            {
                list = new List<string>();

                sourceColumnNames.Add(sourceName, list);
            }

            // Column names are read from the database while the step runs, so validation follows
            // the current physical shape of each source.
            foreach (var columnName in (await DatabaseManager.GetColumnNames(sourceName, cancellationToken)
                         .ConfigureAwait(false)))
            {
                // The virtual row-id column and columns with the global prefix are skipped.
                // Mappings are not validated against them and MapRemaining does not copy them.
                if (string.Equals(columnName, NamingConventions.Logic.VirtualColumnName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (columnName?.StartsWith(NamingConventions.Logic.GlobalColumnPrefix, StringComparison.OrdinalIgnoreCase) ==
                    true)
                {
                    continue;
                }

                // Repeated names within one table are kept only once, compared without regard to
                // case.
                if (!list.Contains(columnName, StringComparer.OrdinalIgnoreCase))
                {
                    list.Add(columnName);
                }

                if (!sourceColumnTableMap.TryGetValue(columnName, out var set))
                {
                    set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    sourceColumnTableMap.Add(columnName, set);
                }

                set.Add(sourceName);
            }
        }

        // With no sources, no mapping is validated and no output is created. The read loop above
        // does nothing in that case.
        if (!sourceNames.Any())
        {
            return;
        }

        if (Debugger != null)
        {
            await Debugger.Log($"Read {sourceNames.Length} source column infos.",
                Importance.Technical);
        }

        // Maps each target name to its prepared SQL expression, and a later mapping with the same
        // target name replaces an earlier one. Keys come out in case-insensitive alphabetical
        // order, which sets the column order of the wrapper SELECT built for auto-numbered output
        // from several sources.
        var columnMap = new SortedDictionary<string, ISqlToken?>(StringComparer.OrdinalIgnoreCase);

        foreach (var column in columns)
        {
            if (column is ISingleColumnMapping s)
            {
                // NOTE: This check is to ensure we have all the columns needed
                if (s.Fallback == null &&
                    (!sourceColumnTableMap.TryGetValue(s.SourceName, out var set) || !set.Any()))
                {
                    // A single-column mapping passes if at least one source has its column or if
                    // it declares a fallback. The column does not need to exist in every source.
                    throw ExceptionGenerator.GenerateValidationException(mapStep,
                        "Could not resolve a column mapping for {0}", s.SourceName);
                }
            }
            else if (column is IMultipleColumnMapping m)
            {
                // NOTE: This check is to ensure we have all the columns needed
                var name = m.SourceNames.FirstOrDefault(n =>
                    !sourceColumnTableMap.TryGetValue(n, out var set) || !set.Any());

                // Multiple-column mappings are stricter: every listed source column must exist in
                // some table, and the first missing one is the one reported.
                if (name != null)
                {
                    throw ExceptionGenerator.GenerateValidationException(mapStep,
                        "Could not resolve a column mapping for {0}", name);
                }
            }

            // The expression is built even when its source column is absent from some tables. The
            // per-source loop below decides where it may actually be used.
            var t =
                PrepareColumnMapExpression(mapStep, column);

            var sqlExpression = t.sqlToken;

            if (Debugger != null)
            {
                await Debugger.Log($"Mapped column {column.TargetName} to '{sqlExpression.ToString(DatabaseManager.Syntax)}'",
                    Importance.Technical);
            }

            columnMap[column.TargetName] = sqlExpression;

            // Type precedence for the target column is: an explicit DbType first, then the type
            // reported by the builder, then, for single-column mappings only, the source column's
            // type from the resolver. For example, a plain single-column mapping with no DbType
            // gets an empty type from PrepareSingleColumnMapExpression, so the tracked type of the
            // source column is copied.
            var dataType = t.dataType;

            if (column.DbType != null)
            {
                dataType = EtlColumnDataType.FromString(column.DbType);
            }

            if (dataType.Type == null)
            {
                if (column is ISingleColumnMapping single)
                {
                    var copySchema = SchemaResolver.GetSchema(sourceNames, single.SourceName);

                    if (copySchema?.DataType.Type != null)
                    {
                        dataType = copySchema.DataType;
                    }
                }
            }

            // A column whose type can't be determined is not registered in the tracker.
            if (dataType.Type != null)
            {
                // NOTE: We assume last definitions always applies...
                if (dataType.Type != null)
                {
                    SchemaTracker.SetSchema(tableName, column.TargetName, dataType.Type);
                }
            }
        }

        // Copies through every source column that is not already used, either as a target name or
        // as a source of any single or multiple mapping.
        if (mapStep.MapRemaining)
        {
            //NOTE: Ensure all columns are mapped
            foreach (var columnName in sourceColumnTableMap.Keys.ToArray())
            {
                if (columns.Any(t => string.Equals(t.TargetName, columnName, StringComparison.OrdinalIgnoreCase)) ||
                    columns.OfType<ISingleColumnMapping>()
                        .Any(t => string.Equals(t.SourceName, columnName, StringComparison.OrdinalIgnoreCase)) ||
                    columns.OfType<IMultipleColumnMapping>().SelectMany(t => t.SourceNames).Any(t =>
                        string.Equals(t, columnName, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // Added to columns so the per-source loop selects it. It maps to a bare column
                // reference with no cast.
                columns.Add(new SimpleColumnMapping(columnName));

                columnMap[columnName] = new SqlColumn(columnName);

                if (sourceColumnTableMap[columnName].Any())
                {
                    // The type is resolved only over the tables that actually contain this column.
                    var schema = SchemaResolver.GetSchema(sourceColumnTableMap[columnName], columnName);

                    if (schema != null)
                    {
                        SchemaTracker.SetSchema(tableName, columnName, schema.DataType);
                    }
                }
            }
        }

        // One SELECT is built per source table and they are combined with UNION ALL. Each SELECT
        // therefore walks the same columns list in the same order, and a missing column is filled
        // in rather than left out.
        var selectStatements = new List<SqlSelect>();

        foreach (var sourceName in sourceNames)
        {
            if (Debugger != null)
            {
                await Debugger.Log($"Generating map {sourceName}", Importance.Technical);
            }

            var selectStatement =
                new SqlSelect()
                    .WithFrom(sourceName);

            // The checks below run in order. The first one that applies adds a column and
            // continues, or throws; a mapping that reaches the end uses the expression prepared in
            // columnMap.
            foreach (var column in columns)
            {
                if (column is ISingleColumnMapping singleSourceMap)
                {
                    // This branch handles a single-column mapping whose source column is absent
                    // from the current table only.
                    if (!sourceColumnNames[sourceName].Contains(singleSourceMap.SourceName, StringComparer.OrdinalIgnoreCase))
                    {
                        if (singleSourceMap.Fallback != null)
                        {
                            // A TableName auto fallback becomes the literal name of the current
                            // source table, so rows from each table in the union can be told
                            // apart.
                            if (singleSourceMap.Fallback is AutoColumnMapping autoFallback &&
                                autoFallback.Kind == AutoColumnMappingKind.TableName)
                            {
                                if (Debugger != null)
                                {
                                    await Debugger.Log($"Using table name ({tableName}) fallback value for {column.TargetName} instead of {singleSourceMap.TargetName}",
                                        Importance.Technical);
                                }

                                selectStatement.WithColumn(new SqlValue(sourceName).As(singleSourceMap.TargetName));

                                // Type precedence here is the mapping's DbType, then the source
                                // column's resolved type, then a string of length 256.
                                EtlColumnDataType dataType = default;
                                
                                if (singleSourceMap.DbType != null)
                                {
                                    dataType = EtlColumnDataType.FromString(singleSourceMap.DbType);
                                }
                                else
                                {
                                    var schema =
                                        SchemaResolver.GetSchema(sourceNames, singleSourceMap.SourceName);

                                    if (schema != null)
                                    {
                                        dataType = schema.DataType;
                                    }
                                }
                                
                                if (dataType.Type == null)
                                {                           
                                    dataType = new EtlColumnDataType(DbType.String, [256]);
                                }

                                SchemaTracker.SetSchema(tableName, singleSourceMap.TargetName, dataType);

                                continue;
                            }

                            if (Debugger != null)
                            {
                                await Debugger.Log(
                                    $"Using {column.TargetName} fallback value",
                                    Importance.Technical);
                            }
                            
                            // The fallback is built like any other mapping. If the result is an
                            // alias, it is renamed to the outer mapping's target name so the
                            // column lines up across the union; any other expression is added as
                            // built.
                            var (fallbackExpression, fallbackDataType) =
                                PrepareColumnMapExpression(mapStep, singleSourceMap.Fallback);

                            if (fallbackExpression is SqlAs sqlAs)
                            {
                                fallbackExpression =
                                    new SqlAs(sqlAs.Expression, singleSourceMap.TargetName);
                            }

                            selectStatement.WithColumn(fallbackExpression);
                            
                            // Type precedence here is DbType, then the fallback's own type, then
                            // the source column's resolved type, and finally a plain string.
                            if (singleSourceMap.DbType != null)
                            {
                                fallbackDataType = EtlColumnDataType.FromString(singleSourceMap.DbType);
                            }

                            if (fallbackDataType.Type != null)
                            {
                                SchemaTracker.SetSchema(tableName, singleSourceMap.TargetName, fallbackDataType);

                                continue;
                            }

                            var copySchema =
                                SchemaResolver.GetSchema(sourceNames, singleSourceMap.SourceName);

                            if (copySchema != null)
                            {
                                SchemaTracker.SetSchema(tableName, singleSourceMap.TargetName, copySchema.DataType);

                                continue;
                            }
                            
                            SchemaTracker.SetSchema(tableName, singleSourceMap.TargetName,
                                new EtlColumnDataType(typeof(string)));

                            continue;
                        }

                        // Without a fallback, a missing column is tolerated only when several
                        // sources are merged, and then it becomes NULL. With a single source the
                        // step fails validation instead.
                        if (sourceNames.Length > 1)
                        {
                            if (Debugger != null)
                            {
                                await Debugger.Log(
                                    $"Substituting {tableName}.{column.TargetName} with a NULL value",
                                    Importance.Technical);
                            }

                            selectStatement.WithColumn(SqlValues.Null().As(column.TargetName));

                            continue;
                        }

                        throw ExceptionGenerator.GenerateValidationException(mapStep,
                            "Failed to find a source column {0} in the source collection",
                            singleSourceMap.SourceName);
                    }
                }

                // TableName always becomes the current source name. Number becomes 0 only when
                // there are several sources, because the wrapper built after the union selects the
                // row-number expression in place of this column. All other kinds fall through to
                // the expression stored in columnMap.
                if (column is AutoColumnMapping auto)
                {
                    switch (auto.Kind)
                    {
                        case AutoColumnMappingKind.TableName:
                        {
                            if (Debugger != null)
                            {
                                await Debugger.Log(
                                    $"Substituting {tableName}.{column.TargetName} with a '{sourceName}' value",
                                    Importance.Technical);
                            }

                            selectStatement.WithColumn(new SqlValue(sourceName).As(column.TargetName));

                            continue;
                        }
                        case AutoColumnMappingKind.Number when sourceNames.Length > 1:
                        {
                            if (Debugger != null)
                            {
                                await Debugger.Log(
                                    $"Substituting {tableName}.{column.TargetName} with a zero value as there are multiple source tables",
                                    Importance.Technical);
                            }

                            selectStatement.WithColumn(new SqlValue(0).As(column.TargetName));

                            continue;
                        }

                        case AutoColumnMappingKind.Time:
                        case AutoColumnMappingKind.Date:
                        case AutoColumnMappingKind.DateTime:
                        case AutoColumnMappingKind.Guid:
                        case AutoColumnMappingKind.Number:
                        {
                            break;
                        }
                    }
                }

                // With several sources, a complex mapping is rebuilt for each table from only the
                // source columns that table has, and a table with none of them contributes NULL.
                // For example, for source columns a and b and a table holding only b, the
                // aggregation is generated over b alone.
                if (sourceNames.Length > 1 &&
                    column is ComplexColumnMapping colMapping)
                {
                    var targetGroup = sourceColumnNames[sourceName].Intersect(colMapping.SourceNames).ToArray();

                    if (!targetGroup.Any())
                    {
                        if (Debugger != null)
                        {
                            await Debugger.Log(
                                $"Substituting {tableName}.{column.TargetName} with a NULL value as there are multiple source tables",
                                Importance.Technical);
                        }

                        selectStatement.WithColumn(SqlValues.Null().As(column.TargetName));

                        continue;
                    }

                    if (Debugger != null)
                    {
                        await Debugger.Log(
                            $"Creating complex column mapping {tableName}.{column.TargetName} on source '{sourceName}'",
                            Importance.Technical);
                    }

                    // Only the SQL is taken here; the column's type was already registered before
                    // this loop.
                    selectStatement.WithColumn(PrepareComplexColumnMapExpression(mapStep, colMapping, targetGroup).Item1);

                    continue;
                }

                if (sourceNames.Length > 1 && column is ISingleColumnMapping columnMapping)
                {
                    if (!sourceColumnNames[sourceName].Contains(columnMapping.SourceName, StringComparer.OrdinalIgnoreCase))
                    {
                        if (Debugger != null)
                        {
                            await Debugger.Log(
                                $"Substituting {tableName}.{column.TargetName} with a NULL value as the source does not contain the column",
                                Importance.Technical);
                        }

                        selectStatement.WithColumn(SqlValues.Null().As(column.TargetName));

                        continue;
                    }
                }

                if (!columnMap.ContainsKey(column.TargetName))
                {
                    if (Debugger != null)
                    {
                        await Debugger.Log(
                            $"Substituting {tableName}.{column.TargetName} with a NULL value as no mapping was found",
                            Importance.Technical);
                    }

                    selectStatement.WithColumn(SqlValues.Null().As(column.TargetName));

                    continue;
                }

                if (Debugger != null)
                {
                    await Debugger.Log(
                        $"Using mapping {tableName} by selecting '{columnMap[column.TargetName]}' as {column.TargetName}",
                        Importance.Technical);
                }

                // Uses the shared expression prepared before the loop, which is the same in every
                // source's SELECT.
                selectStatement.WithColumn(columnMap[column.TargetName]);
            }

            // A row id is requested only when the output will be a view over a single source
            // table: a view has no row id to select.
            PrepareSelectStatement(selectStatement, mapStep.PreferVirtualOutput && sourceNames.Length == 1 && !await DatabaseManager.ViewExists(sourceName));

            // A SELECT that ends up with no columns is left out of the union rather than emitted
            // empty.
            if (selectStatement.SelectColumns.Any())
            {
                selectStatements.Add(selectStatement);
            }
        }

        // If every SELECT was left out, no table or view is created.
        if (selectStatements.Any())
        {
            // UNION ALL keeps duplicate rows that come from different sources.
            ISqlToken selectStatement = SqlOperands.UnionAll(selectStatements);

            // With several sources, an outer SELECT over the union, aliased to a temp name,
            // produces the auto-number columns. ROW_NUMBER then counts across all rows instead of
            // restarting in each source, and the inner per-source zeros are never selected.
            if (sourceNames.Length > 1)
            {
                if (mapStep.Columns.Any(c => c is AutoColumnMapping autoColumn && autoColumn.Kind == AutoColumnMappingKind.Number))
                {
                    var wrappedSelectStatement = new SqlSelect();

                    var autoColumns = columns.OfType<AutoColumnMapping>().Where(t => t.Kind == AutoColumnMappingKind.Number).ToArray();

                    // The virtual id column is added only under the same condition that later
                    // chooses a view.
                    if (mapStep.PreferVirtualOutput && selectStatements.Count == 1)
                    {
                        wrappedSelectStatement.WithColumn(
                            PrepareAutoColumnMapExpression(mapStep,
                                    new AutoColumnMapping(MapMacro.VirtualId, AutoColumnMappingKind.Number))
                                .sqlToken);
                    }

                    // Wrapper column order is the auto-number expressions first, then every other
                    // target name in columnMap's sorted order.
                    wrappedSelectStatement.WithColumns(autoColumns.Select(c => columnMap[c.TargetName]));
                    wrappedSelectStatement.WithColumns(
                        columnMap.Keys.Except(autoColumns.Select(t => t.TargetName)));
                    wrappedSelectStatement.WithFrom(new SqlDecorator("(", selectStatement,
                        $") AS {DatabaseManager.Syntax.GetEscapedName(NamingConventions.GetTempTableName("T0", true))}"));

                    selectStatement = wrappedSelectStatement;
                }
            }

            // A view requires exactly one SELECT. If only one of several sources produced columns,
            // the output still becomes a view.
            if (mapStep.PreferVirtualOutput && selectStatements.Count == 1)
            {
                await DatabaseManager.CreateView(tableName, selectStatement.ToString(DatabaseManager.Syntax));
            }
            else
            {
                await DatabaseManager.CreateTable(tableName, selectStatement.ToString(DatabaseManager.Syntax));
            }
        }
    }

    /// <summary>
    /// Called by Handle for each per-source SELECT before it joins the union, with the row-id flag
    /// computed there. The base implementation adds nothing.
    /// </summary>
    protected virtual void PrepareSelectStatement(SqlSelect selectStatement, bool addRowId = true)
    {
    }

    /// <summary>
    /// Turns a fixed value into a cast literal. With a value, the cast type comes from DbType or,
    /// if that is absent, from the value's CLR type. Without a value, it produces a NULL cast to
    /// DbType or, if that is absent, to NVARCHAR(max), reported as string. For example, the value 5
    /// with no DbType becomes a literal cast to the type derived from Int32.
    /// </summary>
    private (ISqlToken sqlToken, EtlColumnDataType dataType) PrepareFixedColumnMapExpression(IStep step,
        FixedColumnMapping fixedColumnMapping)
    {
        if (fixedColumnMapping == null) throw new ArgumentNullException(nameof(fixedColumnMapping));
        if (step == null) throw new ArgumentNullException(nameof(step));

        if (fixedColumnMapping.Value != null)
        {        
            if (fixedColumnMapping.DbType == null)
            {
                return (new SqlValue(fixedColumnMapping.Value).Cast(
                        new SqlType(new EtlColumnDataType(fixedColumnMapping.Value.GetType())))
                    .As(fixedColumnMapping.TargetName),
                    new EtlColumnDataType(fixedColumnMapping.Value.GetType()));
            }
                
            return (new SqlValue(fixedColumnMapping.Value).Cast(new SqlType(fixedColumnMapping.DbType))
                .As(fixedColumnMapping.TargetName), EtlColumnDataType.FromString(fixedColumnMapping.DbType));
        }

        if (fixedColumnMapping.DbType == null)
        {
            //NOTE: Null, automatic NVARCHAR
            return (SqlValues.Null().Cast(new SqlType("NVARCHAR(max)")).As(fixedColumnMapping.TargetName),
                new EtlColumnDataType(typeof(string)));
        }
        
        return (SqlValues.Null().Cast(new SqlType(fixedColumnMapping.DbType))
            .As(fixedColumnMapping.TargetName), EtlColumnDataType.FromString(fixedColumnMapping.DbType));
    }

    /// <summary>
    /// Dispatches on the concrete mapping type. Specific types are tested before
    /// ISingleColumnMapping, so a type that also implements that interface is built by its own
    /// method. Any other type raises NotSupportedException.
    /// </summary>
    private (ISqlToken sqlToken, EtlColumnDataType dataType) PrepareColumnMapExpression(IStep step,
        IColumnMapping columnMapping)
    {
        if (columnMapping is AutoColumnMapping autoColumnMapping)
        {
            return PrepareAutoColumnMapExpression(step, autoColumnMapping);
        }

        if (columnMapping is FixedColumnMapping fixedColumnMapping)
        {
            return PrepareFixedColumnMapExpression(step,  fixedColumnMapping);
        }
            
        if (columnMapping is SqlColumnMapping sqlColumnMapping)
        {
            return PrepareSqlColumnMapExpression(step,  sqlColumnMapping);
        }

        if (columnMapping is SwitchColumnMapping switchColumnMapping)
        {
            return PrepareSwitchColumnMapExpression(step, switchColumnMapping);
        }

        if (columnMapping is TransformColumnMapping transformColumnMapping)
        {
            return PrepareTransformColumnMapExpression(step, transformColumnMapping);
        }

        if (columnMapping is RegexpColumnMapping regexpMapping)
        {
            return PrepareRegexpColumnMapExpression(step,  regexpMapping);
        }

        if (columnMapping is ComplexColumnMapping complexMapping)
        {
            // Outside the per-source path, the aggregation covers all of the mapping's source
            // names.
            return PrepareComplexColumnMapExpression(step,  complexMapping, complexMapping.SourceNames);
        }

        if (columnMapping is ISingleColumnMapping singleColumnMapping)
        {
            return PrepareSingleColumnMapExpression(step, singleColumnMapping);
        }

        throw new NotSupportedException($"Column mapping '{columnMapping.GetType().Name}' not supported for mapping");
    }

    /// <summary>
    /// Number becomes ROW_NUMBER with an OVER clause built from the current time, typed long.
    /// TableName becomes a NULL placeholder typed as a 256-length string, which Handle replaces
    /// with each source's name. Date and time kinds come from the current timestamp, and Guid from
    /// a new id. Any other kind throws.
    /// </summary>
    private static (ISqlToken sqlToken, EtlColumnDataType dataType) PrepareAutoColumnMapExpression(IStep step,
        AutoColumnMapping autoColumnMapping)
    {
        if (autoColumnMapping == null) throw new ArgumentNullException(nameof(autoColumnMapping));
        if (step == null) throw new ArgumentNullException(nameof(step));

        switch (autoColumnMapping.Kind)
        {
            case AutoColumnMappingKind.Number:
                return (SqlOperands.Over(SqlMethods.RowNumber(), SqlMethods.Now()).As(autoColumnMapping.TargetName), 
                    new EtlColumnDataType(typeof(long)));
            case AutoColumnMappingKind.TableName:
                return (new SqlValue(null).As(autoColumnMapping.TargetName),
                     new EtlColumnDataType(DbType.String, [256]));
            case AutoColumnMappingKind.DateTime:
                return (SqlMethods.Now(SqlMethods.DateType.Date | SqlMethods.DateType.Time)
                    .As(autoColumnMapping.TargetName), new EtlColumnDataType(DbType.DateTime2));
            case AutoColumnMappingKind.Date:
                return (SqlMethods.Now(SqlMethods.DateType.Date).As(autoColumnMapping.TargetName),
                    new EtlColumnDataType(DbType.Date));
            case AutoColumnMappingKind.Time:
                return (SqlMethods.Now(SqlMethods.DateType.Time).As(autoColumnMapping.TargetName),
                    new EtlColumnDataType(DbType.Time));
            case AutoColumnMappingKind.Guid:
                return (SqlMethods.NewId().As(autoColumnMapping.TargetName), new EtlColumnDataType(typeof(Guid)));
            default:
                throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Selects the source column directly, optionally wrapped in the compact expression, and casts
    /// it to DbType. The returned type is empty, so Handle takes the type from DbType or from the
    /// source column. The one-element array picks the multi-column detector overload.
    /// </summary>
    private (ISqlToken sqlToken, EtlColumnDataType dataType) PrepareSingleColumnMapExpression(IStep step,
        ISingleColumnMapping singleColumnMapping)
    {
        if (singleColumnMapping == null) throw new ArgumentNullException(nameof(singleColumnMapping));
        if (step == null) throw new ArgumentNullException(nameof(step));

        ISqlToken sqlToken = new SqlColumn(singleColumnMapping.SourceName);

        if (singleColumnMapping.CompactValue)
        {
            // The whole step's dependencies are enumerated, not just this mapping's sources, so
            // every upstream table's schema for the column takes part in detection.
            var tableReader =
                new DatabaseTableNamesReader(DatabaseManager, NamingConventions);

            var sourceTableNames =
                TableNamesEnumerator
                    .EnumerateSourceTableNames(step.EnumerateDependencies(), NamingConventions, tableReader)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

            sqlToken = DetectColumnDataTypeForCompactExpression(singleColumnMapping, sqlToken, sourceTableNames,
                new[] { singleColumnMapping.SourceName });
        }

        return (new SqlCast(sqlToken, new SqlType(singleColumnMapping.DbType))
                .As(singleColumnMapping.TargetName),
            new EtlColumnDataType());
    }

    /// <summary>
    /// Chooses an aggregation generator, defaulting to Concat when the mapping has no aggregation.
    /// Only Concat (string) and Avg (double) report a type; every other kind returns an empty type,
    /// leaving the decision to Handle's later rules.
    /// </summary>
    private (ISqlToken sqlToken, EtlColumnDataType dataType) PrepareComplexColumnMapExpression(IStep step,
        ComplexColumnMapping complexColumnMapping, string[] sourceNames)
    {
        if (complexColumnMapping == null)
            throw new ArgumentNullException(nameof(complexColumnMapping));
        if (step == null) throw new ArgumentNullException(nameof(step));

        var tableReader =
            new DatabaseTableNamesReader(DatabaseManager, NamingConventions);

        var dataType = new EtlColumnDataType();

        var groupMapping = complexColumnMapping.Aggregation?.Type ?? AggregationType.Concat;

        IAggregationQueryGenerator queryGenerator;

        switch (groupMapping)
        {
            case AggregationType.Concat:
            {
                dataType = new EtlColumnDataType(typeof(string));
                
                queryGenerator = new ConcatenateAggregationQueryGenerator(tableReader, SchemaTracker,
                    NamingConventions, complexColumnMapping.Aggregation?.Argument);

                break;
            }
                
            // Coalesce and FirstNonNull share one generator. FirstNonEmpty uses the same generator
            // with its flag set to true.
            case AggregationType.Coalesce:
            case AggregationType.FirstNonNull:
            {
                queryGenerator = new CoalesceAggregationQueryGenerator(tableReader, SchemaTracker,
                    NamingConventions, false);

                break;
            }

            case AggregationType.FirstNonEmpty:
            {
                queryGenerator = new CoalesceAggregationQueryGenerator(tableReader, SchemaTracker,
                    NamingConventions, true); 

                break;
            }            
            
            case AggregationType.Max:
            {
                queryGenerator = new MaxAggregationQueryGenerator(tableReader, SchemaTracker,
                    NamingConventions); 

                break;
            }

            case AggregationType.Avg:
            {
                dataType = new EtlColumnDataType(typeof(double));

                queryGenerator = new AverageAggregationQueryGenerator(tableReader, SchemaTracker,
                    NamingConventions); 
                
                break;
            }

            case AggregationType.Sum:
            {
                queryGenerator = new SumAggregationQueryGenerator(tableReader, SchemaTracker,
                    NamingConventions); 

                break;
            }

            case AggregationType.Min:
            {
                queryGenerator = new MinAggregationQueryGenerator(tableReader, SchemaTracker,
                    NamingConventions); 

                break;
            }

            default:
            {
                throw ExceptionGenerator.GenerateValidationException(step,
                    "Failed to create query generator for aggregation type {0}",
                        complexColumnMapping.Aggregation?.Type);
            }
        }
        
        // The SQL covers only the source names passed in; Handle passes the subset present in one
        // table when several sources are merged.
        var sqlToken = queryGenerator.GenerateSqlQuery(sourceNames, null);

        if (complexColumnMapping.CompactValue)
        {
            var sourceTableNames =
                TableNamesEnumerator
                    .EnumerateSourceTableNames(step.EnumerateDependencies(), NamingConventions, tableReader)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

            sqlToken = DetectColumnDataTypeForCompactExpression(complexColumnMapping, sqlToken, sourceTableNames, sourceNames);
        }

        return (new SqlCast(sqlToken, new SqlType(complexColumnMapping.DbType))
            .As(complexColumnMapping.TargetName),
            dataType);
    }

    /// <summary>
    /// Scans the tracked schema of every column in every table, and each schema found overwrites
    /// the output type, so the last one seen wins. Scanning stops after the first table that
    /// contributed a non-string type. The expression is always cast to that type before compacting,
    /// or to NVARCHAR(10) when no schema is found. Example: if A.x is string and B.x is int, A sets
    /// string, then B sets int and the scan stops, so the cast is to int.
    /// </summary>
    private ISqlToken DetectColumnDataTypeForCompactExpression(IColumnMapping mapping, ISqlToken sqlToken,
        IEnumerable<string> tableNames, IEnumerable<string> columnNames)
    {
        // This flag only controls the early exit and has no effect on which cast is applied.
        var isAllColumnsText = true;

        var outputDataType =
            EtlColumnDataType.FromString("NVARCHAR(10)");

        foreach (var tableName in tableNames)
        {
            foreach (var column in columnNames)
            {
                var schema = SchemaTracker.GetSchema(tableName, column);

                if (schema != null)
                {
                    if (schema.DataType.Type != typeof(string))
                    {
                        isAllColumnsText = false;
                    }

                    outputDataType = schema.DataType;
                }
            }

            if (!isAllColumnsText)
            {
                break;
            }
        }

        sqlToken = SqlMethods.Compact(new SqlCast(sqlToken, new SqlType(outputDataType)));

        return sqlToken;
    }

    /// <summary>
    /// If every tracked schema of the column is string, or none is tracked, the expression is
    /// compacted without a cast. Otherwise it is cast to DbType, or to NVARCHAR(max) when DbType is
    /// absent, before compacting. The scan stops at the first non-string type.
    /// </summary>
    private ISqlToken DetectColumnDataTypeForCompactExpression(IColumnMapping mapping,
        ISqlToken sqlToken, IEnumerable<string> tableNames, string columnName)
    {
        var isAllColumnsText = true;

        foreach (var tableName in tableNames)
        {
            var schema = SchemaTracker.GetSchema(tableName, columnName);

            if (schema != null)
            {
                if (schema.DataType.Type != typeof(string))
                {
                    isAllColumnsText = false;

                    break;
                }
            }
        }

        if (isAllColumnsText)
        {
            sqlToken = SqlMethods.Compact(sqlToken);
        }
        else if (mapping.DbType == null)
        {
            sqlToken = SqlMethods.Compact(new SqlCast(sqlToken, new SqlType("NVARCHAR(max)")));
        }
        else
        {
            sqlToken = SqlMethods.Compact(new SqlCast(sqlToken, new SqlType(mapping.DbType)));
        }

        return sqlToken;
    }

    /// <summary>
    /// Maps the transform enum to a value transform, which renders SQL for the source column and
    /// reports its own type given the optional DbType. An unlisted enum value throws
    /// ArgumentOutOfRangeException, and a null SQL result is a validation error.
    /// </summary>
    private (ISqlToken sqlToken, EtlColumnDataType dataType) PrepareTransformColumnMapExpression(IStep step,
        TransformColumnMapping transformMapping)
    {
        if (transformMapping == null) throw new ArgumentNullException(nameof(transformMapping));
        if (step == null) throw new ArgumentNullException(nameof(step));

        IValueTransform transform =
            transformMapping.Transform switch
            {
                ColumnMapTransform.Uppercase => new UppercaseValueTransform(),
                ColumnMapTransform.Lowercase => new LowercaseValueTransform(),
                ColumnMapTransform.Length => new LengthValueTransform(),
                ColumnMapTransform.IsNullOrEmpty => new IsNullOrEmptyValueTransform(),
                ColumnMapTransform.IsNotNullOrEmpty => new IsNotNullOrEmptyValueTransform(),
                ColumnMapTransform.Md5 => new Md5ValueTransform(),
                ColumnMapTransform.Sha1 => new Sha1ValueTransform(),
                _ => throw new ArgumentOutOfRangeException()
            };

        var sqlToken =
            transform.ConvertToSql(transformMapping.SourceName,
                transformMapping.DbType != null ? EtlColumnDataType.FromString(transformMapping.DbType) : default,
                out var dataType);

        if (sqlToken == null)
        {
            throw ExceptionGenerator.GenerateValidationException(step,
                "Failed to convert transformation expression {0}",
                transformMapping?.ToString());
        }

        if (transformMapping.CompactValue)
        {
            var tableReader =
                new DatabaseTableNamesReader(DatabaseManager, NamingConventions);

            var sourceTableNames =
                TableNamesEnumerator
                    .EnumerateSourceTableNames(step.EnumerateDependencies(), NamingConventions, tableReader)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

            sqlToken = DetectColumnDataTypeForCompactExpression(transformMapping, sqlToken, sourceTableNames,
                transformMapping.SourceName);
        }


        // The final cast goes through the explicit conversion from the DbType string to SqlType.
        return ( new SqlCast(sqlToken, (SqlType)transformMapping.DbType)
            .As(transformMapping.TargetName), dataType);
    }

    /// <summary>
    /// Renders the source column REGEXP the pattern and reports the type as bool whatever DbType
    /// says, although the cast target is still DbType.
    /// </summary>
    private (ISqlToken sqlToken, EtlColumnDataType dataType) PrepareRegexpColumnMapExpression(IStep step,
        RegexpColumnMapping regexpMapping)
    {
        if (regexpMapping == null) throw new ArgumentNullException(nameof(regexpMapping));
        if (step == null) throw new ArgumentNullException(nameof(step));

        ISqlToken sqlToken =
            new SqlOperand(
                    new SqlColumn(regexpMapping.SourceName), "REGEXP",
                    new SqlValue(regexpMapping.RegularExpression));

        if (regexpMapping.CompactValue)
        {
            var tableReader =
                new DatabaseTableNamesReader(DatabaseManager, NamingConventions);

            var sourceTableNames =
                TableNamesEnumerator
                    .EnumerateSourceTableNames(step.EnumerateDependencies(), NamingConventions, tableReader)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

            sqlToken = DetectColumnDataTypeForCompactExpression(regexpMapping, sqlToken, sourceTableNames, regexpMapping.SourceName);
        }

        return ( new SqlCast(sqlToken, new SqlType(regexpMapping.DbType))
               .As(regexpMapping.TargetName),
                new EtlColumnDataType(typeof(bool)));
    }

    /// <summary>
    /// Builds a CASE over the source column. A null When tests IS NULL, a string When containing
    /// '*' becomes LIKE, and any other When becomes an equality test. A null Cases list counts as
    /// no cases.
    /// </summary>
    private (ISqlToken sqlToken, EtlColumnDataType dataType) PrepareSwitchColumnMapExpression(IStep step,
        SwitchColumnMapping switchColumnMapping)
    {
        if (switchColumnMapping == null) throw new ArgumentNullException(nameof(switchColumnMapping));
        if (step == null) throw new ArgumentNullException(nameof(step));

        var sqlCase = new SqlCase();

        foreach (var columnMap in switchColumnMapping.Cases ?? Enumerable.Empty<SwitchColumnMapping.Case>())
        {
            if (columnMap.When == null)
            {
                // NULL values might need special handling:
                sqlCase.Add(
                    new SqlWhen(
                        new SqlOperand(new SqlColumn(switchColumnMapping.SourceName), "IS", SqlValues.Null()),
                        new SqlValue(columnMap.Then))
                );
            }
            else if (columnMap.When is string whenValue  && whenValue.IndexOf('*') != -1)
            {
                sqlCase.Add(
                    new SqlWhen(SqlOperands.Like(new SqlColumn(switchColumnMapping.SourceName), whenValue),
                        new SqlValue(columnMap.Then)));
            }
            else
            {
                sqlCase.Add(new SqlWhen(
                    SqlOperands.Equals(switchColumnMapping.SourceName, new SqlValue(columnMap.When)),
                    new SqlValue(columnMap.Then)));
            }
        }

        // Default is always added as the ELSE value, even when it is null.
        sqlCase.AddDefault(new SqlValue(switchColumnMapping.Default));

        ISqlToken sqlToken = sqlCase;

        if (switchColumnMapping.CompactValue)
        {
            var tableReader =
                new DatabaseTableNamesReader(DatabaseManager, NamingConventions);

            var sourceTableNames =
                TableNamesEnumerator
                    .EnumerateSourceTableNames(step.EnumerateDependencies(), NamingConventions, tableReader)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

            sqlToken = DetectColumnDataTypeForCompactExpression(switchColumnMapping, sqlToken, sourceTableNames, switchColumnMapping.SourceName);
        }
        
        // The output type comes from the CLR type of the first non-null Then value, not the widest
        // one, and DbType is used only when no Then value is set. Example: Then values null, "A",
        // 3 give string. With neither, the CASE is only aliased and the returned type is empty.
        if (switchColumnMapping.Cases != null)
        {
            var maxDataType = switchColumnMapping.Cases
                .Where(t => t?.Then != null)
                .Select(c => c.Then.GetType())
                .FirstOrDefault();
            
            if (maxDataType != null)
            {
                var outputDataType = new EtlColumnDataType(maxDataType);
                
                return (new SqlCast(sqlToken, new SqlType(outputDataType))
                    .As(switchColumnMapping.TargetName),  outputDataType);
            }
        }

        if (switchColumnMapping.DbType != null)
        {
            var outputDataType = EtlColumnDataType.FromString(switchColumnMapping.DbType);

            return (new SqlCast(sqlToken, new SqlType(outputDataType))
                .As(switchColumnMapping.TargetName), outputDataType);
        }

        return (new SqlAs(sqlToken, switchColumnMapping.TargetName), new EtlColumnDataType());
    }

    /// <summary>
    /// Embeds the macro-expanded SQL verbatim. The compact branch passes no column names, so the
    /// multi-column detector finds no schema and casts to NVARCHAR(10) before compacting. The
    /// returned type is empty, so the type is decided by DbType in Handle.
    /// </summary>
    private (ISqlToken sqlToken, EtlColumnDataType dataType) PrepareSqlColumnMapExpression(IStep step,
        SqlColumnMapping sqlMapping)
    {
        if (sqlMapping == null) throw new ArgumentNullException(nameof(sqlMapping));
        if (step == null) throw new ArgumentNullException(nameof(step));

        // NOTE: Might need some wrapping...
        ISqlToken sqlToken = new SqlRaw(MacroProcessor.GetExpression(sqlMapping.SqlExpression));

        if (sqlMapping.CompactValue)
        {
            var tableReader =
                new DatabaseTableNamesReader(DatabaseManager, NamingConventions);

            var sourceTableNames =
                TableNamesEnumerator
                    .EnumerateSourceTableNames(step.EnumerateDependencies(), NamingConventions, tableReader)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

            sqlToken = DetectColumnDataTypeForCompactExpression(sqlMapping, sqlToken, sourceTableNames, Array.Empty<string>());
        }

        return (new SqlCast(sqlToken, new SqlType(sqlMapping.DbType))
            .As(sqlMapping.TargetName), new EtlColumnDataType());
    }
}
