/*
 * Wraps one child condition under a caller-set key, renders as the key followed by the child, and
 * deep-copies the child on Clone.
 */
using System;

namespace Calsafen.ETL.Lib.Definition.Steps.Filtering.Conditions
{
    public class NestedCondition : IConditionObject
    {
        private string _key;
        private ICondition _object;

        public string Key
        {
            get => _key;
            set => _key = value;
        }
        public ICondition Object
        {
            get => _object;
            set => _object = value;
        }

        public override string ToString()
        {
            // A null key or child renders as empty text: Key "address" with child "city=X" gives
            // "address city=X".
            return Key + " " + Object?.ToString();
        }

        ICondition ICloneable<ICondition>.Clone()
        {
            return Clone();
        }

        public NestedCondition Clone()
        {
            return new NestedCondition()
            {
                Object = Object?.Clone(),
                Key = Key,
            };
        }
    }
}
