using System;

namespace Calsafen.ETL.Lib.Definition.Source
{
    /// <summary>
    /// Data Source definition
    /// </summary>
    public abstract class Source : ICloneable<Source>
    {
        /// <summary>
        /// A source is optional unless it says otherwise.
        /// </summary>
        public const bool IsRequiredDefault = false;

        private bool isRequired;

        /// <summary>
        /// Specifies the type of the source
        /// </summary>
        public abstract SourceType Type { get; }
        /// <summary>
        /// Subclasses are expected to copy IsRequired as well as their own fields.
        /// </summary>
        public abstract Source Clone();

        /// <summary>
        /// Gets a value indicating whether this source is required
        /// </summary>
        public bool IsRequired
        {
            get { return this.isRequired; }
            set { this.isRequired = value; }
        }
    }
}
