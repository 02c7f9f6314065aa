using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Calsafen.ETL.Lib.Definition;
using Calsafen.ETL.Lib.Definition.Steps;

#pragma warning disable 1591

namespace Calsafen.ETL.Lib.Etl.TreeShaking
{
        /// <summary>
        /// This tree shaker will eliminate steps that don't write to target table with a name matching the requested one.
        /// </summary>
        public class TreeShakerByTargetTableName : TreeShaker
        {
                private readonly System.Predicate<string?> _tableNamePredicate;

                /// <summary>Instantiates a new TreeShakerByTargetTableName with filtering according to a predicate</summary>
                /// <param name="etlDefinition">ETL definition</param>
                /// <param name="tableNamePredicate">Predicate expecting a table name as an argument.</param>
                public TreeShakerByTargetTableName(EtlDefinition etlDefinition, System.Predicate<string?> tableNamePredicate) : base(etlDefinition)
                {
                        _tableNamePredicate = tableNamePredicate;
                }

                /// <summary>Instantiates a new TreeShakerByTargetTableName with filtering according to a regex</summary>
                /// <param name="etlDefinition">ETL definition</param>
                /// <param name="tableNamePredicate">Regex to match table names by.</param>
                public TreeShakerByTargetTableName(EtlDefinition etlDefinition, Regex tableNamePredicate) : base(etlDefinition)
                {
                        _tableNamePredicate = tableNamePredicate.IsMatch;
                }

                /// <summary>Instantiates a new TreeShakerByTargetTableName with filtering according to a name mask (wildcards)</summary>
                /// <param name="etlDefinition">ETL definition</param>
                /// <param name="tableNameWithWildcards">Name to match, ? matches 1 character, * matches any number of characters (0 +).</param>
                /// <param name="ignoreCase">If true, the matching will ignore case</param>
                public TreeShakerByTargetTableName(EtlDefinition etlDefinition, string tableNameWithWildcards, bool ignoreCase = true) : base(etlDefinition)
                {
                        if (tableNameWithWildcards.IndexOfAny(new[] { '?', '*' }) == -1)
                        {
                                _tableNamePredicate = t => string.Equals(
                                        t, tableNameWithWildcards,
                                        ignoreCase ? System.StringComparison.OrdinalIgnoreCase : System.StringComparison.Ordinal);
                        }
                        else
                        {
                                // The mask is anchored at both ends so it must match the whole
                                // name: "ord?r*" becomes ^ord.r.*$ and matches "order" and
                                // "orders" but not "preorder".
                                var reMask = new StringBuilder("^");
                                for (var i = 0; i < tableNameWithWildcards.Length; i++)
                                {
                                        var c = tableNameWithWildcards[i];
                                        if (c == '*')
                                        {
                                                reMask.Append(".*");
                                                continue;
                                        }

                                        if (c == '?')
                                        {
                                                reMask.Append(".");
                                                continue;
                                        }

                                        // Every other character is escaped so regex metacharacters
                                        // such as '.' or '[' in a name match literally.
                                        reMask.Append(Regex.Escape(tableNameWithWildcards.Substring(i, 1)));
                                }
                                reMask.Append("$");

                                // The built pattern is passed to the static Regex.IsMatch on every
                                // call instead of being kept as a Regex instance.
                                var mask = reMask.ToString();
                                _tableNamePredicate = ignoreCase
                                        ? t => Regex.IsMatch(t, mask, RegexOptions.IgnoreCase)
                                        : t => Regex.IsMatch(t, mask);
                        }
                }

		/// <summary>
		/// Steps without a target, or whose TableName is null, are never passed to the predicate
		/// and never become roots.
		/// </summary>
		public override EtlDefinition TreeShake()
		{
			// filtering out all steps which directly contain nonzero Target attributes
			var rootSteps = EtlDefinition.Steps
                                .OfType<ITargetStep>()
                                .Where(t => t.Target?.TableName != null && _tableNamePredicate(t.Target.TableName));

			// tree shake the filtered steps
			return TreeShake(rootSteps);
		}
	}
}
