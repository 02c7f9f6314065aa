/*
 * Negates one child condition, renders it with a "not " prefix, and deep-copies the child on
 * Clone.
 */
using System;

namespace Calsafen.ETL.Lib.Definition.Steps.Filtering.Conditions
{
    public class NotCondition : IConditionObject
    {
        private readonly string _key = "NOT";
        private ICondition _object;

        public string Key => _key;
        public ICondition Object { get => _object; set => _object = value; }

        public override string ToString()
        {
            // Gives "not a=1" for child a=1, and just "not " when there is no child; the text is
            // lowercase while Key is "NOT".
            return "not " + Object?.ToString();
        }

        ICondition ICloneable<ICondition>.Clone()
        {
            return Clone();
        }

        public NotCondition Clone()
        {
            return new NotCondition()
            {
                Object = Object?.Clone(),
            };
        }
    }
}
