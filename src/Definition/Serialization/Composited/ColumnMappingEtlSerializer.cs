/*
 * Converts column mappings between their object form and JSON, using Newtonsoft's token model, in
 * both directions. Serialize writes the shared settings first and then one group of keys for each
 * concrete mapping type, and it hands aggregations to the injected aggregation serializer.
 * Collections are read by SerializeCollection, which accepts either an array of plain column names
 * or an object keyed by target column name. It passes each value to Deserialize, which picks one
 * mapping type from the first routing key it finds, in a fixed priority order. Fallbacks are read
 * by the same Deserialize and then copied into a reduced instance of a primitive mapping type, and
 * the collection reader assigns target names from the object keys.
 */
namespace Calsafen.ETL.Lib.Definition.Serialization.Composited
{
    using Helpers;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns;
    using IColumnMapping = Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns.IColumnMapping;
    using Exceptions;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Turns IColumnMapping instances into JSON objects and back. The object form never holds the
    /// target name, which comes from the key around it.
    /// </summary>
    public class ColumnMappingEtlSerializer : BaseEtlSerializer<IColumnMapping>
    {
        /// <summary>
        /// Handles the 'aggregation' value of ComplexColumnMapping, both in Serialize and in the
        /// aggregation branch of Deserialize. The branch for sourceNames alone builds its Concat
        /// aggregation without it.
        /// </summary>
        private readonly AggregationEtlSerializer _aggregationSerializer;

        public ColumnMappingEtlSerializer(AggregationEtlSerializer aggregationSerializer)
        {
            _aggregationSerializer = aggregationSerializer;
        }

        /// <summary>
        /// Despite its name, this reads mappings from JSON text. The text is parsed here straight
        /// away, so malformed JSON throws at the call, while mapping errors surface only when the
        /// returned sequence is enumerated.
        /// </summary>
        public IEnumerable<IColumnMapping> SerializeCollection(string jsonToken)
        {
            return SerializeCollection(JToken.Parse(jsonToken));
        }

        /// <summary>
        /// Builds one JSON object for each mapping. TargetName is never written, and compactValue
        /// appears only when it is true, so a missing key reads back as false.
        /// </summary>
        public override JToken Serialize(IColumnMapping input)
        {
            // A null mapping yields a null token, which lets the recursive fallback call below
            // leave out the 'fallback' key when no fallback is set.
            if (input is null)
                return null;

            var ret = new JObject();
            // dbType is written only when it is set, because the reader rejects any dbType that is
            // present but not a string, including a JSON null.
            if (input.DbType != null)
            {
                ret["dbType"] = input.DbType;
            }

            if (input is ISingleColumnMapping simpleColumnMapping)
            {
                // The fallback goes through this same method, so its own dbType or compactValue is
                // written as well, although the reader's fallback copy drops both.
                var fallback = Serialize(simpleColumnMapping.Fallback);
                if (fallback != null)
                {
                    ret["fallback"] = fallback;
                }

                // The reader's regexp, cases, transform and plain-source branches all need
                // sourceName in order to accept the object.
                ret["sourceName"] = simpleColumnMapping.SourceName;
            }

            if (input is ICompactableColumnMapping compactableColumnMapping && compactableColumnMapping.CompactValue)
            {
                ret["compactValue"] = true;
            }

            // The type checks run in order and the first match wins. SimpleColumnMapping needs no
            // extra key, because an object with sourceName alone already routes to the
            // plain-source branch on reading.
            if (input is SimpleColumnMapping)
            {
            }
            else if (input is TransformColumnMapping transformColumnMapping)
            {
                // The enum is written by name with the "g" format, and the reader parses it back
                // ignoring case.
                ret["transform"] = transformColumnMapping.Transform.ToString("g");
            }
            else if (input is AutoColumnMapping autoColumnMapping)
            {
                // The reader parses kind back with Enum.TryParse, ignoring case.
                ret["kind"] = autoColumnMapping.Kind.ToString("g");
            }
            else if (input is FixedColumnMapping fixedColumnMapping)
            {
                // The raw value is wrapped as it is. On reading, it comes back as whatever boxed
                // type the JSON parser produces for that token.
                ret["fixed"] = new JValue(fixedColumnMapping.Value);
            }
            else if (input is SwitchColumnMapping switchColumnMapping)
            {
                // Cases become an array of when/then objects, and the default is appended last as
                // an object of its own. The reader needs this order and rejects a 'when' entry
                // that follows 'default'.
                var switchColumnMappings = new JArray();
                // A null Cases list is written as an empty array.
                foreach(var @case in switchColumnMapping.Cases ?? [])
                {
                    var caseColumnMapping = new JObject
                    {
                        ["when"] = @case.When == null ? null! : new JValue(@case.When),
                        ["then"] = @case.Then == null ? null! : new JValue(@case.Then)
                    };
                    switchColumnMappings.Add(caseColumnMapping);
                }
                // A null Default is not written at all, so it reads back as having no default.
                if (switchColumnMapping.Default != null)
                {
                    var defaultColumnMapping = new JObject
                    {
                        ["default"] = new JValue(switchColumnMapping.Default)
                    };
                    switchColumnMappings.Add(defaultColumnMapping);
                }
                ret["cases"] = switchColumnMappings;
            }
            else if (input is RegexpColumnMapping regexpColumnMapping)
            {
                ret["regexp"] = regexpColumnMapping.RegularExpression == null ? null! : new JValue(regexpColumnMapping.RegularExpression);
            }
            else if (input is SqlColumnMapping sqlColumnMapping)
            {
                ret["sql"] = sqlColumnMapping.SqlExpression == null ? null! : new JValue(sqlColumnMapping.SqlExpression);
            }
            else if (input is ComplexColumnMapping complexColumnMapping)
            {
                if (complexColumnMapping.SourceNames != null)
                {
                    // Each source name becomes one element of the array.
                    ret["sourceNames"] = new JArray(complexColumnMapping.SourceNames is null ? null! : complexColumnMapping.SourceNames.OfType<object>().ToArray());
                }
                // The aggregation serializer decides the shape. A null result leaves the key out,
                // and an object with sourceNames but no aggregation then reads back through the
                // branch that builds a Concat aggregation.
                var aggregation = _aggregationSerializer.Serialize(complexColumnMapping.Aggregation);
                if (aggregation != null)
                {
                    ret["aggregation"] = aggregation;
                }
            }
            else
            {
                // Any mapping type not handled above stops serialization with this exception.
                throw new NotSupportedException("Mapping " + input.GetType().Name + " not implemented");
            }

            return ret;
        }

        /// <summary>
        /// Reads a list of mappings lazily. As an iterator it runs none of its checks until
        /// enumeration, and a failing entry throws only after the entries before it were already
        /// yielded.
        /// </summary>
        public IEnumerable<IColumnMapping> SerializeCollection(JToken? jsonToken)
        {
            // All() is true for an empty array, so [] yields no mappings instead of an error.
            // Example: ["id", "name"] yields two simple mappings, id to id and name to name.
            if (jsonToken is JArray arr && arr.All(token => token.Type == JTokenType.String))
            {
                foreach(var name in arr.Values<string>())
                {
                    // In the array form each name is both source and target, so no dbType,
                    // fallback or transform can be given.
                    yield return new SimpleColumnMapping { SourceName = name, TargetName = name };
                }
            }
            else if (jsonToken is JArray)
            {
                // Reached when the array holds any element that is not a string, such as an object
                // or a number. Mapping objects need the keyed object form instead.
                throw new EtlSerializationException("Problem with mapping of columns", "An array of columns may only contain column names");
            }
            else if (jsonToken is JObject obj)
            {
                // Each property name is the target column and its value is the mapping definition.
                // Mappings are yielded in the object's property order.
                foreach(var p in obj.Properties())
                {
                    IColumnMapping item;
                    try
                    {
                        // Deserialize never takes a target name from the JSON, so the key supplies
                        // it here. Calling Deserialize on its own returns mappings without a
                        // target name.
                        item = Deserialize(obj[p.Name]!);
                        item.TargetName = p.Name;
                    }
                    catch (FormatException e)
                    {
                        // Only a FormatException is rewrapped with the column name. The library's
                        // own serialization exceptions, and others such as the ArgumentException
                        // that Enum.Parse throws for an unknown transform, pass through unchanged.
                        throw new EtlSerializationException("Problem with mapping of column '" + p.Name + "' - ", "details: " + e.Message + ".");
                    }
                    yield return item;
                }
            }
            else
            {
                // Any token that is neither an array nor an object, such as a string or a number,
                // lands here.
                throw new EtlWrongPropertyTypeException("columns", jsonToken!.Type, JTokenType.Array, JTokenType.Object);
            }
        }

        /// <summary>
        /// Used only for dbType, which is why its error names that property. A missing token gives
        /// null, and a present token must be a JSON string.
        /// </summary>
        private static string? ToStringNullableProperty(JToken? a)
        {
            if (a == null)
            {
                return null;
            }

            // A JSON null is a JValue of type Null, not a C# null, so an explicit "dbType": null
            // falls through to the error below.
            if (a is JValue jValue && jValue.Type == JTokenType.String)
            {
                return jValue.Value<string>();
            }

            throw new EtlWrongPropertyTypeException("dbType", a.Type, JTokenType.String);
        }

        /// <summary>
        /// Builds one mapping from either a string shorthand or an object. An object is routed by
        /// the first key present, in this order: regexp, cases, transform, sourceName, aggregation,
        /// sourceNames, kind, fixed, sql. That order decides which branch reports a conflicting
        /// key. Example: an object with sourceName, regexp and transform fails in the regexp branch
        /// on transform.
        /// </summary>
        public override IColumnMapping Deserialize(JToken jsonToken)
        {
            // This is the string form. Any other primitive, such as a number or a bool, is
            // rejected here under the name sourceName, so the wrong-type error at the end is
            // reached only by arrays and other container tokens.
            if (jsonToken is JValue jsonValue)
            {
                if (jsonValue.Type != JTokenType.String)
                {
                    throw new EtlWrongPropertyTypeException("sourceName", jsonValue.Type, JTokenType.String);
                }
                var jsonTokenString = jsonValue.Value<string>();
                // A colon after at least one character selects the transform shorthand. A leading
                // colon, at index 0, does not, so ":abc" becomes a plain source name.
                if (jsonTokenString?.IndexOf(":", StringComparison.OrdinalIgnoreCase) > 0)
                {
                    // Only the first colon splits. Example: "city : Abc" gives the source "city"
                    // after trimming, and " Abc" is trimmed and parsed ignoring case. Any later
                    // colons stay in the transform text and make the parse fail.
                    var sourceName = jsonTokenString[..jsonTokenString.IndexOf(":", StringComparison.OrdinalIgnoreCase)];
                    // Skips past the source part and the one-character separator.
                    var transformName = jsonTokenString[(sourceName.Length + ":".Length)..];
                    return new TransformColumnMapping
                    {
                        SourceName = sourceName.Trim(),
                        Transform = Enum.Parse<ColumnMapTransform>(transformName.Trim(), true)
                    };
                }

                // With no usable colon, the string is kept untrimmed as the source name, unlike
                // the trimmed source in the transform shorthand.
                return new SimpleColumnMapping
                {
                    SourceName = jsonValue.Value<string>()
                };
            }
            else if (jsonToken is JObject jsonObject)
            {
                // The allowed names are every key that any branch below accepts, and each branch
                // then narrows the set further.
                JsonPropertiesAssertion.AllKnown("column", jsonObject,
                    "dbType",
                    "sourceName",
                    "fallback",
                    "compactValue",
                    "transform",
                    "kind",
                    "fixed",
                    "regexp",
                    "cases",
                    "sql",
                    "sourceNames",
                    "aggregation"
                );

                // An absent key reads as a C# null, but a key whose value is JSON null reads as a
                // Null-typed token. So "fixed": null or "sql": null still selects its branch.
                var sourceName = jsonObject["sourceName"];
                var transform = jsonObject["transform"];
                var kind = jsonObject["kind"];
                var fixedValue = jsonObject["fixed"];
                var regexpValue = jsonObject["regexp"];
                var caseList = jsonObject["cases"];
                var sqlValue = jsonObject["sql"];
                var sourceNames = jsonObject["sourceNames"];
                var aggregation = jsonObject["aggregation"];
                var compactValue = jsonObject["compactValue"];

                // Regex branch: it needs sourceName, and each key that would pick a later branch
                // is rejected by name.
                if (regexpValue != null)
                {
                    if (sourceName == null)
                    {
                        throw new EtlSerializationException("Property 'regexp' needs to be defined together with 'sourceName'", "The JSON format is unclear");
                    }
                    if (transform != null)
                    {
                        throw new EtlSerializationException("Property 'transform' can't be defined together with 'regexp'", "The JSON format is unclear");
                    }
                    if (sourceNames != null)
                    {
                        throw new EtlSerializationException("Property 'sourceNames' can't be defined together with 'regexp'", "The JSON format is unclear");
                    }
                    if (aggregation != null)
                    {
                        throw new EtlSerializationException("Property 'aggregation' can't be defined together with 'regexp'", "The JSON format is unclear");
                    }
                    if (kind != null)
                    {
                        throw new EtlSerializationException("Property 'kind' can't be defined together with 'regexp'", "The JSON format is unclear");
                    }
                    if (fixedValue != null)
                    {
                        throw new EtlSerializationException("Property 'fixed' can't be defined together with 'regexp'", "The JSON format is unclear");
                    }
                    if (sqlValue != null)
                    {
                        throw new EtlSerializationException("Property 'sql' can't be defined together with 'regexp'", "The JSON format is unclear");
                    }

                    // This catches what the named checks miss, for example 'cases' together with
                    // 'regexp', because cases is not tested above. Example:
                    // {"sourceName":"a","regexp":"x","cases":[]} fails here with 'cases' listed.
                    var others = jsonObject.Properties().Select(p => p.Name).Except(new string?[] { "sourceName", "regexp", "compactValue", "dbType", "fallback" }.OfType<string>()).ToArray();
                    if (others.Any())
                    {
                        // The second argument is a fixed list of names minus the ones already
                        // present in the object.
                        throw new EtlUnknownPropertiesException("column", others, new[] { "sourceName", "transform", "dbType", "fallback" }.Except(jsonObject.Properties().Select(p => p.Name)));
                    }

                    // Value types are checked only after the set of keys is valid, so a wrongly
                    // typed sourceName is reported only once no key conflicts remain.
                    if (sourceName.Type != JTokenType.String)
                    {
                        throw new EtlWrongPropertyTypeException("column", "sourceName", sourceName.Type, JTokenType.String);
                    }
                    if (regexpValue.Type != JTokenType.String)
                    {
                        throw new EtlWrongPropertyTypeException("column", "regexp", regexpValue.Type, JTokenType.String);
                    }

                    // TargetName stays null for the caller to fill in. The fallback goes through
                    // DeserializeFallbackPrimitive, so it is limited to primitive mapping types
                    // and loses its own settings.
                    return new RegexpColumnMapping
                    {
                        DbType = ToStringNullableProperty(jsonObject["dbType"]),
                        TargetName = null,
                        SourceName = sourceName.Value<string>(),
                        RegularExpression = regexpValue.Value<string>(),
                        Fallback = DeserializeFallbackPrimitive(jsonObject["fallback"]),
                        CompactValue = jsonObject["compactValue"]?.Value<bool>() ?? false
                    };
                }
                else if (caseList != null)
                {
                    // Switch branch: maps values of one source column through when/then pairs,
                    // with an optional default.
                    if (sourceName == null)
                    {
                        throw new EtlSerializationException("Property 'cases' needs to be defined together with 'sourceName'", "The JSON format is unclear");
                    }
                    if (regexpValue != null)
                    {
                        throw new EtlSerializationException("Property 'regexp' can't be defined together with 'cases'", "The JSON format is unclear");
                    }
                    if (transform != null)
                    {
                        throw new EtlSerializationException("Property 'transform' can't be defined together with 'cases'", "The JSON format is unclear");
                    }
                    if (sourceNames != null)
                    {
                        throw new EtlSerializationException("Property 'sourceNames' can't be defined together with 'cases'", "The JSON format is unclear");
                    }
                    if (aggregation != null)
                    {
                        throw new EtlSerializationException("Property 'aggregation' can't be defined together with 'cases'", "The JSON format is unclear");
                    }
                    if (kind != null)
                    {
                        throw new EtlSerializationException("Property 'kind' can't be defined together with 'cases'", "The JSON format is unclear");
                    }
                    if (fixedValue != null)
                    {
                        throw new EtlSerializationException("Property 'fixed' can't be defined together with 'cases'", "The JSON format is unclear");
                    }
                    if (sqlValue != null)
                    {
                        throw new EtlSerializationException("Property 'sql' can't be defined together with 'cases'", "The JSON format is unclear");
                    }

                    // Besides the named checks, this rejects any remaining key other than cases,
                    // compactValue, sourceName, fallback and dbType.
                    var others = jsonObject.Properties().Select(p => p.Name).Except(new string?[] { "cases", "compactValue", "sourceName", "fallback", "dbType" }.OfType<string>()).ToArray();
                    if (others.Any())
                    {
                        throw new EtlUnknownPropertiesException("column", others, new[] { "cases", "sourceName", "fallback" }.Except(jsonObject.Properties().Select(p => p.Name)));
                    }

                    if (sourceName.Type != JTokenType.String)
                    {
                        throw new EtlWrongPropertyTypeException("column", "sourceName", sourceName.Type, JTokenType.String);
                    }
                    // The pattern also binds the array for the loop below.
                    if (caseList is not JArray arr)
                    {
                        throw new EtlWrongPropertyTypeException("column", "cases", caseList.Type, JTokenType.Array);
                    }
                    // Every element must be an object, and this is checked for the whole array
                    // before any case is read.
                    if (arr.Any(e => e.Type != JTokenType.Object))
                    {
                        throw new EtlSerializationException("Problem with mapping of column 'cases'", "Property 'cases' is defined as an array of objects, but found another value instead");
                    }
                    var switchColumnMapping = new SwitchColumnMapping
                    {
                        DbType = ToStringNullableProperty(jsonObject["dbType"]),
                        TargetName = null,
                        SourceName = sourceName.Value<string>(),
                        Cases = new List<SwitchColumnMapping.Case>()
                    };

                    // Tracks whether a default entry has been seen, so that only one is allowed
                    // and it must come after all 'when' entries.
                    var hasDefault = false;
                    foreach(var jobj in arr.OfType<JObject>())
                    {
                        var when = jobj["when"];
                        var then = jobj["then"];
                        var @default = jobj["default"];

                        // Keys are checked separately for each case object. A null value counts as
                        // present, so "when": null defines a case that matches null.
                        var others1 = jobj.Properties().Select(p => p.Name).Except(new string?[] { "when", "then", "default" }.OfType<string>()).ToArray();
                        if (others1.Any())
                        {
                            throw new EtlUnknownPropertiesException("case", others1, new[] { "when", "then", "default" }.Except(jobj.Properties().Select(p => p.Name)));
                        }

                        // An entry with 'default' must not also have 'when' or 'then'. Example:
                        // [{"when":1,"then":"a"},{"default":"z"}] gives one case and Default "z".
                        // The reverse order fails the hasDefault check in the 'when' branch.
                        if (@default != null)
                        {
                            if (when != null)
                            {
                                throw new EtlSerializationException("Problem with mapping of column 'cases'", "Property 'cases' can't define both 'when' and 'default'");
                            }
                            if (then != null)
                            {
                                throw new EtlSerializationException("Problem with mapping of column 'cases'", "Property 'cases' can't define both 'then' and 'default'");
                            }
                            // The default must be a primitive token, and objects and arrays are
                            // refused. The stored value is the token's boxed value, so JSON
                            // numbers arrive as the parser's numeric types.
                            if (@default is not JValue defaultValue)
                            {
                                throw new EtlSerializationException("Problem with mapping of column 'cases'", "Property 'default' must be a number, string, bool or null, found " + @default.Type);
                            }
                            if (hasDefault)
                            {
                                throw new EtlSerializationException("Problem with mapping of column 'cases'", "Property 'default' can only be set one");
                            }
                            hasDefault = true;
                            switchColumnMapping.Default = defaultValue.Value;
                        }
                        else if (when != null)
                        {
                            // A 'when' without 'then' fails here. An entry with only 'then', or an
                            // empty object, falls to the final error instead.
                            if (then == null)
                            {
                                throw new EtlSerializationException("Problem with mapping of column 'cases'", "Property 'when' needs to be defined together with 'then'");
                            }
                            // As with the default, 'when' and 'then' must be primitive tokens, and
                            // their boxed values are stored.
                            if (when is not JValue whenString)
                            {
                                throw new EtlSerializationException("Problem with mapping of column 'cases'", "Property 'when' must be a number, string, bool or null, found " + when.Type);
                            }
                            if (then is not JValue thenString)
                            {
                                throw new EtlSerializationException("Problem with mapping of column 'cases'", "Property 'then' must be a number, string, bool or null, found " + then.Type);
                            }
                            // A 'when' entry after the default is refused, which keeps the default
                            // last, the way Serialize writes it.
                            if (hasDefault)
                            {
                                throw new EtlSerializationException("Problem with mapping of column 'cases'", "Property 'default' can only be set after all 'when' entries are set");
                            }
                            // Cases keep their array order.
                            switchColumnMapping.Cases.Add(new SwitchColumnMapping.Case { When = whenString.Value, Then = thenString.Value });
                        }
                        else
                        {
                            throw new EtlSerializationException("Problem with mapping of column 'cases'", "Property 'cases' must be defined as an array of objects with property 'default' or 'when'");
                        }
                    }

                    // compactValue and fallback are read only after every case is valid, and a
                    // missing compactValue means false.
                    switchColumnMapping.CompactValue = jsonObject["compactValue"]?.Value<bool>() ?? false;
                    switchColumnMapping.Fallback = DeserializeFallbackPrimitive(jsonObject["fallback"]);
                    return switchColumnMapping;
                }
                else if (transform != null)
                {
                    // Transform branch: the object form of the colon shorthand, which also allows
                    // dbType, fallback and compactValue.
                    if (sourceName == null)
                    {
                        throw new EtlSerializationException("Property 'transform' needs to be defined together with 'sourceName'", "The JSON format is unclear");
                    }
                    if (regexpValue != null)
                    {
                        throw new EtlSerializationException("Property 'regexp' can't be defined together with 'transform'", "The JSON format is unclear");
                    }
                    if (caseList != null)
                    {
                        throw new EtlSerializationException("Property 'cases' can't be defined together with 'transform'", "The JSON format is unclear");
                    }
                    if (sourceNames != null)
                    {
                        throw new EtlSerializationException("Property 'sourceNames' can't be defined together with 'transform'", "The JSON format is unclear");
                    }
                    if (aggregation != null)
                    {
                        throw new EtlSerializationException("Property 'aggregation' can't be defined together with 'transform'", "The JSON format is unclear");
                    }
                    if (kind != null)
                    {
                        throw new EtlSerializationException("Property 'kind' can't be defined together with 'transform'", "The JSON format is unclear");
                    }
                    if (fixedValue != null)
                    {
                        throw new EtlSerializationException("Property 'fixed' can't be defined together with 'transform'", "The JSON format is unclear");
                    }
                    if (sqlValue != null)
                    {
                        throw new EtlSerializationException("Property 'sql' can't be defined together with 'transform'", "The JSON format is unclear");
                    }

                    var others = jsonObject.Properties().Select(p => p.Name).Except(new string?[] { "sourceName", "compactValue", "transform", "dbType", "fallback" }.OfType<string>()).ToArray();
                    if (others.Any())
                    {
                        throw new EtlUnknownPropertiesException("column", others, new[] { "sourceName", "transform", "dbType", "fallback" }.Except(jsonObject.Properties().Select(p => p.Name)));
                    }

                    if (sourceName.Type != JTokenType.String)
                    {
                        throw new EtlWrongPropertyTypeException("column", "sourceName", sourceName.Type, JTokenType.String);
                    }
                    // The transform must be a JSON string, and a number is refused even though
                    // Enum.Parse could read one.
                    if (transform.Type != JTokenType.String)
                    {
                        throw new EtlWrongPropertyTypeException("column", "transform", transform.Type, JTokenType.String);
                    }

                    // The source name is not trimmed here, unlike in the shorthand. Enum.Parse
                    // matches the transform ignoring case and throws ArgumentException for an
                    // unknown name.
                    return new TransformColumnMapping
                    {
                        DbType = ToStringNullableProperty(jsonObject["dbType"]),
                        TargetName = null,
                        SourceName = sourceName.Value<string>(),
                        Transform = Enum.Parse<ColumnMapTransform>(transform.Value<string>(), true),
                        Fallback = DeserializeFallbackPrimitive(jsonObject["fallback"]),
                        CompactValue = jsonObject["compactValue"]?.Value<bool>() ?? false
                    };
                }
                else if (sourceName != null)
                {
                    // Plain-source branch: objects with regexp, cases or transform took an earlier
                    // branch, so only the keys of later branches are rejected by name.
                    if (kind != null)
                    {
                        throw new EtlSerializationException("Property 'kind' can't be defined together with 'sourceName'", "The JSON format is unclear");
                    }
                    if (sourceNames != null)
                    {
                        throw new EtlSerializationException("Property 'sourceNames' can't be defined together with 'sourceName'", "The JSON format is unclear");
                    }
                    if (aggregation != null)
                    {
                        throw new EtlSerializationException("Property 'aggregation' can't be defined together with 'sourceName'", "The JSON format is unclear");
                    }
                    if (fixedValue != null)
                    {
                        throw new EtlSerializationException("Property 'fixed' can't be defined together with 'sourceName'", "The JSON format is unclear");
                    }
                    if (sqlValue != null)
                    {
                        throw new EtlSerializationException("Property 'sql' can't be defined together with 'sourceName'", "The JSON format is unclear");
                    }

                    var others = jsonObject.Properties().Select(p => p.Name).Except(new string?[] { "sourceName", "transform", "compactValue", "dbType", "fallback" }.OfType<string>()).ToArray();
                    if (others.Any())
                    {
                        throw new EtlUnknownPropertiesException("column", others, new[] { "sourceName", "transform", "dbType", "fallback" }.Except(jsonObject.Properties().Select(p => p.Name)));
                    }

                    // The sourceName token is read through the string path above. A value with a
                    // colon is therefore read as the transform shorthand, and a non-string value
                    // fails with the "sourceName" type error. A transform result gets the same
                    // settings as a SimpleColumnMapping. "transform" is known to be absent here,
                    // because its branch comes earlier, even though it is in the allowed list.
                    var parsed = Deserialize(sourceName);
                    // The shorthand result carries no settings of its own, so dbType, fallback and
                    // compactValue are taken from the enclosing object.
                    if (parsed is TransformColumnMapping transformMapping)
                    {
                        transformMapping.DbType = ToStringNullableProperty(jsonToken["dbType"]);
                        transformMapping.Fallback = DeserializeFallbackPrimitive(jsonToken["fallback"]);
                        transformMapping.CompactValue = jsonObject["compactValue"]?.Value<bool>() ?? false;
                        return transformMapping;
                    }
                    // The string path returns only a TransformColumnMapping or a
                    // SimpleColumnMapping, so after the check above this cast holds.
                    var mapping = (SimpleColumnMapping)parsed;
                    mapping.DbType = ToStringNullableProperty(jsonToken["dbType"]);
                    mapping.Fallback = DeserializeFallbackPrimitive(jsonToken["fallback"]);
                    mapping.CompactValue = jsonObject["compactValue"]?.Value<bool>() ?? false;
                    return mapping;
                }
                else if (aggregation != null)
                {
                    // Aggregation branch: an aggregation needs source names to combine. A fallback
                    // is not accepted here and is caught by the unknown-key check.
                    if (sourceNames == null)
                    {
                        throw new EtlSerializationException("Property 'aggregation' needs to be defined together with 'sourceNames'", "The JSON format is unclear");
                    }
                    if (regexpValue != null)
                    {
                        throw new EtlSerializationException("Property 'regexp' can't be defined together with 'aggregation'", "The JSON format is unclear");
                    }
                    if (sourceName != null)
                    {
                        throw new EtlSerializationException("Property 'sourceName' can't be defined together with 'aggregation'", "The JSON format is unclear");
                    }
                    if (transform != null)
                    {
                        throw new EtlSerializationException("Property 'transform' can't be defined together with 'aggregation'", "The JSON format is unclear");
                    }
                    if (caseList != null)
                    {
                        throw new EtlSerializationException("Property 'cases' can't be defined together with 'aggregation'", "The JSON format is unclear");
                    }
                    if (kind != null)
                    {
                        throw new EtlSerializationException("Property 'kind' can't be defined together with 'aggregation'", "The JSON format is unclear");
                    }
                    if (fixedValue != null)
                    {
                        throw new EtlSerializationException("Property 'fixed' can't be defined together with 'aggregation'", "The JSON format is unclear");
                    }
                    if (sqlValue != null)
                    {
                        throw new EtlSerializationException("Property 'sql' can't be defined together with 'aggregation'", "The JSON format is unclear");
                    }

                    var others = jsonObject.Properties().Select(p => p.Name).Except(new string?[] { "sourceNames", "compactValue", "aggregation", "dbType" }.OfType<string>()).ToArray();
                    if (others.Any())
                    {
                        throw new EtlUnknownPropertiesException("column", others, new[] { "sourceName", "aggregation", "dbType" }.Except(jsonObject.Properties().Select(p => p.Name)));
                    }

                    // Example: "sourceNames": "a" is a string, not an array, and fails here.
                    if (sourceNames is not JArray arr)
                    {
                        throw new EtlWrongPropertyTypeException("column", "sourceNames", sourceNames.Type, JTokenType.Array);
                    }
                    // Each name must be a string, and an empty array passes.
                    if (arr.Any(e => e.Type != JTokenType.String))
                    {
                        throw new EtlSerializationException("Problem with mapping of column 'sourceNames'", "Property 'sourceNames' is defined as an array of strings, but found another value instead");
                    }

                    // The aggregation serializer parses the aggregation token and applies its own
                    // checks.
                    return new ComplexColumnMapping
                    {
                        DbType = ToStringNullableProperty(jsonObject["dbType"]),
                        TargetName = null,
                        SourceNames = arr.Values<string>().ToArray(),
                        Aggregation = _aggregationSerializer.Deserialize(aggregation),
                        CompactValue = jsonObject["compactValue"]?.Value<bool>() ?? false
                    };
                }
                else if (sourceNames != null)
                {
                    // Source names without an aggregation build the same mapping type with a
                    // default Concat aggregation. Example: {"sourceNames":["first","last"]} gives
                    // a ComplexColumnMapping over both columns.
                    if (kind != null)
                    {
                        throw new EtlSerializationException("Property 'kind' can't be defined together with 'sourceNames'", "The JSON format is unclear");
                    }
                    if (regexpValue != null)
                    {
                        throw new EtlSerializationException("Property 'regexp' can't be defined together with 'sourceNames'", "The JSON format is unclear");
                    }
                    if (sourceName != null)
                    {
                        throw new EtlSerializationException("Property 'sourceName' can't be defined together with 'sourceNames'", "The JSON format is unclear");
                    }
                    if (caseList != null)
                    {
                        throw new EtlSerializationException("Property 'cases' can't be defined together with 'sourceNames'", "The JSON format is unclear");
                    }
                    if (transform != null)
                    {
                        throw new EtlSerializationException("Property 'transform' can't be defined together with 'sourceNames'", "The JSON format is unclear");
                    }
                    if (fixedValue != null)
                    {
                        throw new EtlSerializationException("Property 'fixed' can't be defined together with 'sourceNames'", "The JSON format is unclear");
                    }
                    if (sqlValue != null)
                    {
                        throw new EtlSerializationException("Property 'sql' can't be defined together with 'sourceNames'", "The JSON format is unclear");
                    }

                    var others = jsonObject.Properties().Select(p => p.Name).Except(new string?[] { "sourceNames", "compactValue", "aggregation", "dbType" }.OfType<string>()).ToArray();
                    if (others.Any())
                    {
                        throw new EtlUnknownPropertiesException("column", others, new[] { "sourceNames", "aggregation", "dbType" }.Except(jsonObject.Properties().Select(p => p.Name)));
                    }

                    if (sourceNames is not JArray arr)
                    {
                        throw new EtlWrongPropertyTypeException("column", "sourceNames", sourceNames.Type, JTokenType.Array);
                    }
                    if (arr.Any(e => e.Type != JTokenType.String))
                    {
                        throw new EtlSerializationException("Problem with mapping of column 'sourceNames'", "Property 'sourceNames' is defined as an array of strings, but found another value instead");
                    }

                    // The default aggregation is Concat, built with a null second argument.
                    return new ComplexColumnMapping
                    {
                        DbType = ToStringNullableProperty(jsonObject["dbType"]),
                        TargetName = null,
                        SourceNames = arr.Values<string>().ToArray(),
                        Aggregation = new Calsafen.ETL.Lib.Definition.Steps.Aggregation.Aggregation(Calsafen.ETL.Lib.Definition.Steps.Aggregation.AggregationType.Concat, (string?)null),
                        CompactValue = jsonObject["compactValue"]?.Value<bool>() ?? false
                    };
                }
                else if (kind != null)
                {
                    // Kind branch: only kind and dbType are allowed. compactValue is refused by
                    // name, and fallback is refused by the unknown-key check.
                    if (sourceName != null)
                    {
                        throw new EtlSerializationException("Property 'sourceName' can't be defined together with 'kind'", "The JSON format is unclear");
                    }
                    if (regexpValue != null)
                    {
                        throw new EtlSerializationException("Property 'regexp' can't be defined together with 'kind'", "The JSON format is unclear");
                    }
                    if (aggregation != null)
                    {
                        throw new EtlSerializationException("Property 'aggregation' can't be defined together with 'kind'", "The JSON format is unclear");
                    }
                    if (sourceNames != null)
                    {
                        throw new EtlSerializationException("Property 'sourceNames' can't be defined together with 'kind'", "The JSON format is unclear");
                    }
                    if (fixedValue != null)
                    {
                        throw new EtlSerializationException("Property 'fixed' can't be defined together with 'kind'", "The JSON format is unclear");
                    }
                    if (transform != null)
                    {
                        throw new EtlSerializationException("Property 'transform' can't be defined together with 'kind'", "The JSON format is unclear");
                    }
                    if (caseList != null)
                    {
                        throw new EtlSerializationException("Property 'cases' can't be defined together with 'kind'", "The JSON format is unclear");
                    }
                    if (sqlValue != null)
                    {
                        throw new EtlSerializationException("Property 'sql' can't be defined together with 'kind'", "The JSON format is unclear");
                    }
                    if (compactValue != null)
                    {
                        throw new EtlSerializationException("Property 'compactValue' can't be defined together with 'kind'", "The JSON format is unclear");
                    }

                    var others = jsonObject.Properties().Select(p => p.Name).Except(new string?[] { "kind", "dbType" }.OfType<string>()).ToArray();
                    if (others.Any())
                    {
                        throw new EtlUnknownPropertiesException("column", others, new[] { "kind", "dbType" }.Except(jsonObject.Properties().Select(p => p.Name)));
                    }

                    // kind must be a JSON string, and any other token type is reported as a wrong
                    // type.
                    if (kind is not JValue stringKind || stringKind.Type != JTokenType.String)
                    {
                        throw new EtlWrongPropertyTypeException("column", "kind", kind.Type, JTokenType.String);
                    }
                    // Matching ignores case. An unknown name fails with a message that lists every
                    // member name in lower case.
                    if (!Enum.TryParse<AutoColumnMappingKind>(stringKind.Value<string>(), true, out var autoColumnMappingKind))
                    {
                        throw new EtlSerializationException("Problem with mapping of column 'kind'", "Property 'kind' has the unknown value '" + stringKind.Value<string>() + "', expected one of: " + string.Join(", ", Enum.GetNames(typeof(AutoColumnMappingKind)).Select(c => c.ToLowerInvariant())));
                    }
                    return new AutoColumnMapping
                    {
                        DbType = ToStringNullableProperty(jsonObject["dbType"]),
                        Kind = autoColumnMappingKind,
                        TargetName = null
                    };
                }
                else if (fixedValue != null)
                {
                    // Fixed branch: a constant value, with only fixed and dbType allowed, so
                    // compactValue and fallback are refused.
                    if (sourceName != null)
                    {
                        throw new EtlSerializationException("Property 'sourceName' can't be defined together with 'fixed'", "The JSON format is unclear");
                    }
                    if (regexpValue != null)
                    {
                        throw new EtlSerializationException("Property 'regexp' can't be defined together with 'fixed'", "The JSON format is unclear");
                    }
                    if (sourceNames != null)
                    {
                        throw new EtlSerializationException("Property 'sourceNames' can't be defined together with 'fixed'", "The JSON format is unclear");
                    }
                    if (aggregation != null)
                    {
                        throw new EtlSerializationException("Property 'aggregation' can't be defined together with 'fixed'", "The JSON format is unclear");
                    }
                    if (kind != null)
                    {
                        throw new EtlSerializationException("Property 'kind' can't be defined together with 'fixed'", "The JSON format is unclear");
                    }
                    if (transform != null)
                    {
                        throw new EtlSerializationException("Property 'transform' can't be defined together with 'fixed'", "The JSON format is unclear");
                    }
                    if (caseList != null)
                    {
                        throw new EtlSerializationException("Property 'cases' can't be defined together with 'fixed'", "The JSON format is unclear");
                    }
                    if (sqlValue != null)
                    {
                        throw new EtlSerializationException("Property 'sql' can't be defined together with 'fixed'", "The JSON format is unclear");
                    }
                    if (compactValue != null)
                    {
                        throw new EtlSerializationException("Property 'compactValue' can't be defined together with 'fixed'", "The JSON format is unclear");
                    }

                    var others = jsonObject.Properties().Select(p => p.Name).Except(new string?[] { "fixed", "dbType" }.OfType<string>()).ToArray();
                    if (others.Any())
                    {
                        throw new EtlUnknownPropertiesException("column", others, new[] { "fixed", "dbType" }.Except(jsonObject.Properties().Select(p => p.Name)));
                    }

                    // Strings, numbers, bools and null are accepted, but objects and arrays are
                    // not. Example: "fixed": 5 stores the parser's boxed integer, and "fixed":
                    // null stores null.
                    if (fixedValue is not JValue fixedValueAsValue)
                    {
                        throw new EtlSerializationException("Property 'fixed' cannot be an object or array", "The JSON format is unclear, found " + fixedValue.Type);
                    }

                    return new FixedColumnMapping
                    {
                        DbType = ToStringNullableProperty(jsonObject["dbType"]),
                        Value = fixedValueAsValue.Value,
                        TargetName = null
                    };
                }
                else if (sqlValue != null)
                {
                    // SQL branch: besides sql it allows compactValue and dbType, and the
                    // unknown-key check refuses a fallback.
                    if (sourceName != null)
                    {
                        throw new EtlSerializationException("Property 'sql' can't be defined together with 'sourceName'", "The JSON format is unclear");
                    }
                    if (regexpValue != null)
                    {
                        throw new EtlSerializationException("Property 'regexp' can't be defined together with 'sql'", "The JSON format is unclear");
                    }
                    if (sourceNames != null)
                    {
                        throw new EtlSerializationException("Property 'sourceNames' can't be defined together with 'sql'", "The JSON format is unclear");
                    }
                    if (aggregation != null)
                    {
                        throw new EtlSerializationException("Property 'aggregation' can't be defined together with 'sql'", "The JSON format is unclear");
                    }
                    if (kind != null)
                    {
                        throw new EtlSerializationException("Property 'kind' can't be defined together with 'sql'", "The JSON format is unclear");
                    }
                    if (transform != null)
                    {
                        throw new EtlSerializationException("Property 'transform' can't be defined together with 'sql'", "The JSON format is unclear");
                    }
                    if (caseList != null)
                    {
                        throw new EtlSerializationException("Property 'cases' can't be defined together with 'sql'", "The JSON format is unclear");
                    }
                    if (fixedValue != null)
                    {
                        throw new EtlSerializationException("Property 'fixed' can't be defined together with 'sql'", "The JSON format is unclear");
                    }

                    var others = jsonObject.Properties().Select(p => p.Name).Except(new string?[] { "sql", "compactValue", "dbType" }.OfType<string>()).ToArray();
                    if (others.Any())
                    {
                        throw new EtlUnknownPropertiesException("column", others, new[] { "sql", "dbType" }.Except(jsonObject.Properties().Select(p => p.Name)));
                    }

                    // The property pattern needs a JValue of string type, so "sql": null selects
                    // this branch but fails here.
                    if (sqlValue is not JValue { Type: JTokenType.String })
                    {
                        throw new EtlWrongPropertyTypeException("column", "sql", sqlValue.Type, JTokenType.String);
                    }

                    return new SqlColumnMapping
                    {
                        DbType = ToStringNullableProperty(jsonObject["dbType"]),
                        TargetName = null,
                        SqlExpression = ((JValue)sqlValue).Value<string>(),
                        CompactValue = jsonObject["compactValue"]?.Value<bool>() ?? false
                    };
                }

                // Reached by objects with none of the nine routing keys, for example {},
                // {"dbType":"int"} or an object with only a fallback.
                throw new EtlSerializationException("Problem with mapping of column", "The column mapping defines none of the known mapping properties");
            }

            // Only tokens that are neither values nor objects reach this point, such as arrays.
            throw new EtlWrongPropertyTypeException("column", jsonToken.Type, JTokenType.String, JTokenType.Object);
        }

        /// <summary>
        /// Reads a fallback with the full Deserialize, so all of its rules and errors apply, then
        /// copies only the core fields into a new instance. DbType, CompactValue and any nested
        /// fallback are dropped, and only the simple copy passes a TargetName on.
        /// </summary>
        private IPrimitiveColumnMapping? DeserializeFallbackPrimitive(JToken? a)
        {
            // A missing fallback key gives null, which Serialize in turn leaves out.
            if (a is null)
                return null;
            var columnMapping = Deserialize(a);
            // The first matching type check wins. A ComplexColumnMapping, read from sourceNames or
            // aggregation, matches none of them and ends in the error below.
            if (columnMapping is AutoColumnMapping autoColumnMapping)
            {
                return new AutoColumnMapping
                {
                    Kind = autoColumnMapping.Kind
                };
            }
            else if (columnMapping is FixedColumnMapping fixedColumnMapping)
            {
                return new FixedColumnMapping
                {
                    Value = fixedColumnMapping.Value
                };
            }
            else if (columnMapping is SqlColumnMapping sqlColumnMapping)
            {
                return new SqlColumnMapping
                {
                    SqlExpression = sqlColumnMapping.SqlExpression
                };
            }
            else if (columnMapping is SimpleColumnMapping simpleColumnMapping)
            {
                // The source name and target name are handed to the constructor instead of being
                // set through properties.
                return new SimpleColumnMapping(simpleColumnMapping.SourceName, simpleColumnMapping.TargetName);
            }
            else if (columnMapping is RegexpColumnMapping regexpColumnMapping)
            {
                return new RegexpColumnMapping
                {
                    RegularExpression = regexpColumnMapping.RegularExpression,
                    SourceName = regexpColumnMapping.SourceName
                };
            }
            else if (columnMapping is TransformColumnMapping transformColumnMapping)
            {
                return new TransformColumnMapping
                {
                    SourceName = transformColumnMapping.SourceName,
                    Transform = transformColumnMapping.Transform
                };
            }
            else if (columnMapping is SwitchColumnMapping switchColumnMapping)
            {
                // The mapping is copied through its own Clone before Cases, SourceName and Default
                // are taken, while dbType, compactValue and fallback are not carried over.
                var clone = ((ICloneable<SwitchColumnMapping>)switchColumnMapping).Clone();
                return new SwitchColumnMapping
                {
                    Cases = clone.Cases,
                    SourceName = clone.SourceName,
                    Default = clone.Default
                };
            }
            // Example: a fallback of {"sourceNames":["a","b"]} parses as a complex mapping and is
            // refused here.
            throw new EtlSerializationException("Nested column mapping can't be of this type", "Only primitive column mappings can be used as fallback");
        }
    }
}
