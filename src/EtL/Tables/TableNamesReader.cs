/*
 * Resolves which table names a step depends on, matching names and wildcard patterns against the
 * table list a subclass supplies through GetTableNames. FindTables filters a list of names, and
 * GetReferencedTableNames sorts a step's dependencies into required and optional names.
 * GetMissingRequiredTables compares the required names with the existing ones.
 */
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps;
using System.Text.RegularExpressions;

namespace Calsafen.ETL.Lib.Etl.Tables;

public abstract class TableNamesReader
{
	public enum Mode
	{
		All = 0,
		OnlyExisting = 1,
		OnlyRequired = 2,
	}

	protected readonly INamingConventions Context;

	protected TableNamesReader(INamingConventions context)
	{
		Context = context;
	}

	public IEnumerable<string> FindTables(IEnumerable<string> allTables, string wildcardName = null)
	{
		if (string.IsNullOrEmpty(wildcardName) || wildcardName == TableSource.AnyTableName)
		{
			return allTables;
		}

		if (wildcardName.IndexOfAny(['?', '*']) == -1)
		{
			// Without wildcards this is a single case-insensitive lookup, giving at most one name
			// in its stored spelling.
			var table = allTables.FirstOrDefault(t => string.Equals(t, wildcardName, StringComparison.OrdinalIgnoreCase));
			return table == null ? [] : [table];
		}
		else
		{
			var patternBuilder = new System.Text.StringBuilder("^", wildcardName.Length * 2);
			for (var i = 0; i < wildcardName.Length; i++)
			{
				switch (wildcardName[i])
				{
					case '*':
						// The * wildcard matches any run, including an empty one, that has no
						// underscore, hyphen, digit or dot. So "Sales*" matches "Sales" and
						// "SalesEU" but not "Sales_2020".
						patternBuilder.Append(@"[^_\-\d\.]*");
						break;

					case '?':
						// The ? wildcard matches exactly one character from that same set.
						patternBuilder.Append(@"[^_\-\d\.]{1}");
						break;

					default:
						// Escaping makes characters such as a dot match literally.
						patternBuilder.Append(Regex.Escape(wildcardName.Substring(i, 1)));
						break;
				}
			}
			patternBuilder.Append("$");
			var pattern = patternBuilder.ToString();
			return allTables.Where(t => Regex.IsMatch(t, pattern, RegexOptions.IgnoreCase));
		}
	}

	public async Task<IList<string>> FindTables(string wildcardName = null, CancellationToken cancellationToken = default)
	{
		var allTables = await GetTableNames(cancellationToken).ConfigureAwait(false);
		return FindTables(allTables, wildcardName).ToList();
	}

	public async Task<string[]> GetMissingRequiredTables(IStep step, CancellationToken cancellationToken)
	{
		var referencedTables = await GetReferencedTableNames(step, Mode.OnlyRequired, cancellationToken).ConfigureAwait(false);
		var existingTables = await GetTableNames(cancellationToken).ConfigureAwait(false);
		// Names are compared ignoring case, so a required "Orders" counts as present when "ORDERS"
		// exists. Except also drops duplicate names.
		return referencedTables.Except(existingTables, StringComparer.OrdinalIgnoreCase).ToArray();
	}

	public async Task<string[]> GetReferencedTableNames(IStep step, Mode mode = Mode.All, CancellationToken cancellationToken = default)
	{
		var required = new List<string>();
		var optional = new List<string>();
		foreach (var source in step.EnumerateDependencies())
		{
			switch (source)
			{
				case TableSource tableSource:
					if (tableSource.IsRequired)
					{
						required.Add(tableSource.TableName);
					}
					else if (mode != Mode.OnlyRequired)
					{
						optional.Add(tableSource.TableName);
					}
					break;
				case StepSource stepSource:
					if (stepSource.IsRequired)
					{
						// A step dependency becomes the table name that the naming conventions
						// give for its parent step.
						required.Add(Context.GetSourceTableName(stepSource.ParentStepId));
					}
					else if (mode != Mode.OnlyRequired)
					{
						optional.Add(Context.GetSourceTableName(stepSource.ParentStepId));
					}
					break;
				case TablesSource tablesSource:
					if (source.IsRequired)
					{
						// Each TablesSource calls FindTables, which reads the table list again.
						required.AddRange(await FindTables(tablesSource.Wildcard, cancellationToken).ConfigureAwait(false));
					}
					else if (mode != Mode.OnlyRequired)
					{
						optional.AddRange(await FindTables(tablesSource.Wildcard, cancellationToken).ConfigureAwait(false));
					}
					break;
			}
		}

		// Union and Distinct drop duplicates that differ only in case, keeping the first spelling.
		// OnlyExisting also drops names that are not in the current table list.
		var result = mode switch
		{
			Mode.OnlyExisting => required.Union(optional, StringComparer.OrdinalIgnoreCase)
				.Intersect(await GetTableNames(cancellationToken).ConfigureAwait(false), StringComparer.OrdinalIgnoreCase)
				.ToArray(),

			Mode.OnlyRequired => required.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
			_ => required.Union(optional, StringComparer.OrdinalIgnoreCase).ToArray()
		};

		return result;
	}

	/// <summary>
	/// Subclasses supply the full list of existing table names that all lookups here rely on.
	/// </summary>
	protected abstract Task<IList<string>> GetTableNames(CancellationToken cancellationToken = default);
	protected abstract Task<IList<string>> GetTableNames(string wildcard, CancellationToken cancellationToken = default);
}
