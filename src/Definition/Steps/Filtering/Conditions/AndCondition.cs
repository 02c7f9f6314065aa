/*
 * Groups child conditions that must all hold, rendering them joined by " AND " and deep-copying
 * them on Clone.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calsafen.ETL.Lib.Definition.Steps.Filtering.Conditions
{
    public class AndCondition : IConditionArray
    {
        private readonly string _key = "and";

        public AndCondition()
        {
            Objects = new List<ICondition>();
            
        }

        public string Key => _key;

        public IList<ICondition> Objects { get; private set; }

        public override string ToString()
        {
            // A null child renders as an empty string, so [a=1, null, b=2] gives "a=1 AND  AND
            // b=2".
            return string.Join(" AND ", Objects.Select(o=>o?.ToString()));
        }

        /// <summary>
        /// The explicit interface method forwards to the typed Clone, so callers holding an
        /// ICondition also get a full copy.
        /// </summary>
        ICondition ICloneable<ICondition>.Clone()
        {
            return Clone();
        }

        public AndCondition Clone()
        {
            return new AndCondition()
            {
                Objects = Objects?.Select(o=>o.Clone()).ToList(),
            };
        }
    }
}
