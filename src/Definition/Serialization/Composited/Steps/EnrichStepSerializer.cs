/*
 * Converts enrich steps to and from JSON objects, handing source, target and each lookup to
 * injected serializers. Serialize writes only the parts that are non-null, and it splits any
 * lookup that has several In values into separate lookups with one value each. Deserialize checks
 * types and allowed keys, accepts the column either as a non-empty string or as an array holding
 * one string, and accepts lookups either as an array or as a single token. Split lookups are not
 * merged back on reading, so a round trip yields one lookup per In value.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Calsafen.ETL.Lib.Definition.Serialization.Exceptions;
using Calsafen.ETL.Lib.Definition.Serialization.Helpers;
using Calsafen.ETL.Lib.Definition.Steps.Enrich;

namespace Calsafen.ETL.Lib.Definition.Serialization.Composited.Steps
{
    public class EnrichStepSerializer : BaseEtlSerializer<EnrichStep>
    {
        private readonly TableTargetSerializer _tableTargetSerializer;
        private readonly EnrichLookupEtlSerializer _enrichLookupSerializer;
        private readonly SourceEtlSerializer _sourceSerializer;

        public EnrichStepSerializer(TableTargetSerializer tableTargetSerializer,
            EnrichLookupEtlSerializer enrichLookupSerializer,
            SourceEtlSerializer sourceSerializer)
        {
            _tableTargetSerializer = tableTargetSerializer;
            _enrichLookupSerializer = enrichLookupSerializer;
            _sourceSerializer = sourceSerializer;
        }

        public override JToken Serialize(EnrichStep input)
        {
            // A null step gives a null token, the same as in the other step serializers.
            if (input is null) return null;

            var result = new JObject
            {
                [P.Id] = input.Id,
                [P.Type] = input.Type.ToString().ToLowerInvariant()
            };

            if (input.Name != null)
                result[P.Name] = input.Name;

            if (input.Description != null)
                result[P.Description] = input.Description;

            if (input.Uuid != null)
                result[P.Uuid] = input.Uuid;

            var source = _sourceSerializer.Serialize(input.Source);
            var target = _tableTargetSerializer.Serialize(input.Target);

            if (source != null)
                result[P.Source] = source;

            if (target != null)
                result[P.Target] = target;

            if (input.Column != null)
                result[P.Column] = input.Column;

            if (input.Lookups != null)
            {
                var jArray = new JArray();
                foreach (var reference in input.Lookups)
                {
                    // A null In makes the comparison false, so lookups whose In is null, empty or
                    // has one value take the else branch unchanged.
                    if (reference.In?.Length > 1)
                    {
                        // The copy keeps Column, Key and CellValueSeparator; for In = {"a","b"}
                        // two entries are written, with In ["a"] and ["b"].
                        var split = new EnrichLookup { Column = reference.Column, Key = reference.Key, CellValueSeparator = reference.CellValueSeparator };
                        foreach (var inValue in reference.In)
                        {
                            // The same split instance is reused, and In is replaced before each
                            // call, so every serialized entry carries exactly one value.
                            split.In = new[] { inValue };
                            var enrichLookup = _enrichLookupSerializer.Serialize(split);
                            jArray.Add(enrichLookup);
                        }
                    }
                    else
                    {
                        var jToken = _enrichLookupSerializer.Serialize(reference);
                        jArray.Add(jToken);
                    }
                }

                result[P.Lookups] = jArray;
            }

            return result;
        }

        public override EnrichStep Deserialize(JToken jsonToken)
        {
            if (jsonToken is null) return null;

            // Unlike the deduplicate serializer, this one reports the actual token type and the
            // expected Object type.
            if (jsonToken is not JObject obj)
                throw new EtlWrongPropertyTypeException(nameof(jsonToken), jsonToken.Type, JTokenType.Object);

            var id = JsonPropertiesAssertion.IsInt(P.Id, obj, P.Id, false);
            var name = JsonPropertiesAssertion.IsString(P.Name + id, obj, P.Name, true);
            var description = JsonPropertiesAssertion.IsString(P.Description + id, obj, P.Description, true);
            var uuid = JsonPropertiesAssertion.IsGuid(P.Uuid, obj, P.Uuid, true);

            JsonPropertiesAssertion.AllKnown(P.Name + id, obj, P.Id, P.Description, P.Name, P.Target, P.Source, P.Type,
                P.Column, P.Lookups, P.Uuid);

            JsonPropertiesAssertion.IsDefined($"{P.Source}{id}", obj, P.Source);
            JsonPropertiesAssertion.IsDefined($"{P.Column}{id}", obj, P.Column);
            // Source, column and lookups are checked here, but their shapes are only checked in
            // full below.
            JsonPropertiesAssertion.IsArray($"{P.Lookups}{id}", obj, P.Lookups, false);

            var jColumn = obj[P.Column];
            var jLookups = obj[P.Lookups];

            // The step is built before the column is checked, so target and source are
            // deserialized even when a bad column throws afterwards.
            var result = new EnrichStep
            {
                Id = id,
                Name = name,
                Description = description,
                Target = _tableTargetSerializer.Deserialize(obj[P.Target]),
                Source = _sourceSerializer.Deserialize(obj[P.Source]),
                Uuid = uuid
            };

            if (jColumn is JArray jColumnArray)
            {
                // An array is accepted only with exactly one string: [] and ["a","b"] both throw,
                // and ["a"] gives Column "a".
                if (jColumnArray.Count != 1 || jColumnArray[0].Type != JTokenType.String)
                    throw new EtlSerializationException(Constants.Exceptions.Invalid.JArrayString,
                        Constants.Exceptions.Invalid.JsonPropertyType);

                result.Column = jColumnArray.Values<string>().First();
            }
            else if (jColumn is JValue jValue && jValue.Type == JTokenType.String)
            {
                var column = jValue.Value<string>();
                
                // A string column must be non-empty; "" throws a column-value error rather than a
                // type error.
                if (string.IsNullOrEmpty(column))
                    throw new EtlSerializationException(Constants.Exceptions.Invalid.ColumnValue, Constants.Exceptions.Invalid.JsonPropertyType);

                result.Column = column;
            }
            else
            {
                // Numbers, objects, null values and a missing column all end up here.
                throw new EtlSerializationException(Constants.Exceptions.Invalid.JArrayString,
                    Constants.Exceptions.Invalid.JsonPropertyType);
            }


            // Each array element becomes one lookup, in array order, appended to result.Lookups.
            if(jLookups is JArray jLookupsArray)
            {
                foreach (var jLookupToken in jLookupsArray)
                {
                    var lookup = _enrichLookupSerializer.Deserialize(jLookupToken);
                    result.Lookups.Add(lookup);
                }
            }
            else
            {
                // A token that is not an array is passed to the lookup serializer as a single
                // lookup.
                var lookup = _enrichLookupSerializer.Deserialize(jLookups);
                result.Lookups.Add(lookup);
            }
            

            return result;
        }
    }
}
