/*
 * Describes a source that covers several tables through one wildcard pattern, with Type fixed to
 * SourceType.Tables by both constructors. It derives from Source directly rather than from
 * SingleSource. A string converts implicitly into a new instance, while reading the pattern back
 * as a string needs an explicit cast; cloning copies the pattern and the required flag.
 */
using System;

namespace Calsafen.ETL.Lib.Definition.Source
{
    /// <summary>
    /// Data source that reads multiple tables (using wildcard)
    /// </summary>
    public class TablesSource : Source, ICloneable<TablesSource>
    {
        private string wildcard;
        private readonly SourceType type;

        public TablesSource()
        {
            this.type = SourceType.Tables;
        }

        public TablesSource(string wildcard)
        {
            this.type = SourceType.Tables;
            this.Wildcard = wildcard;
        }

        /// <summary>
        /// Gets or sets the table source. Can contain wildcard wit '%'.
        /// </summary>
        public string Wildcard
        {
            get { return this.wildcard; }
            set { this.wildcard = value; }
        }

        /// <summary>
        /// Gets the type of the source
        /// </summary>
        public override SourceType Type
        {
            get { return type; }
        }

        public override string ToString()
        {
            // Join over a single string returns that string unchanged, so a Wildcard of 'sales_%'
            // gives 'Tables sales_%'.
            return "Tables " + string.Join(", ", Wildcard);
        }

        public override Source Clone()
        {
            return ((ICloneable<TablesSource>)this).Clone();
        }

        public static explicit operator string(TablesSource tableSource)
        {
            return tableSource.Wildcard;
        }

        public static implicit operator TablesSource(string wildcard)
        {
            return new TablesSource(wildcard);
        }

        TablesSource ICloneable<TablesSource>.Clone()
        {
            return new TablesSource()
            {
                Wildcard = Wildcard,
                IsRequired = IsRequired
            };
        }
    }
}
