/*
 * Converts Aggregation objects to and from JSON, accepting two input shapes: a bare string naming
 * the aggregation type, or an object with a "type" property and, for Concat only, an "argument"
 * property. Serialize writes non-null input in the object shape. Deserialize handles the string
 * shape first and then reuses that branch to read the object shape's "type".
 */
using Newtonsoft.Json.Linq;
using Calsafen.ETL.Lib.Definition.Serialization.Exceptions;
using Calsafen.ETL.Lib.Definition.Serialization.Helpers;
using Calsafen.ETL.Lib.Definition.Steps.Aggregation;
using System;
using System.Linq;

namespace Calsafen.ETL.Lib.Definition.Serialization.Composited
{
    public class AggregationEtlSerializer : BaseEtlSerializer<Aggregation>
    {
        public override JToken Serialize(Aggregation input)
        {
            if (input == null)
            {
                return null;
            }

            // The type name is lowercased, so Concat is written as "concat"; this still
            // round-trips because Deserialize parses case-insensitively.
            var json = new JObject
            {
                ["type"] = input.Type.ToString().ToLowerInvariant()
            };
            if (input.Argument != null)
            {
                json["argument"] = input.Argument;
            }
            return json;
        }

        #region Deserialize Overloads

        public override Aggregation Deserialize(JToken jsonToken)
        {
            if (jsonToken == null)
            {
                return null;
            }

            if (jsonToken is JValue jValue)
            {
                if (jValue.Type != JTokenType.String)
                {
                    throw new EtlWrongPropertyTypeException("StringAggregation", jValue.Type, JTokenType.String);
                }
                // The parse ignores case, so "CONCAT" and "concat" both give Concat; an unknown
                // name produces an error that lists every known name in lowercase.
                if (!Enum.TryParse(jValue.Value<string>(), true, out AggregationType aggregation))
                {
                    throw new EtlSerializationException(nameof(jsonToken), "StringAggregation " + jValue.Value<string>() + " not known" +
                        " known aggregation: "+ string.Join(",", Enum.GetNames(typeof(AggregationType)).Select(e => e.ToLowerInvariant())));
                }
                return new Aggregation(aggregation, null);
            }
            if (jsonToken is JObject jObject)
            {
                var aggregationString = JsonPropertiesAssertion.IsString("BasicAggregation", jObject, "type");
                // Going back through the string branch gives both shapes the same type checks and
                // the same error messages.
                var basicAggregation = Deserialize(JValue.CreateString(aggregationString));
                // Only Concat may carry an argument; for any other type, "type" is the only
                // property name passed to AllKnown.
                if (basicAggregation.Type != AggregationType.Concat)
                {
                    JsonPropertiesAssertion.AllKnown("BasicAggregation", jObject, "type");
                    return basicAggregation;
                }

                JsonPropertiesAssertion.AllKnown("BasicAggregation", jObject, "type", "argument");
                var argument = JsonPropertiesAssertion.IsString("BasicAggregation", jObject, "argument", true);
                basicAggregation.Argument = argument;
                return basicAggregation;

            }
            // Any token that is neither a string value nor an object, such as an array or a
            // number, ends up here.
            throw new EtlWrongPropertyTypeException("jsonToken", jsonToken.Type, JTokenType.String, JTokenType.Object);
        }

        #endregion Deserialize Overloads
    }
}
