/*
 * Converts a tree of filter conditions to and from JSON in which each object carries one property
 * that names the node. "and" and "or" hold arrays, "not" holds one object, "sql" holds a string, a
 * "$"-prefixed key holds a scalar comparison, and any other key holds either a scalar (value
 * match) or an object (nested condition). Serialize dispatches on the runtime condition type and
 * recurses into children. Deserialize reads the single property name and recurses into child
 * tokens. Both directions drop null children, so empty branches disappear instead of surviving as
 * empty containers.
 */
using Newtonsoft.Json.Linq;
using Calsafen.ETL.Lib.Definition.Serialization.Exceptions;
using Calsafen.ETL.Lib.Definition.Steps.Filtering.Conditions;
using System;
using System.Linq;

namespace Calsafen.ETL.Lib.Definition.Serialization.Composited;

public class ConditionEtlSerializer : BaseEtlSerializer<ICondition>
{
    /// <summary>
    /// Returns null only for null input; otherwise a JObject, which is empty when a not or nested
    /// node's child serializes to null.
    /// </summary>
    public override JToken? Serialize(ICondition? input)
    {
        if (input is null)
        {
            return null;
        }
        JObject _result = [];

        switch (input)
        {
            case AndCondition and:
                JArray _and = [];
                // Children that serialize to null are skipped, so the array holds only real nodes;
                // an And whose children all vanish still writes "and": [], which Deserialize reads
                // back as null.
                foreach (var item in and.Objects.Select(Serialize).Where(c => c is not null))
                {
                    _and.Add(item!);
                }
                _result["and"] = _and;
                break;
            case OrCondition or:
                JArray _or = [];
                foreach (var item in or.Objects.Select(Serialize).Where(c => c is not null))
                {
                    _or.Add(item!);
                }
                _result["or"] = _or;
                break;
            case NotCondition not:
                // A Not whose child serializes to null leaves the result as {}, and Deserialize
                // turns that empty object back into null.
                var _not = Serialize(not.Object);
                if (_not is not null)
                {
                    _result["not"] = _not;
                }
                break;
            case ValueCondition value:
                // The condition's own Key becomes the property name, so Key "city" with Value "X"
                // gives {"city":"X"}; a null Value is written as JSON null.
                _result[input.Key] = value.Value is null ? null : new JValue(value.Value);
                break;
            case SqlCondition sql:
                _result["sql"] = sql.Value;
                break;
            case ComparisonCondition comparison:
                // Written under the "$" operator that Deserialize reads.
                var _operator = comparison.Operator switch
                {
                    ComparisonOperator.Equal => "$eq",
                    ComparisonOperator.NotEqual => "$ne",
                    ComparisonOperator.StartsWith => "$st",
                    ComparisonOperator.EndsWith => "$en",
                    ComparisonOperator.GreaterThan => "$gt",
                    ComparisonOperator.LessThan => "$lt",
                    ComparisonOperator.GreaterThanOrEqual => "$ge",
                    ComparisonOperator.LessThanOrEqual => "$le",
                    ComparisonOperator.Contains => "$in",
                    _ => throw new NotSupportedException(comparison.Operator.ToString())
                };
                // For example, GreaterThan with value 5 becomes {"$gt":5}.
                _result[_operator] = comparison.Value is null ? null : new JValue(comparison.Value);
                break;
            case NestedCondition nested:
                var _nestedResult = Serialize(nested.Object);
                if (_nestedResult is not null)
                {
                    // The key wraps the child object, e.g. {"address":{"city":"X"}}.
                    _result[nested.Key] = _nestedResult;
                }
                break;
            default:
                // Unknown condition subtypes throw here rather than being written as an empty
                // object.
                throw new NotSupportedException(nameof(input) + " type: " + input.GetType().Name + " is not supported in " + nameof(ConditionEtlSerializer));
        }
        return _result;
    }

    /// <summary>
    /// Returns null for null input, for an empty object, and for any group or wrapper whose
    /// children all resolve to null; malformed shapes throw.
    /// </summary>
    public override ICondition? Deserialize(JToken? jsonToken)
    {
        if (jsonToken is null)
        {
            return null;
        }
        // Arrays and scalars at this level are rejected, which is also why a field key holding an
        // array ends up throwing here through the nested path below.
        if (jsonToken is not JObject json)
        {
            throw new EtlWrongPropertyTypeException(nameof(jsonToken), jsonToken.Type, JTokenType.Object);
        }
        // An empty object such as {} means "no condition", matching what Serialize emits for a not
        // or nested node with a null child.
        var _prop = json.Properties().FirstOrDefault()?.Name;
        if (_prop is null)
        {
            return null;
        }

        // Each level holds exactly one condition, so {"a":1,"b":2} throws; several conditions must
        // be wrapped in "and" or "or".
        if (json.Properties().Count() > 1)
        {
            throw new EtlSerializationException(nameof(jsonToken), "To many properties on single level");
        }

        switch (_prop)
        {
            case "not":
                ICondition? _object = Deserialize(json[_prop]);
                // A "not" whose operand resolves to null collapses to null instead of wrapping
                // nothing.
                return _object is null ? null : new NotCondition
                {
                    Object = _object,
                };
            case "and":

                if (json[_prop] is not JArray _and)
                {
                    throw new EtlWrongPropertyTypeException(nameof(jsonToken), _prop, json[_prop]?.Type ?? JTokenType.None, JTokenType.Array);
                }
                // Every element is deserialized recursively, so a non-object element throws
                // through the type check above.
                var _andConditions = _and.Select(Deserialize).ToList();

                AndCondition _andResult = new();
                foreach (var item in _andConditions.Where(c => c is not null))
                {
                    _andResult.Objects.Add(item!);
                }

                // An array whose children all resolve to null, e.g. [{}, {}], yields null rather
                // than an empty And.
                return _andResult.Objects.Any() ? _andResult : null;
            case "or":

                if (json[_prop] is not JArray _or)
                {
                    throw new EtlWrongPropertyTypeException(nameof(jsonToken), _prop, json[_prop]?.Type ?? JTokenType.None, JTokenType.Array);
                }
                var _orConditions = _or.Select(Deserialize).ToList();

                OrCondition _orResult = new();
                foreach (var item in _orConditions.Where(c => c is not null))
                {
                    _orResult.Objects.Add(item!);
                }
                // Same rule as "and": an Or with no surviving children becomes null.
                return _orResult.Objects.Any() ? _orResult : null;
            case "sql":
                // A missing value, JSON null or any non-string token is rejected, so
                // SqlCondition.Value is a string here.
                if (json[_prop]?.Type != JTokenType.String)
                {
                    throw new EtlWrongPropertyTypeException(nameof(jsonToken), _prop, json[_prop]?.Type ?? JTokenType.None, JTokenType.String);
                }
                var _sql = json[_prop]?.Value<string>();
                return new SqlCondition
                {
                    Value = _sql,
                };
            default:
                // Keys beginning with "$" are reserved for operators, so a field name with that
                // prefix lands here rather than in the value or nested handling below.
                if (_prop.StartsWith("$"))
                {
                    // The operand must be a single JValue; objects and arrays throw. JSON null is
                    // itself a JValue, so {"$eq":null} is accepted with a null Value.
                    if (json[_prop] is not JValue _comparisonValue)
                    {
                        throw new EtlSerializationException(nameof(jsonToken), $"{nameof(json)}[{_prop}] is supposed to be type {nameof(JValue)}(JTokenType.Bool || JTokenType.Date || JTokenType.Float || JTokenType.Guid || JTokenType.Integer || JTokenType.Null || JTokenType.String || JTokenType.TimeSpan || JTokenType.Undefined || JTokenType.Uri) but is {json[_prop]?.Type}");
                    }
                    switch (_prop)
                    {
                        // These cases read back exactly the operator strings that Serialize
                        // writes, e.g. {"$ge":10} gives GreaterThanOrEqual with Value 10.
                        case var exp when exp == "$eq":
                            return new ComparisonCondition
                            {
                                Operator = ComparisonOperator.Equal,
                                Value = _comparisonValue.Value<JValue>()!.Value,
                            };
                        case var exp when exp == "$ne":
                            return new ComparisonCondition
                            {
                                Operator = ComparisonOperator.NotEqual,
                                Value = _comparisonValue.Value<JValue>()!.Value,
                            };
                        case var exp when exp == "$st":
                            return new ComparisonCondition
                            {
                                Operator = ComparisonOperator.StartsWith,
                                Value = _comparisonValue.Value<JValue>()!.Value,
                            };
                        case var exp when exp == "$en":
                            return new ComparisonCondition
                            {
                                Operator = ComparisonOperator.EndsWith,
                                Value = _comparisonValue.Value<JValue>()!.Value,
                            };
                        case var exp when exp == "$gt":
                            return new ComparisonCondition
                            {
                                Operator = ComparisonOperator.GreaterThan,
                                Value = _comparisonValue.Value<JValue>()!.Value,
                            };
                        case var exp when exp == "$lt":
                            return new ComparisonCondition
                            {
                                Operator = ComparisonOperator.LessThan,
                                Value = _comparisonValue.Value<JValue>()!.Value,
                            };
                        case var exp when exp == "$ge":
                            return new ComparisonCondition
                            {
                                Operator = ComparisonOperator.GreaterThanOrEqual,
                                Value = _comparisonValue.Value<JValue>()!.Value,
                            };
                        case var exp when exp == "$le":
                            return new ComparisonCondition
                            {
                                Operator = ComparisonOperator.LessThanOrEqual,
                                Value = _comparisonValue.Value<JValue>()!.Value,
                            };
                        case var exp when exp == "$in":
                            return new ComparisonCondition
                            {
                                Operator = ComparisonOperator.Contains,
                                Value = _comparisonValue.Value<JValue>()!.Value,
                            };
                    }
                    // Any other "$" key, such as "$xx", is an error rather than a field name.
                    throw new EtlSerializationException(nameof(jsonToken), $"{nameof(json)} has unknown property {_prop}");
                }
                // Keys without the "$" prefix are field names and continue to the value or nested
                // handling below.
                break;
        }

        // A scalar payload gives a value match, e.g. {"city":"X"}; an object payload gives a
        // nested condition, e.g. {"address":{"city":"X"}}.
        if (json[_prop] is not JValue _value)
        {
            NestedCondition nestedCondition = new()
            {
                Key = _prop,
                Object = Deserialize(json[_prop]),
            };
            // A nested key whose inner condition resolves to null is dropped along with its key.
            if (nestedCondition.Object is null)
            {
                return null;
            }
            return nestedCondition;
        }
        return new ValueCondition
        {
            Key = _prop,
            Value = _value.Value,
        };
    }
}
