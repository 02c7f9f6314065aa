using System;

namespace Calsafen.ETL.Lib.Definition.Source
{
    /// <summary>
    /// Source definition that only represent a single source (without wildcard)
    /// </summary>
    public abstract class SingleSource : Source, ICloneable<SingleSource>
    {
        /// <summary>
        /// Explicit implementation lets SingleSource be cloned as such while the abstract Clone
        /// still returns Source.
        /// </summary>
        SingleSource ICloneable<SingleSource>.Clone()
        {
            return (SingleSource)this.Clone();
        }
    }
}
