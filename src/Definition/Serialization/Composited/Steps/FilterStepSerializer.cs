/*
 * Converts filter steps to and from JSON objects, handing the "src" and "dst" parts to a source
 * serializer and a table-target serializer and each condition to a condition serializer. Serialize
 * writes only the properties that carry a value. Deserialize first checks property types and the
 * allowed key set, builds the step, and then applies ordering, limit and conditions to it. A null
 * input gives null in both directions.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Calsafen.ETL.Lib.Definition.Serialization.Exceptions;
using Calsafen.ETL.Lib.Definition.Serialization.Helpers;
using Calsafen.ETL.Lib.Definition.Steps.Filtering;

namespace Calsafen.ETL.Lib.Definition.Serialization.Composited.Steps;

public class FilterStepSerializer : BaseEtlSerializer<FilterStep>
{
    private readonly TableTargetSerializer _tableTargetSerializer;
    private readonly SourceEtlSerializer _sourceSerializer;
    private readonly ConditionEtlSerializer _conditionSerializer;

    public FilterStepSerializer(TableTargetSerializer tableTargetSerializer, SourceEtlSerializer sourceSerializer, ConditionEtlSerializer conditionSerializer)
    {
        _tableTargetSerializer = tableTargetSerializer;
        _sourceSerializer = sourceSerializer;
        _conditionSerializer = conditionSerializer;
    }

    public override JToken? Serialize(FilterStep? input)
    {
        if (input == null) return null;

        var o = new JObject
        {
            ["id"] = input.Id,
            ["type"] = input.Type.ToString().ToLowerInvariant()
        };


        var sourceJToken = _sourceSerializer.Serialize(input.Source);
        var targetJToken = _tableTargetSerializer.Serialize(input.Target);

        if (input.Name != null) o["name"] = input.Name;
        if (input.Description != null) o["description"] = input.Description;
        if (input.Uuid != null) o["uuid"] = input.Uuid;

        if (sourceJToken is not null) o["src"] = sourceJToken;
        if (targetJToken is not null) o["dst"] = targetJToken;

        // An empty orderby list is left out, just like a null one, so the step reads back with no
        // OrderBy set.
        if (input.OrderBy is not null && input.OrderBy.Any())
            o["orderby"] = new JArray(input.OrderBy.Cast<object>());

        // The direction is written when it is descending or when there are sort columns. With no
        // columns and a non-descending mode, "orderdir" is omitted.
        if ((input.OrderMode == OrderMode.Descending) || (input.OrderBy is not null && input.OrderBy.Any()))
            o["orderdir"] = input.OrderMode.ToString().ToLowerInvariant();


        // A limit of zero or less is not written, and Deserialize only sets TakeRows when the
        // limit is above zero, so "no limit" survives a round trip.
        if (input.TakeRows.HasValue)
        {
            if (input.TakeRows.Value > 0)
                o["limit"] = input.TakeRows.Value;
        }

        // A non-null Conditions list always produces a "conditions" array, even an empty one.
        // Conditions whose serializer returns null are dropped.
        if (input.Conditions is not null)
        {
            var ja = new JArray();
            foreach (var j in input.Conditions.Select(c => _conditionSerializer.Serialize(c)).Where(c => c is not null))
                ja.Add(j!);

            o["conditions"] = ja;
        }

        return o;
    }

    public override FilterStep? Deserialize(JToken? jsonToken)
    {
        if (jsonToken == null) return null;


        var o = jsonToken as JObject;

        if (o is null)
            throw new EtlWrongPropertyTypeException("root", jsonToken.Type, JTokenType.Object);

        // The id is a required integer, and its value labels later error contexts, e.g.
        // "filter:7".
        var id = JsonPropertiesAssertion.IsInt("root", o, "id", false);
        var name = JsonPropertiesAssertion.IsString("filter:" + id, o, "name", true);

        var description = JsonPropertiesAssertion.IsString("filter:" + id, o, "description", true);

        var conditions = JsonPropertiesAssertion.IsArray("filter:" + id, o, "conditions", true);

        var uuid = JsonPropertiesAssertion.IsGuid("uuid:", o, "uuid", true);

        // Keys outside this list are checked here, so a new property must be added both here and
        // in Serialize.
        JsonPropertiesAssertion.AllKnown("filter:" + id, o, "id", "name", "description", "dst", "src", "orderby", "orderdir", "limit", "conditions", "type", "uuid");
        // "src" is required. "dst" may be absent, and its token is passed to the target serializer
        // as it is.
        JsonPropertiesAssertion.IsDefined("filter:" + id, o, "src");

        var resp = new FilterStep
        {
            Id = id,
            Name = name,
            Description = description,
            Source = _sourceSerializer.Deserialize(o["src"]),
            Target = _tableTargetSerializer.Deserialize(o["dst"]),
            Uuid = uuid,
        };

        var orderDir = JsonPropertiesAssertion.IsString("orderdir:", o, "orderdir", true);
        JsonPropertiesAssertion.IsArrayOrString("orderby:", o, "orderby", true);
        var limit = JsonPropertiesAssertion.IsInt("limit:", o, "limit", true);

        //As we allow setting orderDir or orderBy, we need to check for that case
        if (!string.IsNullOrEmpty(orderDir))
        {
            // Parsing ignores case, so "descending" and "Descending" both give
            // OrderMode.Descending. The error lists the enum names in lower case.
            if (!Enum.TryParse<OrderMode>(orderDir, true, out var r))
                throw new EtlSerializationException("orderdir", $"Could not convert {orderDir} to OrderMode. " + $"Allowed values are: {string.Join(", ", System.Enum.GetNames(typeof(OrderMode)).Select(e => e.ToLowerInvariant()))}");

            resp.OrderMode = r;
        }

        // "orderby" may be a single string or an array, so "name" becomes a one-element array.
        // When it is absent, OrderBy is left untouched.
        switch (o["orderby"])
        {
            case JValue jVal:
                resp.OrderBy =
                [
                    jVal.Value<string>()!
                ];
                break;
            case JArray arr:
                resp.OrderBy =
                    arr.Values<string>().ToArray();
                break;
        }

        if (limit > 0)
            resp.TakeRows = limit;

        if (conditions is not null)
        {
            foreach (var condition in conditions)
            {
                // Conditions that deserialize to null are skipped rather than added.
                var c = _conditionSerializer.Deserialize(condition);
                if (c is not null)
                    resp.Conditions.Add(c!);
            }
        }

        return resp;
    }
}
