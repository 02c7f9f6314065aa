/*
 * Converts a join step to and from a JSON object. Nested parts (target table, joined sources,
 * default aggregation and per-column conflict resolutions) are handed to the four injected
 * serializers. Serialize always writes id, type and strategy, and writes the other fields only
 * when they are present. Deserialize rejects anything that is not an object or has an unlisted
 * property, reads the scalar fields, and then fills the collections. Keys and columns may each be
 * a single string or an array of strings. Keys must be present, and strategy falls back to Left
 * when it is missing.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Calsafen.ETL.Lib.Definition.Serialization.Exceptions;
using Calsafen.ETL.Lib.Definition.Serialization.Helpers;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps.Joining;

namespace Calsafen.ETL.Lib.Definition.Serialization.Composited.Steps;

public class JoinStepSerializer : BaseEtlSerializer<JoinStep>
{
    private readonly TableTargetSerializer _tableTargetSerializer;
    private readonly SourceEtlSerializer _sourceSerializer;
    private readonly JoinResolutionEtlSerializer _joinResolutionSerializer;
    private readonly AggregationEtlSerializer _aggregationSerializer;
    
    public JoinStepSerializer(
        TableTargetSerializer tableTargetSerializer, 
        SourceEtlSerializer sourceSerializer, 
        JoinResolutionEtlSerializer joinResolutionSerializer,
        AggregationEtlSerializer aggregationSerializer)
    {
        _tableTargetSerializer = tableTargetSerializer;
        _sourceSerializer = sourceSerializer;
        _joinResolutionSerializer = joinResolutionSerializer;
        _aggregationSerializer = aggregationSerializer;
    }
    
    public override JToken? Serialize(JoinStep? input)
    {
        if (input is null) return null;

        var result = new JObject
        {
            { "id", input.Id },
            { "type", input.Type.ToString().ToLowerInvariant() }
        };

        if (input.Name is not null)
        {
            result["name"] = input.Name;
        }

        if (input.Description is not null)
        {
            result["description"] = input.Description;
        }

        if(input.Uuid.HasValue)
        {
            result["uuid"] = input.Uuid;
        }

        // The target is written only when its serializer returns a token, so a null target leaves
        // no "target" property.
        var target = _tableTargetSerializer.Serialize(input.Target);
        if (target is not null)
        {
            result["target"] = target;
        }
            
        if (input.JoinedTables is not null)
        {
            var tables = new JArray();
            // Sources whose serializer returns null are dropped, so the array can be shorter than
            // JoinedTables. An empty JoinedTables still writes an empty "tables" array.
            var sourceSerializers = input.JoinedTables.Select(a => _sourceSerializer.Serialize(a)).Where(s => s is not null);
            foreach (var s in sourceSerializers)
            {
                tables.Add(s);
            }

            result["tables"] = tables;
        }
            
        if (input.JoinKeys is not null)
        {
            // OfType<object> skips null entries, so null keys are not written into the array.
            result["keys"] = new JArray(input.JoinKeys.OfType<object>().ToArray());
        }
            
        if (input.Columns is not null)
        {
            result["columns"] = new JArray(input.Columns.OfType<object>().ToArray());
        }

        var aggregationJson = _aggregationSerializer.Serialize(input.DefaultAggregation);
        if (aggregationJson is not null)
        {
            result["aggregation"] = aggregationJson;
        }
        
        if (input.ConflictHandling is not null)
        {
            var conflictHandlingMap = new JObject();
            // Each key of the conflict map becomes a property of its own, holding that column's
            // serialized resolution.
            foreach (var key in input.ConflictHandling.GetKeys())
            {
                var resolution = input.ConflictHandling[key];
                conflictHandlingMap[key] = _joinResolutionSerializer.Serialize(resolution);
            }

            result["conflictHandling"] = conflictHandlingMap;
        }

        // Strategy is written with the enum's own casing, unlike type. Deserialize parses it
        // case-insensitively, so both forms read back.
        result["strategy"] = input.Strategy.ToString();
        return result;
    }

    public override JoinStep? Deserialize(JToken? jsonToken)
    {
        if (jsonToken is null) return null;

        if (jsonToken is not JObject jsonObject)
        {
            throw new EtlWrongPropertyTypeException("transformation step", jsonToken.Type, new[] { JTokenType.Object });
        }

        // Property names are checked against this list before any value is read, so an unknown
        // property fails the whole step.
        JsonPropertiesAssertion.AllKnown(
            "transformation step",
            jsonObject,
            "id",
            "uuid",
            "name",
            "type",
            "description",
            "columns",
            "target",
            "tables",
            "aggregation",
            "keys",
            "strategy",
            "conflictHandling");

        var id = JsonPropertiesAssertion.IsInt("transformation step", jsonObject, "id", false);
        var name = JsonPropertiesAssertion.IsString("transformation step", jsonObject, "name", true);
        var description = JsonPropertiesAssertion.IsString("transformation step", jsonObject, "description", true);
        var targetToken = jsonObject["target"];
        var aggregationToken = jsonObject["aggregation"];
        var columnsToken = jsonObject["columns"];
        var tablesToken = jsonObject["tables"];
        var keysToken = jsonObject["keys"];
        var strategy = JsonPropertiesAssertion.IsString("transformation step", jsonObject, "strategy", true);
        var conflictHandlingToken = jsonObject["conflictHandling"];
        var uuid = JsonPropertiesAssertion.IsGuid("join step", jsonObject, "uuid", true);
        
        // Scalar fields, target and aggregation are set here. Sources, columns, keys, strategy and
        // conflict handling are filled in afterwards because each needs its own shape checks.
        var step = new JoinStep
        {
            Id = id,
            Name = name,
            Description = description,
            Target = _tableTargetSerializer.Deserialize(targetToken),
            DefaultAggregation = _aggregationSerializer.Deserialize(aggregationToken),
            Uuid = uuid
        };

        var sources = new System.Collections.Generic.List<Calsafen.ETL.Lib.Definition.Source.Source>();
        if (tablesToken is not null)
        {
            // Each tables element is deserialized in order, and the result is added as returned,
            // without the null filtering Serialize applies.
            foreach (var table in tablesToken)
            {
                var deserialized = _sourceSerializer.Deserialize(table);
                sources.Add(deserialized);
            }
        }

        // A JSON null inside the array has type Null, not String, so it throws here. For example,
        // ["a","b"] gives {"a","b"}, while [] gives an empty array that becomes null just below.
        if(columnsToken is JArray array)
        {
            if (array.Any(s => s.Type != JTokenType.String))
            {
                throw new EtlSerializationException("transformation step", "All join columns must be strings.");
            }

            step.Columns = array.Values<string>().Where(v => v is not null).ToArray();
            
            if(!step.Columns.Any())
            {
                step.Columns = null;
            }
        }
        else if (columnsToken is JValue value)
        {
            if (columnsToken.Type != JTokenType.String)
            {
                throw new EtlSerializationException("transformation step", "Join columns must be a string or an array of strings.");
            }

            // A lone string is wrapped into a one-element array, so "a" gives {"a"}.
            step.Columns = new[] { value.Value<string>() }.Where(v => v is not null).ToArray()!;
        }
        else if (columnsToken is not null)
        {
            throw new EtlSerializationException("transformation step", "Join columns must be a string or an array of strings.");
        }

        // Empty columns from any branch are normalised to null, so an empty list reads the same as
        // an absent one.
        if (step.Columns is not null && !step.Columns.Any())
        {
            step.Columns = null;
        }

        step.JoinedTables = sources.ToArray();

        // Keys accept the same two shapes as columns, but an empty array stays empty rather than
        // becoming null.
        if (keysToken is JArray keysArray)
        {
            if(keysArray.Any(s => s.Type != JTokenType.String))
            {
                throw new EtlSerializationException("transformation step", "All join keys must be strings.");
            }
            
            step.JoinKeys = keysArray.Values<string>().ToArray();
        }
        else if (keysToken is JValue value)
        {
            if (keysToken.Type != JTokenType.String)
            {
                throw new EtlSerializationException("transformation step", "Join keys must be a string or an array of strings.");
            }
            step.JoinKeys = new[] { value.Value<string>() };
        }
        else
        {
            // This branch is also reached when keys is missing, so every join step must declare
            // its keys.
            throw new EtlSerializationException("transformation step", "Join keys must be a string or an array of strings.");
        }

        if (strategy is not null)
        {
            // The parse ignores case, so "LEFT" and "left" both give Left. Enum.TryParse also
            // accepts numeric strings.
            if(!Enum.TryParse(strategy, true, out JoinStrategy joinStrategy))
            {
                // The error lists the valid names in lowercase, built from the enum itself so it
                // follows any added members.
                throw new EtlSerializationException("transformation step", $"Invalid JoinStrategy specified '{strategy}'. Should be one of '{string.Join(", ",Enum.GetNames(typeof(JoinStrategy)).Select(j => j.ToLowerInvariant()))}");
            }
            step.Strategy = joinStrategy;
        }
        else
        {
            // Without a strategy property the join is a Left join.
            step.Strategy = JoinStrategy.Left;
        }

        if (conflictHandlingToken is not null)
        {
            // Conflict handling must be a JSON object whose property names are column names.
            if (conflictHandlingToken is not JObject conflictHandlingMap)
            {
                throw new EtlWrongPropertyTypeException("transformation step", "conflictHandling",
                    conflictHandlingToken.Type, new[] { JTokenType.Object });
            }

            foreach (var entry in conflictHandlingMap.Properties())
            {
                var column = entry.Name;
                // Indexing the original token by name yields the same value as entry.Value.
                var resolutionValue = conflictHandlingToken[column];
                // Entries are written into the step's existing ConflictHandling through its
                // indexer; no new map is assigned. A repeated column name would overwrite the
                // earlier entry.
                step.ConflictHandling[column] = _joinResolutionSerializer.Deserialize(resolutionValue);
            }
        }

        return step;
    }
}
