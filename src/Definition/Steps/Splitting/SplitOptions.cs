/*
 * Holds the settings of a split step, a SplitType and a separator string that falls back to ";"
 * when omitted or null; Clone copies both values.
 */
using System;

namespace Calsafen.ETL.Lib.Definition.Steps.Splitting
{
    public class SplitOptions :ICloneable<SplitOptions>
    {
        public SplitOptions(SplitType type, string? separator = null)
        {
            this.Type = type;
            this.Separator = separator ?? ";";

        }

        /// <summary>
        /// The parameterless form gives a Vertical split with ";" as separator.
        /// </summary>
        public SplitOptions() : this(SplitType.Vertical)
        { }

        public SplitType Type { get; set; }
        public string Separator { get; set; }

        public SplitOptions Clone()
        {
            var copy = new SplitOptions() { Separator = this.Separator, Type = this.Type};
            return copy;
        }
    }
}
