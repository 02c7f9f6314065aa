/*
 * Converts join resolutions to and from JSON and returns null for null input in both directions.
 * Serialize writes an object with an optional aggregation and an optional ordered list of sources.
 * Deserialize accepts either a string, passed whole to the aggregation serializer, or an object
 * restricted to those two property names. Nested aggregations and sources go through the two
 * injected serializers.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Calsafen.ETL.Lib.Definition.Serialization.Exceptions;
using Calsafen.ETL.Lib.Definition.Serialization.Helpers;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps.Joining;

namespace Calsafen.ETL.Lib.Definition.Serialization.Composited
{
    public class JoinResolutionEtlSerializer : BaseEtlSerializer<JoinResolution>
    {
        private readonly AggregationEtlSerializer _aggregationSerializer;
        private readonly SourceEtlSerializer _sourceSerializer;

        public JoinResolutionEtlSerializer(AggregationEtlSerializer aggregationSerializer, SourceEtlSerializer sourceSerializer)
        {
            _aggregationSerializer = aggregationSerializer;
            _sourceSerializer = sourceSerializer;
        }

        /// <summary>
        /// Property keys come from nameof, so they match exactly the names the Deserialize
        /// whitelist checks.
        /// </summary>
        public override JToken Serialize(JoinResolution input)
        {
            if (input == null)
            {
                return null;
            }

            JObject jsonObject = new JObject();
            JToken aggSerialized = _aggregationSerializer.Serialize(input.Aggregation);
            if (aggSerialized != null)
            {
                jsonObject[nameof(JoinResolution.Aggregation)] = aggSerialized;
            }

            // A null or empty order is left out entirely, so an empty array serialized here reads
            // back as null.
            if (input.CustomResolutionOrder is { Length: > 0 })
            {
                JArray jsonSources = new JArray();

                // Order is kept because the array position is the resolution order.
                foreach (JToken jsonSource in input.CustomResolutionOrder.Select(_sourceSerializer.Serialize))
                {
                    jsonSources.Add(jsonSource);
                }

                jsonObject[nameof(JoinResolution.CustomResolutionOrder)] = jsonSources;
            }

            return jsonObject;
        }

        public override JoinResolution Deserialize(JToken jsonToken)
        {
            if (jsonToken == null)
            {
                return null;
            }

            // String shorthand: the whole string is handed to the aggregation serializer and no
            // custom order is set.
            if (jsonToken is JValue jsonAgg)
            {
                if (jsonAgg.Type != JTokenType.String)
                {
                    throw new EtlWrongPropertyTypeException("join_resolution", jsonAgg.Type, JTokenType.String);
                }

                return new JoinResolution(_aggregationSerializer.Deserialize(jsonAgg));
            }

            if (jsonToken is JObject jsonObject)
            {
                string[] knownProperties =
                {
                    nameof(JoinResolution.Aggregation),
                    nameof(JoinResolution.CustomResolutionOrder)
                };

                // Names are matched exactly and case-sensitively, so "aggregation" in lowercase is
                // rejected as unknown.
                string[] unknownProperties = jsonObject.Properties().Where(p => p.Name != nameof(JoinResolution.Aggregation) && p.Name != nameof(JoinResolution.CustomResolutionOrder))
                    .Select(p => p.Name).ToArray();

                if (unknownProperties.Any())
                {
                    // The last argument lists the known names not present in the object.
                    throw new EtlUnknownPropertiesException("join_resolution", unknownProperties, knownProperties.Except(jsonObject.Properties().Select(p => p.Name)));
                }

                // Absent properties yield null tokens, which are passed on to the aggregation
                // serializer and to DeserializeCustomOrder.
                var aggregation = _aggregationSerializer.Deserialize(jsonObject[nameof(JoinResolution.Aggregation)]);
                var customOrder = jsonObject[nameof(JoinResolution.CustomResolutionOrder)];
                return new JoinResolution(aggregation, DeserializeCustomOrder(customOrder));
            }

            throw new EtlWrongPropertyTypeException("join_resolution", jsonToken.Type, JTokenType.String, JTokenType.Object);
        }

        /// <summary>
        /// Returns null when the property is missing, throws for anything but an array, and
        /// otherwise converts each element in array order.
        /// </summary>
        private Source.Source[] DeserializeCustomOrder(JToken jsonToken)
        {
            if (jsonToken == null)
            {
                return null;
            }

            if (jsonToken is JArray jsonArray)
            {
                List<Source.Source> sources = new List<Source.Source>();
                foreach (var jsonSource in jsonArray)
                {
                    sources.Add(_sourceSerializer.Deserialize(jsonSource));
                }

                return sources.ToArray();
            }

            throw new EtlWrongPropertyTypeException(nameof(JoinResolution.CustomResolutionOrder), jsonToken.Type, JTokenType.Array);
        }
    }
}
