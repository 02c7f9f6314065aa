/*
 * Converts group actions to and from JSON and returns null for null input in both directions.
 * Serialize writes an object with a lowercased "Type" name, plus optional count, key and
 * deduplication properties. Deserialize accepts either a bare type-name string or an object of
 * that shape. Aggregations nested in deduplicate actions are converted through the injected
 * aggregation serializer. The object branch calls Deserialize on its own "Type" token to reuse the
 * string branch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Calsafen.ETL.Lib.Definition.Serialization.Exceptions;
using Calsafen.ETL.Lib.Definition.Serialization.Helpers;
using Calsafen.ETL.Lib.Definition.Steps.Aggregation;
using Calsafen.ETL.Lib.Definition.Steps.Group.Actions;

namespace Calsafen.ETL.Lib.Definition.Serialization.Composited
{
    public class GroupActionEtlSerializer : BaseEtlSerializer<GroupAction>
    {
        private readonly AggregationEtlSerializer _aggregationSerializer;

        public GroupActionEtlSerializer(AggregationEtlSerializer aggregationSerializer)
        {
            _aggregationSerializer = aggregationSerializer;
        }

        /// <summary>
        /// Builds a fresh JObject on each call, adding only the properties that apply to the
        /// concrete action type and that have values.
        /// </summary>
        public override JToken Serialize(GroupAction input)
        {
            if (input == null)
            {
                return null;
            }

            // The key comes from nameof, so it is "Type", the same key Deserialize reads; the
            // value is lowercased, e.g. Deduplicate becomes "deduplicate".
            JObject jsonObject = new JObject
            {
                [nameof(input.Type)] = input.Type.ToString().ToLowerInvariant()
            };

            // Omitted rather than written as null, so on reading the absent property comes back
            // through the optional string lookup.
            if (input.GroupCountColumn != null)
            {
                jsonObject["group_count_column"] = input.GroupCountColumn;
            }

            // The property pattern matches only Recognize actions whose key column is set, so a
            // null key writes no property.
            if (input is RecognizeGroupAction { GroupKeyColumn: not null } recognizeGroup)
            {
                jsonObject[nameof(recognizeGroup.GroupKeyColumn)] = recognizeGroup.GroupKeyColumn;
            }

            if (input is DeduplicateGroupAction deduplicateGroup)
            {
                // Written only when the aggregation serializer returns a token, so an unset
                // default leaves the property out.
                JToken defaultAgg = _aggregationSerializer.Serialize(deduplicateGroup.DefaultAggregation);
                if (defaultAgg != null)
                {
                    jsonObject["default_aggregation"] = defaultAgg;
                }

                if (deduplicateGroup.ColumnResolution != null)
                {
                    JObject columnResolution = new JObject();
                    // Each entry keeps its column name as the JSON property name, in dictionary
                    // enumeration order.
                    foreach (var pair in deduplicateGroup.ColumnResolution)
                    {
                        string key = pair.Key;
                        Aggregation value = pair.Value;
                        JToken serializedAgg = _aggregationSerializer.Serialize(value);
                        columnResolution[key] = serializedAgg;
                    }

                    jsonObject["column_resolution"] = columnResolution;
                }
            }

            return jsonObject;
        }

        /// <summary>
        /// Accepts the shorthand string form and the full object form; any other token kind falls
        /// through to the final throw.
        /// </summary>
        public override GroupAction Deserialize(JToken jsonToken)
        {
            if (jsonToken == null)
            {
                return null;
            }

            if (jsonToken is JValue jValue)
            {
                if (jValue.Type != JTokenType.String)
                {
                    throw new EtlWrongPropertyTypeException("input", jValue.Type, JTokenType.String);
                }

                // ignoreCase lets "recognize", "Recognize" and "RECOGNIZE" all parse to the same
                // value.
                if (!Enum.TryParse(jValue.Value<string>(), ignoreCase: true, out GroupActionType type))
                {
                    throw new EtlSerializationException("input",
                        "Expected value to be one of ['" + jValue.Value<string>() + "', '" + string.Join(", ", Enum.GetNames(typeof(GroupActionType)).Select(n => n.ToLowerInvariant())) + "']");
                }

                // The shorthand yields parameterless instances, with no group count column, key
                // column or aggregations.
                switch (type)
                {
                    case GroupActionType.Recognize:
                        return new RecognizeGroupAction();
                    case GroupActionType.Deduplicate:
                        return new DeduplicateGroupAction();
                }

                throw new EtlSerializationException("input",
                    "Group action " + type + " no implemented");
            }

            if (jsonToken is JObject jsonObject)
            {
                JsonPropertiesAssertion.IsString("input", jsonObject, nameof(GroupAction.Type), false);
                string groupCountColumn = JsonPropertiesAssertion.IsString("input", jsonObject, "group_count_column", true);

                // Reuses the string branch above to parse and check the type name; the temporary
                // instance serves only for its Type.
                GroupAction actionTemp = Deserialize(jsonObject[nameof(GroupAction.Type)]);
                switch (actionTemp.Type)
                {
                    case GroupActionType.Recognize:
                        return new RecognizeGroupAction(JsonPropertiesAssertion.IsString("input", jsonObject, nameof(RecognizeGroupAction.GroupKeyColumn), true), groupCountColumn);
                    case GroupActionType.Deduplicate:
                        var columnResolutionJson = JsonPropertiesAssertion.IsObject("input", jsonObject, "column_resolution", true);
                        if (columnResolutionJson != null)
                        {
                            // Keys compare case-insensitively, so if the JSON has both "Price" and
                            // "price", the one appearing later overwrites the earlier.
                            Dictionary<string, Aggregation> columnResolution = new Dictionary<string, Aggregation>(StringComparer.OrdinalIgnoreCase);
                            foreach (var property in columnResolutionJson.Properties())
                            {
                                string key = property.Name;
                                Aggregation aggregationTemp = _aggregationSerializer.Deserialize(columnResolutionJson[key]);
                                columnResolution[key] = aggregationTemp;
                            }
                            // default_aggregation is read from the outer object, not from inside
                            // column_resolution.
                            return new DeduplicateGroupAction(groupCountColumn)
                            {
                                ColumnResolution = columnResolution,
                                DefaultAggregation = _aggregationSerializer.Deserialize(jsonObject["default_aggregation"])
                            };
                        }

                        // Without column_resolution, the group count column is still passed on.
                        return new DeduplicateGroupAction(groupCountColumn)
                        {
                            DefaultAggregation = _aggregationSerializer.Deserialize(jsonObject["default_aggregation"])
                        };
                    default:
                        throw new EtlSerializationException("input",
                            "Group action " + actionTemp.Type + " no implemented");
                }
            }
            // Reached for tokens that are neither strings nor objects, such as numbers or arrays.
            throw new EtlWrongPropertyTypeException("input", jsonToken.Type, JTokenType.String, JTokenType.Object);
        }
    }
}
