/*
 * Groups child conditions where any one may hold, rendering them joined by " OR " and deep-copying
 * them on Clone.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calsafen.ETL.Lib.Definition.Steps.Filtering.Conditions
{
    public class OrCondition : IConditionArray
    {
        private readonly string _key = "or";

        public OrCondition()
        {
            Objects = new List<ICondition>();
        }

        public string Key => _key;

        public IList<ICondition> Objects { get;private set; }

        public override string ToString()
        {
            string op = " OR ";
            // A null list yields an empty string here instead of throwing, so [a=1, b=2] gives
            // "a=1 OR b=2" and no list gives "".
            return string.Join(op, Objects?.Select(o => o?.ToString()) ?? Enumerable.Empty<string>());
        }

        ICondition ICloneable<ICondition>.Clone()
        {
            return Clone();
        }

        public OrCondition Clone()
        {
            return new OrCondition()
            {
                Objects = Objects?.Select(o=>o.Clone()).ToList(),
            };
        }
    }
}
