/*
 * Collects the names of the tables an ETL step reads from, as extension methods on steps, step
 * lists, sources and source lists. Each source kind gives its own name: a step source maps its
 * parent step id through the naming conventions, a table source gives its table name, and a tables
 * source gives its wildcard pattern. Overloads that take a TableNamesReader pass each such name to
 * FindTables as a pattern and yield the matching tables instead. The onlyRequired flag keeps only
 * sources marked IsRequired.
 */
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps;
using Calsafen.ETL.Lib.Definition.Steps.Enrich;
using Calsafen.ETL.Lib.Definition.Steps.Joining;
using Calsafen.ETL.Lib.Etl.Tables;
using System.Collections.Generic;
using System.Linq;

namespace Calsafen.ETL.Lib.Helpers;

public static class TableNamesEnumerator
{
	/// <summary>
	/// Names from an enrich step's lookup inputs come first, then those of the step's main source
	/// or source list. A step that is both ISourceStep and ISourcesStep is read only through its
	/// single source. Names from the several sources of an ISourcesStep are not deduplicated.
	/// </summary>
	public static IEnumerable<string> EnumerateSourceTableNames(this IStep step, INamingConventions context, bool onlyRequired = false)
	{
		if (step is JoinStep joinStep)
		{
			_ = joinStep.JoinedTables;
		}
		if (step is EnrichStep enrichStep && enrichStep.Lookups is not null)
		{
			foreach (var lookup in enrichStep.Lookups ?? [])
			{
				foreach (var source in lookup.In ?? [])
				{
					foreach (var tableName in source.EnumerateSourceTableNames(context, onlyRequired))
					{
						yield return tableName;
					}
				}
			}
		}
		if (step is ISourceStep sourceStep)
		{
			foreach (var tableName in sourceStep.EnumerateSourceTableNames(context, onlyRequired))
				yield return tableName;
		}
		else if (step is ISourcesStep sourcesStep && sourcesStep.Sources is not null)
		{
			foreach (var tableName in sourcesStep.Sources.SelectMany(s => s.EnumerateSourceTableNames(context, onlyRequired)))
				yield return tableName;
		}
	}

	/// <summary>
	/// Each pattern's lookup waits on Result before the next pattern is read, so enumerating this
	/// sequence blocks on every FindTables call in turn.
	/// </summary>
	public static IEnumerable<string> EnumerateSourceTableNames(this IStep step, INamingConventions context, TableNamesReader tableNamesReader, bool onlyRequired = false)
	{
		foreach (var pattern in step.EnumerateSourceTableNames(context, onlyRequired))
		{
			foreach (var tableName in tableNamesReader.FindTables(pattern).Result)
				yield return tableName;
		}
	}

	public static IEnumerable<string> EnumerateSourceTableNames(this IEnumerable<Source> sources, INamingConventions context, bool onlyRequired = false)
	{
		if (sources is null)
		{
			return Enumerable.Empty<string>();
		}
		return sources.SelectMany(s => s.EnumerateSourceTableNames(context, onlyRequired));
	}

	public static IEnumerable<string> EnumerateSourceTableNames(this IEnumerable<Source> sources, INamingConventions context, TableNamesReader tableNamesReader, bool onlyRequired = false)
	{
		if (sources is null)
		{
			return Enumerable.Empty<string>();
		}
		return sources.SelectMany(s => s.EnumerateSourceTableNames(context, tableNamesReader, onlyRequired));
	}

	/// <summary>
	/// Source kinds other than these three yield nothing, and so does a tables source with a null
	/// or empty wildcard. With onlyRequired true, a source whose IsRequired is false is skipped: a
	/// table source for table A that is not required yields A only when onlyRequired is false.
	/// </summary>
	public static IEnumerable<string> EnumerateSourceTableNames(this Source source, INamingConventions context, bool onlyRequired = false)
	{
		if (source is StepSource stepSource)
		{
			if (!onlyRequired || (onlyRequired && source.IsRequired))
				yield return context.GetSourceTableName(stepSource.ParentStepId);
		}
		else if (source is TableSource tableSource)
		{
			if (!onlyRequired || (onlyRequired && source.IsRequired))
				yield return tableSource.TableName;
		}
		else if (source is TablesSource tablesSource)
		{
			if (tablesSource.Wildcard is not null && !string.IsNullOrEmpty(tablesSource.Wildcard) && (!onlyRequired || (onlyRequired && source.IsRequired)))
				yield return tablesSource.Wildcard;
		}
	}

	public static IEnumerable<string> EnumerateSourceTableNames(this Source source, INamingConventions context, TableNamesReader tableNamesReader, bool onlyRequired = false)
	{
		foreach (var pattern in source.EnumerateSourceTableNames(context, onlyRequired))
		{
			foreach (var tableName in tableNamesReader.FindTables(pattern).Result)
				yield return tableName;
		}
	}

	public static IEnumerable<string> EnumerateSourceTableNames(this ISourceStep step, INamingConventions context, bool onlyRequired = false)
	{
		if (step.Source is null)
		{
			return Enumerable.Empty<string>();
		}

		// Distinct applies only within this step's source, and the sequence overloads below do not
		// deduplicate names across steps.
		return step.Source.EnumerateSourceTableNames(context, onlyRequired).Distinct();
	}

	public static IEnumerable<string> EnumerateSourceTableNames(this ISourceStep step, INamingConventions context, TableNamesReader tableNamesReader, bool onlyRequired = false)
	{
		if (step.Source is null)
		{
			return Enumerable.Empty<string>();
		}

		return step.Source.EnumerateSourceTableNames(context, tableNamesReader, onlyRequired).Distinct();
	}

	/// <summary>
	/// Names from all steps are joined in step order, so a table read by two steps appears twice.
	/// </summary>
	public static IEnumerable<string> EnumerateSourceTableNames(this IEnumerable<IStep> step, INamingConventions context, bool onlyRequired = false)
	{
		return step.SelectMany(s => s.EnumerateSourceTableNames(context, onlyRequired));
	}

	public static IEnumerable<string> EnumerateSourceTableNames(this IEnumerable<IStep> step, INamingConventions context, TableNamesReader tableNamesReader, bool onlyRequired = false)
	{
		return step.SelectMany(s => s.EnumerateSourceTableNames(context, tableNamesReader, onlyRequired));
	}
}
