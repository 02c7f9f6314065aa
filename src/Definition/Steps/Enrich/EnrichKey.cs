using System;

namespace Calsafen.ETL.Lib.Definition.Steps.Enrich
{
    /// <summary>
    /// Pairs the field name in the primary source with the name in the lookup source.
    /// </summary>
    public class EnrichKey : ICloneable<EnrichKey>
    {
        private string _primary;
        private string _foreign;

        public EnrichKey(string primary, string foreign)
        {
            Primary =primary;
            Foreign = foreign;
        }

        /// <summary>
        /// Used when both sources name the field the same, e.g. "Id" matches "Id".
        /// </summary>
        public EnrichKey(string key)
        {
            Primary = key;
            Foreign = key;
        }

        public EnrichKey()
        {
        }

        /// <summary>
        /// Jak se to pole jmenuje v primary (IN) zdroji
        /// How the field is called in primary (IN) source 
        /// </summary>
        public string Primary { get => _primary; set => _primary = value; }

        /// <summary>
        /// Jak se to pole jmenuje v lookup (LOOKUP) zdroji
        /// How the field is called in lookup (LOOKUP) source 
        /// </summary>
        public string Foreign { get => _foreign; set => _foreign = value; }

        /// <summary>
        /// Both names are strings, so passing them to a new instance is a full copy.
        /// </summary>
        public EnrichKey Clone()
        {
            return new EnrichKey(Primary, Foreign);
        }
    }
}
