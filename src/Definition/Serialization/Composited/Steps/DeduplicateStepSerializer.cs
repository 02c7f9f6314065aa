/*
 * Converts deduplicate steps to and from JSON objects, handing target, source and strategy to
 * injected serializers and handling id, type, name, description, uuid and group-by columns itself.
 * Serialize writes only the parts that are non-null, so absent values are left out rather than
 * written as JSON null. Deserialize checks property types and the set of allowed keys before it
 * builds the step, and it requires a group-by array made only of strings.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Calsafen.ETL.Lib.Definition.Serialization.Exceptions;
using Calsafen.ETL.Lib.Definition.Serialization.Helpers;
using Calsafen.ETL.Lib.Definition.Steps.Deduplicate;

namespace Calsafen.ETL.Lib.Definition.Serialization.Composited.Steps
{
    public class DeduplicateStepSerializer : BaseEtlSerializer<DeduplicateStep>
    {
        private readonly TableTargetSerializer _tableTargetSerializer;
        private readonly SourceEtlSerializer _sourceSerializer;
        private readonly DeduplicateStrategySerializer _strategyParser;

        public DeduplicateStepSerializer(TableTargetSerializer tableTargetSerializer,
            SourceEtlSerializer sourceSerializer,
            DeduplicateStrategySerializer strategyParser)
        {
            _tableTargetSerializer = tableTargetSerializer;
            _strategyParser = strategyParser;
            _sourceSerializer = sourceSerializer;
        }

        public override JToken Serialize(DeduplicateStep input)
        {
            // A null step gives a null token instead of an empty object.
            if (input == null) return null;

            // Type is written as its lowercased ToString text, so a value named Deduplicate
            // becomes "deduplicate".
            var result = new JObject
            {
                [P.Type] = input.Type.ToString().ToLowerInvariant(),
                [P.Id] = input.Id,
            };

            var target = _tableTargetSerializer.Serialize(input.Target);
            var source = _sourceSerializer.Serialize(input.Source);
            var jStrategy = _strategyParser.Serialize(input.Strategy);

            if (jStrategy != null)
                result[P.Strategy] = jStrategy;

            if (source != null)
                result[P.Source] = source;

            if (target != null)
                result[P.Target] = target;

            if (input.Name != null)
                result[P.Name] = input.Name;

            if (input.Description != null)
                result[P.Description] = input.Description;

            if (input.Uuid != null)
                result[P.Uuid] = input.Uuid;

            // OfType<object>() drops null entries, so a column list {"a", null, "b"} is written as
            // ["a","b"].
            if (input.GroupColumns != null)
                result[P.GroupBy] = new JArray(input.GroupColumns.OfType<object>().ToArray());

            return result;
        }

        public override DeduplicateStep Deserialize(JToken jsonToken)
        {
            if (jsonToken == null) return null;

            if (jsonToken is not JObject obj)
                throw new EtlSerializationException(Constants.Exceptions.Invalid.JsonPropertyType,
                    Constants.Exceptions.Invalid.JsonPropertyType);

            // Id is read first because each later check takes the property name with this id
            // appended as its first argument.
            var id = JsonPropertiesAssertion.IsInt(P.Id, obj, P.Id, false);
            var uuid = JsonPropertiesAssertion.IsGuid(P.Uuid, obj, P.Uuid, true);
            var name = JsonPropertiesAssertion.IsString(P.Name + id, obj, P.Name, true);
            var description = JsonPropertiesAssertion.IsString(P.Description + id, obj, P.Description, true);

            JsonPropertiesAssertion.IsDefined(P.Source + id, obj, P.Source);
            JsonPropertiesAssertion.IsObjectOrString(P.Strategy + id, obj, P.Strategy, true);

            // Every key that Serialize can write appears in this list, so keep the two in step
            // when adding a property.
            JsonPropertiesAssertion.AllKnown(P.Id + id, obj, P.Uuid, P.Id, P.Name, P.Description,
                P.Type, P.Target, P.Source, P.GroupBy, P.Strategy);

            var groupedBy = obj[P.GroupBy];

            var groupColumns = groupedBy as JArray;

            // Group-by is required: a missing key gives null from the indexer and fails the cast,
            // a non-array fails it too, and any non-string element throws; an empty array passes
            // and gives an empty GroupColumns.
            if (groupColumns is null || groupColumns.Any(t => t.Type != JTokenType.String))
                throw new EtlSerializationException(Constants.Exceptions.Invalid.JArrayString, Constants.Exceptions.Invalid.JsonPropertyType);

            // A missing target or strategy key reaches its part serializer as null, because
            // obj[...] returns null for absent keys.
            return new DeduplicateStep
            {
                Id = id,
                Name = name,
                Target = _tableTargetSerializer.Deserialize(obj[P.Target]),
                Source = _sourceSerializer.Deserialize(obj[P.Source]),
                Strategy = _strategyParser.Deserialize(obj[P.Strategy]),
                Description = description,
                Uuid = uuid,
                GroupColumns = groupedBy.Values<string>().ToArray()
            };
        }
    }
}
