/*
 * Pairs a comparison operator with a value. Key turns the operator into an SQL-style symbol,
 * ToString gives an English phrase, and Clone copies the value through ICloneable or an XML round
 * trip.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Calsafen.ETL.Lib.Definition.Steps.Filtering.Conditions
{
    public class ComparisonCondition : IConditionValue
    {
        private ComparisonOperator _operator;
        private object _value;

        public ComparisonOperator Operator
        {
            get => _operator;
            set => _operator = value;
        }
        /// <summary>
        /// Contains, StartsWith and EndsWith all map to "LIKE", so Key alone cannot tell them apart
        /// and Operator must be read; any other enum value throws ArgumentOutOfRangeException when
        /// Key is read.
        /// </summary>
        public string Key => Operator == ComparisonOperator.GreaterThan ? ">" :
            Operator == ComparisonOperator.GreaterThanOrEqual ? ">=" :
            Operator == ComparisonOperator.LessThan ? "<" :
            Operator == ComparisonOperator.LessThanOrEqual ? "<=" :
            Operator == ComparisonOperator.Equal ? "=" :
            Operator == ComparisonOperator.NotEqual ? "<>" :
            Operator == ComparisonOperator.Contains ? "LIKE" :
            Operator == ComparisonOperator.StartsWith ? "LIKE" :
            Operator == ComparisonOperator.EndsWith ? "LIKE" :
            throw new ArgumentOutOfRangeException();
        public object Value { get => _value; set=>_value=value; }

        public override string ToString()
        {
            // Unlike Key, this falls back to the enum name instead of throwing; the value comes
            // first, so Value 5 with GreaterThan gives "5 greater than".
            string op = Operator == ComparisonOperator.GreaterThan ? "greater than" :
                        Operator == ComparisonOperator.GreaterThanOrEqual ? "greater or equal than" :
                        Operator == ComparisonOperator.LessThan ? "less than" :
                        Operator == ComparisonOperator.LessThanOrEqual ? "less or equal than" :
                        Operator == ComparisonOperator.Equal ? "equal" :
                        Operator == ComparisonOperator.NotEqual ? "not equal" :
                        Operator == ComparisonOperator.Contains ? "contains" :
                        Operator == ComparisonOperator.EndsWith ? "ends with" :
                        Operator == ComparisonOperator.StartsWith ? "starts with" :
                        Operator.ToString();
            return $"{Value?.ToString()} {op}";
        }

        ICondition ICloneable<ICondition>.Clone()
        {
            return Clone();
        }

        /// <summary>
        /// The value is copied by trying three ways in order: a null stays null, an ICloneable
        /// value uses its own Clone, whose depth depends on that type, and a type marked
        /// serializable goes through an XML round trip. Anything else throws NotSupportedException.
        /// A boxed int 5 takes the XML path and comes back as a new boxed 5. XmlSerializer has its
        /// own rules, so a serializable type it cannot handle still throws from its constructor.
        /// </summary>
        public ComparisonCondition Clone()
        {
            object value;
            if (Value == null)
                value = null;
            else if (Value is ICloneable c)
                value = c.Clone();
            else if (Value.GetType().IsSerializable)
            {
                XmlSerializer serializer = new XmlSerializer(Value.GetType());
                using (MemoryStream stream = new MemoryStream())
                {
                    serializer.Serialize(stream, Value);
                    // The stream has to be rewound after writing, or Deserialize would start
                    // reading at the end.
                    stream.Seek(0, System.IO.SeekOrigin.Begin);
                    value = serializer.Deserialize(stream);
                }
            }
            else
                throw new System.NotSupportedException();

            return new ComparisonCondition()
            {
                Value = value,
                Operator = Operator,
            };
        }
    }
}
