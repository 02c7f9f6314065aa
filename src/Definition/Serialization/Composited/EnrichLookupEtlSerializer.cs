/*
 * Converts enrich lookup definitions to and from JSON, delegating the "in" sources to the injected
 * source serializer and "column" to the injected column mapping serializer. The key has its own
 * public pair of methods, which read either a string shorthand or an object with "primary" and
 * "foreign". On the way in, "in" may be a single source or an array, and only primitive column
 * mappings are accepted.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Calsafen.ETL.Lib.Definition.Serialization.Exceptions;
using Calsafen.ETL.Lib.Definition.Serialization.Helpers;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps.Enrich;
using Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns;

namespace Calsafen.ETL.Lib.Definition.Serialization.Composited;

public class EnrichLookupEtlSerializer : BaseEtlSerializer<EnrichLookup> {
    readonly ColumnMappingEtlSerializer _columnMappingSerializer;
    readonly SourceEtlSerializer _sourceSerializer;

    public EnrichLookupEtlSerializer(ColumnMappingEtlSerializer columnMappingSerializer, SourceEtlSerializer sourceSerializer) {
        _columnMappingSerializer = columnMappingSerializer;
        _sourceSerializer = sourceSerializer;
    }

    public override JToken? Serialize(EnrichLookup input) {
        if (input == null) {
            return null;
        }
        
        var jsonObject = new JObject();
        // Only the first source that serializes to non-null is written, as a single value rather
        // than an array, so a lookup with several sources is written with one.
        foreach (var source in input.In ?? Enumerable.Empty<Source.Source>()) {
            var serializedSourceInput = _sourceSerializer.Serialize(source);
            if (serializedSourceInput != null) {
                jsonObject["in"] = serializedSourceInput;
                break;
            }
        }

        var serializedKey = SerializeKey(input.Key);
        if (serializedKey != null) {
            jsonObject["key"] = serializedKey;
        }
        var serializedColumn = _columnMappingSerializer.Serialize(input.Column);
        if (serializedColumn != null) {
            jsonObject["column"] = serializedColumn;
        }

        // A null or empty separator is left out of the output entirely.
        if (!string.IsNullOrEmpty(input.CellValueSeparator)) {
            jsonObject["cellValueSeparator"] = input.CellValueSeparator;
        }

        return jsonObject;
    }

    public JToken SerializeKey(EnrichKey input) {
        if (input == null) {
            return null;
        }

        // Keys are always written in object form, never as the string shorthand that
        // DeserializeKey also reads.
        return new JObject { ["primary"] = input.Primary, ["foreign"] = input.Foreign };
    }

    public EnrichKey DeserializeKey(JToken jsonToken) {
        if (jsonToken == null) {
            return null;
        }

        // String shorthand: the single value is handed to the one-argument EnrichKey constructor.
        if (jsonToken is JValue jsonPrimitive) {
            if (jsonPrimitive.Type != JTokenType.String) {
                throw new EtlWrongPropertyTypeException("Wrong 'Key' property type", jsonPrimitive.Type, JTokenType.String);
            }

            return new EnrichKey(jsonPrimitive.Value<string>());
        }

        if (jsonToken is JObject jsonObject) {
            // Only "primary" and "foreign" may appear. The exception also receives the allowed
            // names that are absent, computed the same way as in the deduplication serializer.
            var unknownProperties = jsonObject.Properties()
                .Where(p => p.Name != "primary" && p.Name != "foreign")
                .Select(p => p.Name).ToArray();
            if (unknownProperties.Any()) {
                throw new EtlUnknownPropertiesException("Unknown properties found", unknownProperties, new[] { "primary", "foreign" }.Except(jsonObject.Properties().Select(p => p.Name)));
            }

            var primary = JsonPropertiesAssertion.IsString("Wrong 'Key' property type", jsonObject, "primary", false);
            var foreign = JsonPropertiesAssertion.IsString("Wrong 'Key' property type", jsonObject, "foreign", false);

            return new EnrichKey(primary, foreign);
        }

        throw new EtlWrongPropertyTypeException("Expected object or string type for key", jsonToken.Type, JTokenType.String, JTokenType.Object);
    }

    public override EnrichLookup Deserialize(JToken jsonToken) {
        if (jsonToken == null) {
            return null;
        }

        if (jsonToken is not JObject json) {
            throw new EtlWrongPropertyTypeException("Wrong 'Enrich' step property type", jsonToken.Type, JTokenType.Object);
        }

        // Checks the property names against these four before any values are read.
        JsonPropertiesAssertion.AllKnown("Enrich lookup properties", json, new[] { "in", "key", "column", "cellValueSeparator" });

        var jsonIn = json["in"];
        var jsonCellValueSeparator = json["cellValueSeparator"];
        // The separator is optional, but when it is present it must be a string.
        if (jsonCellValueSeparator != null && jsonCellValueSeparator.Type != JTokenType.String) {
            throw new EtlWrongPropertyTypeException("Wrong 'cellValueSeparator' property type", "cellValueSeparator", jsonCellValueSeparator.Type, JTokenType.String);
        }

        // Both column and key are parsed before the column type is checked, so errors in either
        // surface before the unsupported-mapping error.
        var column = _columnMappingSerializer.Deserialize(json["column"]);
        var enrichKey = DeserializeKey(json["key"]);

        if (column is IPrimitiveColumnMapping primitiveColumnMapping) {
            // Without "in", the result holds only the column and separator, and a parsed key is
            // not carried over.
            if (jsonIn == null) {
                return new EnrichLookup {
                    Column = primitiveColumnMapping,
                    CellValueSeparator = jsonCellValueSeparator?.Value<string>()
                };
            }

            Source.Source[] sources;
            // An array deserializes element by element in order; any other token is treated as one
            // source and wrapped in a one-element array.
            if (jsonIn is JArray jsonArray) {
                sources = jsonArray.Select(x => _sourceSerializer.Deserialize(x)).ToArray();
            } else {
                sources = new[] { _sourceSerializer.Deserialize(jsonIn) };
            }

            return new EnrichLookup {
                Key = enrichKey,
                Column = primitiveColumnMapping,
                CellValueSeparator = jsonCellValueSeparator?.Value<string>(),
                In = sources
            };
        }

        throw new EtlSerializationException("Invalid Enrich step", "Column mapping type '" + column.GetType().Name + "' is not supported in Enrich step!");
    }
}
