/*
 * Holds a column mapping that pairs a source column with a list of when/then cases and a default
 * value, plus the type, fallback and compact settings that the other single-column mappings also
 * carry. Most of the code is deep copying. The mapping's clone copies the scalar settings, clones
 * the fallback, clones the default through ICloneable and clones each case. Each case copies its
 * when and then values either through ICloneable or by serializing them to XML and reading them
 * back.
 */
using System.Xml.Serialization;

namespace Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns
{
    public class SwitchColumnMapping : ISingleColumnMapping, ICloneable<SwitchColumnMapping>
    {
        public SwitchColumnMapping()
        {
            // Starts with an empty list so Cases is not null on a freshly built mapping; the
            // setter can still replace it with null.
            Cases = new List<Case>();
        }

        public string? DbType { get; set; }

        /// <summary>
        /// Calls the explicit ICloneable&lt;SwitchColumnMapping&gt; implementation, because that is
        /// the only mapping-level Clone this class declares.
        /// </summary>
        IColumnMapping ICloneable<IColumnMapping>.Clone()
        {
            return ((ICloneable<SwitchColumnMapping>)this).Clone();
        }

        public IPrimitiveColumnMapping? Fallback { get; set; }

        public string? TargetName { get; set; }

        public string? SourceName { get; set; }

        public IList<Case> Cases { get; set; }

        /// <summary>
        /// Typed as object; cloning the mapping requires a non-null Default to implement
        /// ICloneable.
        /// </summary>
        public object? Default { get; set; }
        public bool CompactValue { get; set; }

        public class Case : ICloneable<Case>
        {
            public Case()
            {
            }

            public Case(object @when, object then)
            {
                When = @when;
                Then = then;
            }

            public object? When { get; set; }

            public object? Then { get; set; }

            public override string ToString()
            {
                return $"{When} -> {Then}";
            }

            /// <summary>
            /// When and Then are copied separately in three cases. A null value stays null, and an
            /// ICloneable value uses its own Clone. Any other value must have a serializable
            /// runtime type and is round-tripped through XmlSerializer in memory; for example, a
            /// boxed int 5 is not ICloneable and comes back as a new boxed 5.
            /// </summary>
            public Case Clone()
            {
                object? w;
                if (When == null) //nullable type
                {
                    w = null;
                }
                else
                {
                    if (When is ICloneable clonableWhen)
                    {
                        w = clonableWhen.Clone();
                    }
                    else
                    {
                        // Checks the IsSerializable flag of the runtime type; a type without it
                        // throws NotSupportedException before any XML work starts.
                        if (!When.GetType().IsSerializable)
                        {
                            throw new NotSupportedException("Value of the case has to be cloneable or serializable");
                        }
                        XmlSerializer serializer = new(When.GetType());
                        using MemoryStream memoryStream = new();
                        serializer.Serialize(memoryStream, When);
                        // Rewinds the stream so the deserializer reads from the start of what was
                        // just written.
                        memoryStream.Seek(0, SeekOrigin.Begin);
                        w = serializer.Deserialize(memoryStream);
                    }
                }

                object? t;
                if (Then == null) //nullable type
                {
                    t = null;
                }
                else
                {
                    // Same three cases as for When, applied to the Then value.
                    if (Then is ICloneable clonableWhen)
                    {
                        t = clonableWhen.Clone();
                    }
                    else
                    {
                        if (!Then.GetType().IsSerializable)
                        {
                            throw new NotSupportedException("Value of the case has to be cloneable or serializable");
                        }
                        XmlSerializer serializer = new(Then.GetType());
                        using MemoryStream memoryStream = new();
                        serializer.Serialize(memoryStream, Then);
                        memoryStream.Seek(0, SeekOrigin.Begin);
                        t = serializer.Deserialize(memoryStream);
                    }
                }

                return new Case
                {
                    Then = t,
                    When = w,
                };
            }
        }

        #region ICloneable<SwitchColumnMapping> implementation

        SwitchColumnMapping ICloneable<SwitchColumnMapping>.Clone()
        {
            var clone = new SwitchColumnMapping
            {
                CompactValue = this.CompactValue,
                SourceName = this.SourceName,
                TargetName = this.TargetName,
                DbType = this.DbType,
                Fallback = (IPrimitiveColumnMapping?)this.Fallback?.Clone(),
            };
            // A null Default stays null in the copy; a non-null Default that is not ICloneable,
            // such as a boxed int 5, throws InvalidOperationException.
            if(this.Default != null)
            {
                clone.Default = (this.Default as ICloneable ?? throw new InvalidOperationException("Default value has to be cloneable")).Clone();
            }
            // Only a non-null, non-empty list is copied. Otherwise the clone keeps the empty list
            // from its constructor, so a null Cases becomes an empty list in the copy.
            if(true == this.Cases?.Any())
            {
                clone.Cases = Cases.Select(c => c.Clone()).ToList();
            }
            return clone;
        }
        #endregion ICloneable<SwitchColumnMapping> implementation
    }
}
