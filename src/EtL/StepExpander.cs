/*
 * Rewrites an ETL definition so each enrich lookup reads from a single source: a lookup listing
 * several sources is split into one lookup per source, each keeping the same column and key.
 * Expand walks every step of a cloned definition, changes only enrich steps and returns that
 * clone.
 */
using System.Linq;
using Calsafen.ETL.Lib.Definition;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps;
using Calsafen.ETL.Lib.Definition.Steps.Enrich;

namespace Calsafen.ETL.Lib.Etl;

/// <summary>
/// Provides step expansion logic.
/// </summary>
public class StepExpander
{
        private readonly EtlDefinition _definition;

        /// <summary>
        /// Instantiates a new StepExpander object.
        /// </summary>
        /// <param name="definition">Source definition.</param>
        public StepExpander(EtlDefinition definition)
        {
                // Expansion edits the result of Clone, not the instance passed in.
                _definition = definition.Clone();
        }

        private int NextFreeId()
        {
                var ids = _definition.Steps.Select(s => s.Id).ToList();
                // Candidates start above the highest id: ids 1 and 5 give 1006 as the first value
                // tried. With no steps, Max throws InvalidOperationException.
                var id = ids.Max() + 1000;
                do
                {
                        id++;
                }
                while (ids.Contains(id));
                return id;
        }

        /// <summary>
        /// Expands definition so that every possible case of step expansion is resolved.
        /// </summary>
        /// <returns>Modified definition</returns>
        public EtlDefinition Expand()
        {
                foreach (var step in _definition.Steps)
                {
                        ExpandStep(step);
                }

                return _definition;
        }

        private void ExpandStep(IStep step)
        {
                if (step is EnrichStep enrichStep)
                {
                        ExpandEnrichStep(enrichStep);
                }
        }

        private void ExpandEnrichStep(EnrichStep step)
        {
                for (var i = 0; i < step.Lookups.Count; i++)
                {
                        var lookup = step.Lookups[i];

                        if (lookup.In?.Length > 1)
                        {
                                foreach (var source in lookup.In.Skip(1))
                                {
                                        var newLookup = new EnrichLookup
                                        {
                                                Column = lookup.Column,
                                                Key = lookup.Key,
                                                In = new[] { source }
                                        };

                                        // Each extra source is inserted directly after the
                                        // original, so later sources land ahead of earlier ones:
                                        // In of A, B, C yields lookups A, C, B. The loop then
                                        // reaches the inserted lookups, and since each has a
                                        // single source they are left as they are.
                                        step.Lookups.Insert(i + 1, newLookup);
                                }

                                // Done after the loop so that Skip(1) still sees every source; the
                                // original lookup keeps only the first.
                                lookup.In = lookup.In.Take(1).ToArray();
                        }
                }
        }
}
