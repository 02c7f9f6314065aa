/*
 * Checks each kind of pipeline step definition before it runs, with one overload per step type,
 * and throws instead of returning a result. Most overloads raise ArgumentNullException for a null
 * step, and raise DataException with the step's text for structural problems. The main rule shared
 * by all of them is that a step may not write into a table it also reads from. Names are compared
 * ordinally and without regard to case, so "Orders" and "ORDERS" clash, and only TableSource
 * inputs are compared.
 */
using System;
using System.Data;
using System.Linq;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps.Deduplicate;
using Calsafen.ETL.Lib.Definition.Steps.Deduplicate.Strategies;
using Calsafen.ETL.Lib.Definition.Steps.Enrich;
using Calsafen.ETL.Lib.Definition.Steps.Filtering;
using Calsafen.ETL.Lib.Definition.Steps.Filtering.Conditions;
using Calsafen.ETL.Lib.Definition.Steps.Joining;
using Calsafen.ETL.Lib.Definition.Steps.Mapping;
using Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns;
using Calsafen.ETL.Lib.Definition.Steps.Splitting;
using IColumnMapping = Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns.IColumnMapping;

namespace Calsafen.ETL.Lib.Definition.Validation;

public static class StepValidator
{
    public static void ThrowIfInvalid(MapStep mapStep)
    {
        if (mapStep == null)
        {
            throw new ArgumentNullException("Map step is null");
        }
        
        // This runs before the check that Sources is not empty, so it guards both Target and
        // Sources against null itself. Only table sources are compared, so other kinds of source
        // never clash with the target.
        if (mapStep.Target != null && mapStep.Sources != null && mapStep.Sources.OfType<TableSource>().Any(s => string.Equals(s.TableName, mapStep.Target.TableName, StringComparison.OrdinalIgnoreCase)))
        {
            throw new DataException($"Target and source table are the same: {mapStep}: {mapStep.Target.TableName}");
        }
        
        // Columns may be null or empty only when MapRemaining is set; otherwise at least one
        // explicit mapping is needed.
        if (mapStep.Columns?.Any() != true && !mapStep.MapRemaining)
        {
            throw new DataException($"Mapping columns is null or empty for map step: {mapStep}");
        }
        
        if (mapStep.Sources == null || mapStep.Sources.Length == 0)
        {
            throw new DataException($"Sources are empty for map step: {mapStep}");
        }

        // Null Columns is accepted here because MapRemaining can leave them unset, but each listed
        // mapping still needs a target name.
        foreach (IColumnMapping column in mapStep.Columns ?? Enumerable.Empty<IColumnMapping>())
        {
            if (string.IsNullOrEmpty(column.TargetName))
            {
                throw new DataException("Target name null or empty for column: " + column.TargetName);
            }
        }
    }
    
    public static void ThrowIfInvalid(JoinStep joinStep)
    {
        if (joinStep == null)
        {
            throw new ArgumentNullException("Join step is null");
        }
        
        // Using ?. together with != true treats a null list the same as an empty one, so both
        // fail.
        if (joinStep.JoinedTables?.Any() != true)
        {
            throw new DataException($"Joined tables are not defined on join step: {joinStep}");
        }
        
        if (joinStep.JoinKeys?.Any() != true)
        {
            throw new DataException($"Keys for joining are not defined on join step: {joinStep}");
        }
        
        // JoinedTables cannot be null here because the check above passed, so only Target needs a
        // null guard.
        if (joinStep.Target != null && joinStep.JoinedTables.OfType<TableSource>().Any(s => string.Equals(s.TableName, joinStep.Target.TableName, StringComparison.OrdinalIgnoreCase)))
        {
            throw new DataException($"Target and one of the joined tables are the same: {joinStep}: {joinStep.Target.TableName}");
        }
    }
    
    public static void ThrowIfInvalid(EnrichStep enrichStep)
    {
        if (enrichStep == null)
        {
            throw new ArgumentNullException("Enrich step is null");
        }
        
        if (enrichStep.Source == null)
        {
            throw new DataException($"Source is not defined on enrich step: {enrichStep}");
        }
        
        // A null lookup array and an empty one are reported separately, so the message says which
        // case occurred.
        if (enrichStep.Lookups == null)
        {
            throw new DataException($"Lookups are not defined on enrich step: {enrichStep}");
        }
        
        if (enrichStep.Lookups.Any() != true)
        {
            throw new DataException($"Lookup array is empty on enrich step: {enrichStep}");
        }

        if (enrichStep.Target != null && enrichStep.Source is TableSource s && string.Equals(s.TableName, enrichStep.Target.TableName, StringComparison.OrdinalIgnoreCase))
        {
            throw new DataException($"Target and source table are the same: {enrichStep}: {enrichStep.Target.TableName}");
        }
        
        // Collects the In sources of every lookup into one sequence, skipping lookups whose In is
        // null and any null entries. It then compares the table sources among them with the target
        // name.
        if (enrichStep.Target != null && enrichStep.Lookups.Where(l => l.In != null).SelectMany(l => l.In).Where(s => s != null).OfType<TableSource>().Any(s => string.Equals(s.TableName, enrichStep.Target.TableName, StringComparison.OrdinalIgnoreCase)))
        {
            throw new DataException($"Target and one of the lookup source table are the same: {enrichStep}: {enrichStep.Target.TableName}");
        }
    }
    
    public static void ThrowIfInvalid(FilterStep filterStep)
    {
        if (filterStep == null)
        {
            throw new ArgumentNullException("Filter step is null");
        }
        
        if (filterStep.Source == null)
        {
            throw new DataException($"Source is not defined on filter step: {filterStep}");
        }
        
        // Conditions are optional. When there are none, the method returns here and the later
        // checks, including the comparison of target and source, are not reached.
        if (filterStep.Conditions == null || filterStep.Conditions.Any() != true)
        {
            return;
        }
        
        // A SqlCondition must have a non-empty Value; other condition types are not checked.
        if (filterStep.Conditions.OfType<SqlCondition>().Any(p => string.IsNullOrEmpty(p.Value)))
        {
            throw new DataException("Filter step conditions contain some defined not null condition without a value. Just use SQL WHERE condition for those cases");
        }
        
        if (filterStep.Target != null && filterStep.Source is TableSource s && string.Equals(s.TableName, filterStep.Target.TableName, StringComparison.OrdinalIgnoreCase))
        {
            throw new DataException($"Target and source table are the same: {filterStep}: {filterStep.Target.TableName}");
        }
    }
    
    public static void ThrowIfInvalid(SplitStep splitStep)
    {
        // The checks run in the order column, source, options, target, so the first rule that
        // fails decides the message.
        if (string.IsNullOrEmpty(splitStep.Column))
        {
            throw new DataException($"Column for split operation is null or empty for split step: {splitStep}");
        }
        
        if (splitStep.Source == null)
        {
            throw new DataException($"Source is null for split step: {splitStep}");
        }
        
        // Options may be left out, but when they are given they must include a separator.
        if (splitStep.Options != null && string.IsNullOrEmpty(splitStep.Options.Separator))
        {
            throw new DataException($"No separator specified for split step: {splitStep}");
        }
        
        if (splitStep.Target != null && splitStep.Source is TableSource s && string.Equals(s.TableName, splitStep.Target.TableName, StringComparison.OrdinalIgnoreCase))
        {
            throw new DataException($"Target and source table are the same: {splitStep}: {splitStep.Target.TableName}");
        }
    }
    
    public static void ThrowIfInvalid(DeduplicateStep deduplicateStep)
    {
        if (deduplicateStep == null)
        {
            throw new ArgumentNullException("Deduplicate operation step is null");
        }
        
        // A null or empty GroupColumns collection is rejected before the source is checked.
        if (deduplicateStep.GroupColumns?.Any() != true)
        {
           throw new DataException($"Group columns not specified for duplicate operation step: {deduplicateStep}"); 
        }
        
        if (deduplicateStep.Source == null)
        {
            throw new DataException($"Source not specified for duplicate operation step: {deduplicateStep}");
        }
        
        // Only the column-based strategy needs extra data here; any other strategy, or no
        // strategy, passes this check.
        if (deduplicateStep.Strategy is ColumnDeduplicationStrategy columnDedupStrategy && string.IsNullOrEmpty(columnDedupStrategy.ColumnName))
        {
            throw new DataException("No column specified for defined column dedup strategy: " + columnDedupStrategy.Type);
        }

        // This uses the same case-insensitive comparison as the other step types; a source that is
        // not a table never counts as a clash.
        if (deduplicateStep.Target != null && deduplicateStep.Source is TableSource s && string.Equals(s.TableName, deduplicateStep.Target.TableName, StringComparison.OrdinalIgnoreCase))
        {
            throw new DataException($"Target and source table are the same: {deduplicateStep}: {deduplicateStep.Target.TableName}");
        }
    }
}
