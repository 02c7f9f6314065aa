/*
 * Combines ETL definitions into one result that holds the first definition's steps followed by the
 * second's. Steps from the second definition whose ids clash get new ids, and every StepSource
 * reference to an old id inside the second definition is moved to the new id. Custom macro texts
 * are merged by parsing both. A macro from the second text whose name clashes but whose body or
 * parameters differ is written under a suffixed name, and its references in the appended steps'
 * SQL are rewritten. The custom macro path comes from whichever definition declares one, and both
 * must agree when both declare one.
 */
using System.Text;
using System.Text.RegularExpressions;
using Calsafen.ETL.Lib.Definition;
using Calsafen.ETL.Lib.Definition.Sql;
using Calsafen.ETL.Lib.Definition.Steps;
using Calsafen.ETL.Lib.Definition.Steps.Custom;
using Calsafen.ETL.Lib.Definition.Steps.Enrich;
using Calsafen.ETL.Lib.Definition.Steps.Filtering;
using Calsafen.ETL.Lib.Definition.Steps.Filtering.Conditions;
using Calsafen.ETL.Lib.Definition.Steps.Joining;
using Calsafen.ETL.Lib.Definition.Steps.Mapping;
using Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns;
using Calsafen.ETL.Lib.Definition.Source;

namespace Calsafen.ETL.Lib.Etl.Merge
{
    /// <summary>
    /// Holds no state, so the pairwise Merge below depends only on its two arguments and the
    /// objects reachable from them.
    /// </summary>
    public class EtlMerger
    {
        /// <summary>
        /// Folds left to right and skips null entries. An empty or all-null sequence gives null. A
        /// single non-null entry is returned as that same instance, without calling Clone.
        /// </summary>
        public EtlDefinition Merge(IEnumerable<EtlDefinition> definitions)
        {
            EtlDefinition merged = null;

            foreach (var definition in definitions.Where(d => d != null))
            {
                if (merged == null)
                {
                    merged = definition;
                }
                else
                {
                    merged = Merge(merged, definition);
                }
            }

            return merged;
        }
        /// <summary>
        /// Avoids the fold for short arrays. With one element that element is returned unchanged,
        /// even if it is null.
        /// </summary>
        public EtlDefinition Merge(params EtlDefinition[] definitions)
        {
            return definitions.Length switch
            {
                0 => null,
                1 => definitions[0],
                2 => Merge(definitions[0], definitions[1]),
                _ => Merge((IEnumerable<EtlDefinition>)definitions)
            };
        }

        /// <summary>
        /// When either argument is null, the result is the other argument's Clone. It is null when
        /// both are null.
        /// </summary>
        public EtlDefinition Merge(EtlDefinition definition1, EtlDefinition definition2)
        {
            if (definition1 == null)
            {
                return definition2?.Clone();
            }

            if (definition2 == null)
            {
                return definition1.Clone();
            }

            // A null step list counts as having no ids, so it never causes renumbering.
            var definition1StepIds = definition1.Steps?.Select(s => s.Id).ToArray() ?? Array.Empty<int>();
            var definition2StepIds = definition2.Steps?.Select(s => s.Id).ToArray() ?? Array.Empty<int>();

            // Everything below is written into this clone, and the first definition's steps stay
            // at the front of its list.
            var merged = definition1.Clone();

            IDictionary<string, string> renamedMacros;

            // Renumbering runs only when at least one id is used by both definitions. Otherwise
            // the second definition's steps are cloned one by one and appended with their ids
            // unchanged.
            if (definition1StepIds.Intersect(definition2StepIds).Any())
            {
                var intersect = definition1StepIds.Intersect(definition2StepIds).ToArray();
                
                // Keeps the clashing ids in the order they appear in the second definition, which
                // sets the order in which new ids are handed out.
                var intersectStepIdsForRegeneration = definition2.Steps?.Select(s => s.Id).Where(s => intersect.Contains(s)).ToArray() ?? Array.Empty<int>();

                // Every id already taken by either definition. GetLastId adds each new id to this
                // set, so two renumbered steps never receive the same id.
                var stepIds = definition1StepIds.Union(definition2StepIds).ToHashSet();

                // The renumbering below replaces steps and rewrites ParentStepId values in the
                // object returned here, and those steps are then appended as they are.
                definition2 = definition2.Clone();

                for (int i = 0; i < definition2.Steps.Count; i++)
                {
                    var step = definition2.Steps[i];

                    if (intersectStepIdsForRegeneration.Contains(step.Id))
                    {
                        // Picks the first free id above the old one. For example, with ids {1,2}
                        // and {2,3} the union is {1,2,3}, and step 2 from the second definition
                        // tries 3, which is taken, then gets 4.
                        var lastId = GetLastId(stepIds, step.Id + 1);

                        definition2.Steps[i] = definition2.Steps[i].Clone(lastId);

                        // Uses the old id held in step. This moves references from other steps in
                        // the second definition that pointed at the renumbered step, and leaves
                        // the first definition's steps alone.
                        ModifyIdsCreatedForCloning(definition2, step.Id, lastId);
                    }
                }

                foreach (var s in definition2.Steps ?? Enumerable.Empty<IStep>())
                {
                    merged.Steps.Add(s);
                }
            }
            else
            {
                // No ids clash, so each appended step is a Clone of the second definition's step
                // with its own id.
                foreach (var s in definition2.Steps?.Select(c => c.Clone()) ?? Enumerable.Empty<IStep>())
                {
                    merged.Steps.Add(s);
                }
            }

            // When the macro texts are merged, the clashing names from the second text are
            // reported with their new names in renamedMacros.
            merged.CustomMacroContent = MergeCustomMacros(definition1.CustomMacroContent, definition2.CustomMacroContent, out renamedMacros);

            if (renamedMacros != null)
            {
                // Only the appended steps are rewritten. They follow the first definition's steps
                // in merged, hence the Skip. A new name is never the name of a macro in the second
                // text, so a later replacement cannot match text written by an earlier one.
                foreach (var kv in renamedMacros)
                {
                    // only process steps from def2
                    foreach (var step in merged.Steps.Skip(definition1.Steps.Count))
                    {
                        ExchangeContent(step, kv.Key, kv.Value);
                    }
                }
            }

            // Both declared paths must match with case-sensitive ordinal comparison. This check
            // runs after steps and macros have been merged into the local result.
            if (definition1.CustomMacroPath != null && definition2.CustomMacroPath != null && !string.Equals(definition1.CustomMacroPath, definition2.CustomMacroPath, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Invalid etl definition: Cannot merge a definition with declared custom macro path with a definition with a different one.");
            }

            // If neither definition declares a path, merged gets the second's null. If both
            // declare the same path, merged keeps what the first definition's clone carries.
            if (definition1.CustomMacroPath == null)
            {
                merged.CustomMacroPath = definition2.CustomMacroPath;
            }
            else if (definition2.CustomMacroPath == null)
            {
                merged.CustomMacroPath = definition1.CustomMacroPath;
            }

            return merged;
        }

        /// <summary>
        /// Adds and returns the first integer from last upward that is not yet in ids. It throws
        /// when every value up to int.MaxValue is taken, instead of letting the counter overflow.
        /// </summary>
        private int GetLastId(ISet<int> ids, int last = 0)
        {
            while (!ids.Add(last))
            {
                if (last == int.MaxValue)
                {
                    throw new InvalidOperationException();
                }

                last++;
            }

            return last;
        }

        /// <summary>
        /// The map it returns lists second-text macro names that were renamed, each with its new
        /// name. It is empty or null when nothing was renamed.
        /// </summary>
        private string MergeCustomMacros(string customMacro1, string customMacro2, out IDictionary<string, string> renamedMacros)
        {
            // Raw texts that are null or empty are handled before parsing, and the other text is
            // returned as it stands.
            if (string.IsNullOrEmpty(customMacro1))
            {
                if (string.IsNullOrEmpty(customMacro2))
                {
                    renamedMacros = new Dictionary<string, string>();

                    return null;
                }

                renamedMacros = new Dictionary<string, string>();
                
                return customMacro2;
            }

            if (string.IsNullOrEmpty(customMacro2))
            {
                renamedMacros = new Dictionary<string, string>();

                return customMacro1;
            }

            // Past this point both texts are non-empty. They may still parse to no macros, and in
            // that case the other raw text is returned unchanged.
            MacroTextParser macroTextParser = new MacroTextParser();

            Macro[] macros1 = macroTextParser.Parse(customMacro1).ToArray();
            Macro[] macros2 = macroTextParser.Parse(customMacro2).ToArray();

            // first file has no macros
            if (!macros1.Any())
            {
                // second file has no macros
                if (!macros2.Any())
                {
                    renamedMacros = null;

                    return null;
                }

                renamedMacros = null;

                return customMacro2;
            }

            // second file has no macros
            if (!macros2.Any())
            {
                renamedMacros = null;

                return customMacro1;
            }

            // The overlap test just below ignores case. With no common name, the two raw texts are
            // joined by a newline and nothing is renamed.
            List<string> macros1Names = macros1.Select(m1 => m1.Name).ToList();

            // both have some macros but first does not contain anything from second
            if (!macros2.Select(m2 => m2.Name).Intersect(macros1Names, StringComparer.OrdinalIgnoreCase).ToArray().Any())
            {
                renamedMacros = null;

                return customMacro1 + Environment.NewLine + customMacro2;
            }

            // Macros from the second text are rebuilt from their parsed parts, in parse order, and
            // appended after the first text unchanged.
            renamedMacros = new Dictionary<string, string>();

            // both have macros and file2 contains some of macros from file1, prefer file1 and append 'free' macros from file2 directly
            StringBuilder sb = new StringBuilder(customMacro1);

            foreach (var m2 in macros2)
            {
                sb.AppendLine();
               
                if (macros1Names.Contains(m2.Name))
                {
                    // both files contain macro with same name but different signature, we have to append the macro twice
                    var existingM1 = macros1.First(m => string.Equals(m.Name, m2.Name, StringComparison.OrdinalIgnoreCase));

                    // Only an identical macro keeps its name. Its definition from the second text
                    // is written again under that same name.
                    if (string.Equals(m2.Expression, existingM1.Expression) && existingM1.ParamNames != null && existingM1.ParamNames.SequenceEqual(m2.ParamNames ?? Enumerable.Empty<string>()))
                    {
                        // same name, expression and params
                        sb.Append(CustomMacroFileParser.MacroPrefix + m2.Name);
                    }
                    else
                    {
                        // Parses a trailing _number. For example, "total_2" gives base "total"
                        // with suffix 3, and "total" gives suffix 1.
                        var (baseMacroName, suffix) = GetMacroBaseName(m2.Name);

                        // find next free name: free in both files and among the names given so far
                        while (true)
                        {
                            // A name counts as free only if it is absent from both texts and from
                            // the new names given so far, all compared without case. For example,
                            // with "total_1" already in the second text, "total" becomes
                            // "total_2".
                            var newName = suffix == 0 ? baseMacroName : (baseMacroName + "_" + suffix);

                            if (!macros1Names.Contains(newName, StringComparer.OrdinalIgnoreCase)
                                && !macros2.Any(m => string.Equals(m.Name, newName, StringComparison.OrdinalIgnoreCase))
                                && !renamedMacros.Values.Contains(newName, StringComparer.OrdinalIgnoreCase))
                            {
                                break;
                            }

                            suffix++;
                        }

                        // The stored name is built from the base and the suffix found in the loop.
                        renamedMacros[m2.Name] = baseMacroName + "_" + suffix;

                        sb.Append(CustomMacroFileParser.MacroPrefix + renamedMacros[m2.Name]);
                    }
                }
                else
                {
                    sb.Append(CustomMacroFileParser.MacroPrefix + m2.Name);
                }

                // A parameter list is written only when the macro has at least one parameter name.
                if (m2.ParamNames?.Any() == true)
                {
                    sb.Append(CustomMacroFileParser.MacroParamSeparator + string.Join(CustomMacroFileParser.ParamDelimiter, m2.ParamNames) + CustomMacroFileParser.MacroClosing);
                }

                sb.Append(CustomMacroFileParser.MacroEqual);

                // Each line of the body goes on its own line, indented with a tab, after the
                // equals marker.
                foreach (var expressionLine in m2.Expression.Split(Environment.NewLine))
                {
                    sb.AppendLine();
                    sb.Append("\t" + expressionLine);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns suffix 0 only for null or empty names. Any other name returns at least 1.
        /// </summary>
        private static (string name, int suffix) GetMacroBaseName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return (name, 0);
            }

            // The greedy name group takes everything before the last underscore that is followed
            // only by digits.
            var match = Regex.Match(name, "^(?<name>.*)(_(?<newSuffix>\\d+))$");

            if (match.Success)
            {
                var suffix = int.Parse(match.Groups["newSuffix"].Value);

                return (match.Groups["name"].Value, suffix + 1);
            }

            return (name, 1);
        }

        /// <summary>
        /// Applies the reference update to every step in the definition, including the step that
        /// was just renumbered.
        /// </summary>
        private void ModifyIdsCreatedForCloning(EtlDefinition definition, int stepId, int newStepId)
        {
            foreach (var step in definition.Steps ?? Enumerable.Empty<IStep>())
            {
                ModifyStepIdsCreatedForCloning(step, stepId, newStepId);
            }
        }

        /// <summary>
        /// These checks are independent ifs, so a step that matches several kinds has each matching
        /// reference list updated.
        /// </summary>
        private void ModifyStepIdsCreatedForCloning(IStep step, int stepId, int newStepId)
        {
            if (step is ISourceStep sourceStep)
            {
                if (sourceStep.Source is StepSource stepSource)
                {
                    if (stepSource.ParentStepId == stepId)
                    {
                        stepSource.ParentStepId = newStepId;
                    }
                }
            }

            if (step is ISourcesStep sourcesStep && sourcesStep.Sources != null)
            {
                foreach (var source in sourcesStep.Sources.OfType<StepSource>())
                {
                    if (source.ParentStepId == stepId)
                    {
                        source.ParentStepId = newStepId;
                    }
                }
            }

            // A join refers to other steps both through its joined tables and through any custom
            // resolution order in its conflict handling.
            if (step is JoinStep joinStep)
            {
                if (joinStep.JoinedTables != null)
                {
                    foreach (var source in joinStep.JoinedTables.OfType<StepSource>())
                    {
                        if (source.ParentStepId == stepId)
                        {
                            source.ParentStepId = newStepId;
                        }
                    }
                }

                if (joinStep.ConflictHandling != null)
                {
                    foreach (var k in joinStep.ConflictHandling.GetKeys())
                    {
                        var resolution = joinStep.ConflictHandling[k];

                        // Only StepSource entries in a resolution order carry a step id. Other
                        // entries are skipped.
                        if (resolution.CustomResolutionOrder != null && resolution.CustomResolutionOrder.OfType<StepSource>().Any())
                        {
                            foreach (var order in resolution.CustomResolutionOrder)
                            {
                                if (order is StepSource clo && clo.ParentStepId == stepId)
                                {
                                    clo.ParentStepId = newStepId;
                                }
                            }
                        }
                    }
                }

            }

            // Lookup inputs are updated only when the enrich step has a source and a lookup list.
            if (step is EnrichStep enrichStep && enrichStep.Source != null && enrichStep.Lookups != null)
            {
                foreach (var lookup in enrichStep.Lookups.Where(l => l.In != null))
                {
                    foreach (var source in lookup.In.OfType<StepSource>())
                    {
                        if (source.ParentStepId == stepId)
                        {
                            source.ParentStepId = newStepId;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a pattern for the literal text @{name}. The name is escaped, so characters such
        /// as dots match only themselves.
        /// </summary>
        private static string MacroReference(string name) => @"@\{" + Regex.Escape(name) + @"\}";

        /// <summary>
        /// Rewrites the SQL text of one step, replacing @{from} with @{to} and ignoring case. Only
        /// the first matching step type in this chain is handled.
        /// </summary>
        private void ExchangeContent(IStep step, string from, string to)
        {
            if (step is MapStep mapStep)
            {
                foreach (var map in mapStep.Columns.OfType<SqlColumnMapping>())
                {
                    if (!string.IsNullOrEmpty(map.SqlExpression))
                    {
                        // Only references to the old macro, in the form the macro processor
                        // matches, are replaced. The name is escaped so it is matched as literal text.
                        map.SqlExpression = Regex.Replace(map.SqlExpression, MacroReference(from), "@{" + to + "}", RegexOptions.IgnoreCase);
                    }
                }
            }

            else if (step is FilterStep filterStep)
            {
                // Works on a copy of the condition list, so nested objects can be appended to it
                // without changing filterStep.Conditions.
                var conditions = filterStep.Conditions?.ToList() ?? new List<ICondition>();

                for (int i = 0; i < conditions.Count; i++)
                {
                    if (conditions[i] is SqlCondition sqlCondition)
                    {
                        if (!string.IsNullOrEmpty(sqlCondition.Value))
                        {
                            sqlCondition.Value = Regex.Replace(sqlCondition.Value, MacroReference(from), "@{" + to + "}", RegexOptions.IgnoreCase);
                        }
                    }
                    else if (conditions[i] is IConditionArray conditionArray && conditionArray.Objects != null)
                    {
                        // Because the index loop reads Count again on each pass, appended objects
                        // are visited too, and nested arrays are flattened to any depth.
                        foreach (var a in conditionArray.Objects)
                        {
                            conditions.Add(a);
                        }
                    }
                }
            }

            else if (step is SqlStep sqlStep)
            {
                if (!string.IsNullOrEmpty(sqlStep.Query))
                {
                    sqlStep.Query = Regex.Replace(sqlStep.Query, MacroReference(from), "@{" + to + "}", RegexOptions.IgnoreCase);
                }
            }

            else if (step is EnrichStep enrichStep)
            {
                // Only lookups whose column is a SQL mapping carry text to rewrite.
                foreach (var lookup in enrichStep.Lookups ?? Enumerable.Empty<EnrichLookup>())
                {
                    if (lookup.Column is SqlColumnMapping scm && !string.IsNullOrEmpty(scm.SqlExpression))
                    {
                        scm.SqlExpression = Regex.Replace(scm.SqlExpression, MacroReference(from), "@{" + to + "}", RegexOptions.IgnoreCase);
                    }
                }
            }
        }
    }
}
