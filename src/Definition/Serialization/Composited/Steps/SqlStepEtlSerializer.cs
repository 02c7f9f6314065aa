/*
 * Turns a SqlStep into a JSON object and back with Newtonsoft.Json, passing the target to a
 * TableTargetSerializer and each source to a SourceEtlSerializer, both given to the constructor.
 * Serialize writes id and a lowercased type, and adds name, description, uuid, sources, target and
 * query only when present. Deserialize reads the scalar properties through JsonPropertiesAssertion
 * and checks the keys against a fixed list. It accepts sources either as an array or as a single
 * token.
 */
using Newtonsoft.Json.Linq;
using Calsafen.ETL.Lib.Definition.Serialization.Exceptions;
using Calsafen.ETL.Lib.Definition.Serialization.Helpers;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps.Custom;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calsafen.ETL.Lib.Definition.Serialization.Composited.Steps
{
    public class SqlStepEtlSerializer : BaseEtlSerializer<SqlStep>
    {

        private readonly TableTargetSerializer _tableTargetSerializer;
        private readonly SourceEtlSerializer SourceSerializer;

        public SqlStepEtlSerializer(TableTargetSerializer tableTargetSerializer, SourceEtlSerializer sourceSerializer)
        {
            this._tableTargetSerializer = tableTargetSerializer;
            this.SourceSerializer = sourceSerializer;
        }

        public override JToken Serialize(SqlStep input)
        {
            if (input == null)
            {
                return null;
            }

            // The type is written as its "G" format text in lower case. Deserialize accepts the
            // key but does not read its value.
            JObject val = new JObject()
            {
                ["id"] = (JToken)input.Id,
                ["type"] = (JToken)input.Type.ToString("G").ToLowerInvariant()

            };
            if (input.Name != null)
            {

                val["name"] = (JToken)input.Name;
            }
            if (input.Description != null)
            {

                val["description"] = (JToken)input.Description;
            }
            if (input.Uuid.HasValue)
            {

                val["uuid"] = (JToken)input.Uuid;
            }
            // A null Sources list leaves the key out. Null results from the source serializer are
            // skipped, so the array holds only the sources that serialized.
            if (input.Sources != null)
            {
                JArray val2 = new JArray();
                foreach (JToken item in input.Sources.Select(SourceSerializer.Serialize).Where(s => s != null))
                {
                    val2.Add(item);
                }

                val["sources"] = (JToken)val2;
            }

            // Target is omitted when the target serializer returns null, as a step without target
            // has none to read back.
            JToken val3 = _tableTargetSerializer.Serialize(input.Target);
            if (val3 != null)
            {

                val["target"] = val3;
            }
            if (input.Query != null)
            {

                val["query"] = (JToken)input.Query;
            }
            return val;
        }

        public override SqlStep Deserialize(JToken jsonToken)
        {
            // Anything other than a JSON object, such as an array, is rejected with the token's
            // actual type and the single expected type.
            JObject val = jsonToken as JObject;
            if (val == null)
            {
                throw new EtlWrongPropertyTypeException("SqlStep", jsonToken.Type, new JTokenType[] { JTokenType.Object });
            }
            // Id is read first because the labels for the later checks include it: id 3 gives
            // "sqlStep.3".
            int num = JsonPropertiesAssertion.IsInt("sqlStep.id", val, "id", false);
            string text = JsonPropertiesAssertion.IsString("sqlStep." + num.ToString(), val, "name", true);
            string text2 = JsonPropertiesAssertion.IsString("sqlStep." + num.ToString(), val, "description", true);
            string text3 = JsonPropertiesAssertion.IsString("sqlStep." + num.ToString(), val, "query", false);
            Guid? val2 = JsonPropertiesAssertion.IsGuid("sqlStep.", val, "uuid", true);
            // Checks the keys against these eight names. Type is among them, although its value is
            // not used below.
            JsonPropertiesAssertion.AllKnown("sqlStep." + num.ToString(), val, new string[8] { "id", "name", "description", "type", "sources", "query", "target", "uuid" });
            // The target token is passed as found, so a missing "target" key reaches the table
            // target serializer as null.
            SqlStep result = new SqlStep
            {
                Id = num,
                Target = _tableTargetSerializer.Deserialize(val["target"]),
                Query = text3,
                Name = text,
                Description = text2,
                Uuid = val2
            };
            List<Source.Source> list = new List<Source.Source>();
            // Sources may be an array, with each element deserialized in order, or a single token.
            // Anything that is not an array, a missing key included, goes to the source serializer
            // as one entry.
            JToken val3 = val["sources"];
            JArray val4 = val3 as JArray;
            if (val4 != null)
            {
                foreach (JToken item in val4)
                {
                    Source.Source sqlSource = SourceSerializer.Deserialize(item);
                    list.Add(sqlSource);
                }
            }
            else
            {
                Source.Source sqlSource2 = SourceSerializer.Deserialize(val3);
                list.Add(sqlSource2);
            }
            // Null results from either branch are dropped, so a step can end up with an empty
            // Sources array.
            result.Sources = list.Where(j=>j != null).ToArray();
            return result;
        }
    }
}
