/*
 * Pairs a key with a value, renders them as "key=value", and copies the value on Clone in the same
 * way as ComparisonCondition.
 */
using System;

namespace Calsafen.ETL.Lib.Definition.Steps.Filtering.Conditions
{
    public class ValueCondition : IConditionValue
    {
        private string _key;
        private object _value;

        public string Key { get=>_key; set=>_key=value; }
        public object Value { get => _value; set => _value = value; }

        public override string ToString()
        {
            // Key "city" and Value "X" give "city=X", and a null value gives "city=".
            return Key + "=" + Value?.ToString();
        }

        ICondition ICloneable<ICondition>.Clone()
        {
            return Clone();
        }

        /// <summary>
        /// The value is handled in order: a null stays null, an ICloneable value is cloned by its
        /// own method, and a type marked serializable is written to XML and read back as a new
        /// instance. Any other value makes Clone throw NotSupportedException. The key is a string
        /// and is reused as it is.
        /// </summary>
        public  ValueCondition Clone()
        {
            object value;
            if (Value == null)
                value = null;
            else if (Value is ICloneable c)
                value = c.Clone();
            else if (Value.GetType().IsSerializable)
            {
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(Value.GetType());
                using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
                {
                    serializer.Serialize(stream, Value);
                    // Rewinding to the start is needed, or Deserialize would read from the end of
                    // the data just written.
                    stream.Seek(0, System.IO.SeekOrigin.Begin);
                    value = serializer.Deserialize(stream);
                }
            }
            else 
                throw new System.NotSupportedException();

            return new ValueCondition()
            {
                Key = Key,
                Value = value,
            };
        }
    }
}
