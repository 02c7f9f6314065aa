/*
 * Converts deduplication strategies to and from JSON tokens, with null mapping to null in both
 * directions. Serialize writes an object holding the lower-cased "type", plus "column" for
 * column-based strategies. Deserialize accepts two shapes: a bare string naming a simple strategy,
 * or an object whose "type" decides which other properties are allowed. Any other token kind, an
 * unknown type name or a property outside the allowed set raises one of the Etl serialization
 * exceptions.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Calsafen.ETL.Lib.Definition.Serialization.Exceptions;
using Calsafen.ETL.Lib.Definition.Serialization.Helpers;
using Calsafen.ETL.Lib.Definition.Steps.Deduplicate.Strategies;

namespace Calsafen.ETL.Lib.Definition.Serialization.Composited;

public class DeduplicateStrategySerializer : BaseEtlSerializer<DeduplicationStrategy> {
    public override JToken Serialize(DeduplicationStrategy input) {
        if (input == null) {
            return null;
        }

        // The type name is written in lower case; reading parses case-insensitively, so
        // "maxvalue" and "MaxValue" both round-trip.
        var jsonObject = new JObject {
            ["type"] = input.Type.ToString().ToLowerInvariant()
        };

        // Only column-based strategies carry a column, so a simple strategy such as Random
        // serializes to just {"type":"random"}.
        if (input is ColumnDeduplicationStrategy columnStrategy) {
            jsonObject["column"] = columnStrategy.ColumnName;
        }

        return jsonObject;
    }

    public override DeduplicationStrategy Deserialize(JToken jsonToken) {
        if (jsonToken == null) {
            return null;
        }

        // String shorthand: for example "any" becomes a SimpleDeduplicationStrategy of type Any
        // with no further properties.
        if (jsonToken is JValue primitiveValue) {
            if (primitiveValue.Type != JTokenType.String) {
                throw new EtlWrongPropertyTypeException("Expected string value", primitiveValue.Type, JTokenType.String);
            }

            if (!Enum.TryParse<DeduplicationStrategyType>(primitiveValue.Value<string>(), true, out var valueOfType)) {
                throw new EtlSerializationException("Invalid deduplicate strategy type.",
                    "Invalid deduplicate strategy type: '" + primitiveValue.Value<string>() +
                    "'! Possible values are: " + string.Join(", ", Enum.GetNames(typeof(DeduplicationStrategyType))));
            }

            switch (valueOfType) {
                case DeduplicationStrategyType.None:
                case DeduplicationStrategyType.Random:
                case DeduplicationStrategyType.Any:
                case DeduplicationStrategyType.All:
                    return new SimpleDeduplicationStrategy(valueOfType);
                // These types need a column name, which a bare string cannot carry, so the
                // shorthand rejects them and only the object form can express them.
                case DeduplicationStrategyType.MaxValue:
                case DeduplicationStrategyType.MinValue:
                    throw new EtlSerializationException("Invalid deduplicate strategy type below v4.", "Below v4 this type is not a valid primitive type.");
                // Reached when the parsed value is none of the listed members, for instance a
                // numeric string that Enum.TryParse accepts but that matches no defined member.
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        if (jsonToken is JObject jsonObject) {
            var typeToken = jsonObject["type"];
            // A missing "type" is reported with JTokenType.None as the actual type, and a present
            // but non-string one with its real type.
            if (typeToken == null || typeToken.Type != JTokenType.String) {
                throw new EtlWrongPropertyTypeException("Expected string value", "type", jsonObject["type"]?.Type ?? JTokenType.None, JTokenType.String);
            }

            if (!Enum.TryParse<DeduplicationStrategyType>(typeToken.Value<string>(), true, out var typeOfType)) {
                throw new EtlSerializationException("Invalid deduplicate strategy type.",
                    "Invalid deduplicate strategy type: '" + typeToken.Value<string>() +
                    "'! Possible values are: " + string.Join(", ", Enum.GetNames(typeof(DeduplicationStrategyType))));
            }

            switch (typeOfType) {
                case DeduplicationStrategyType.None:
                case DeduplicationStrategyType.Random:
                case DeduplicationStrategyType.Any:
                case DeduplicationStrategyType.All:
                    // Simple types allow only the "type" property, so {"type":"all","column":"x"}
                    // is rejected.
                    if (jsonObject.Properties().Count() != 1) {
                        throw new EtlSerializationException("Wrong deduplicate strategy format", "The deduplication strategy format is incorrect");
                    }

                    return new SimpleDeduplicationStrategy(typeOfType);
                case DeduplicationStrategyType.MaxValue:
                case DeduplicationStrategyType.MinValue:
                    // Worked case: {"type":"maxvalue","col":"a"} gives unknown ["col"], and the
                    // expected-names argument becomes ["column"], the allowed names that are
                    // absent.
                    var unknownProperties = jsonObject.Properties()
                        .Where(p => p.Name != "type" && p.Name != "column")
                        .Select(p => p.Name).ToArray();
                    if (unknownProperties.Any()) {
                        throw new EtlUnknownPropertiesException("Unknown properties found", unknownProperties, new[] { "column", "type" }.Except(jsonObject.Properties().Select(p => p.Name)));
                    }

                    var columnNameToken = jsonObject["column"];
                    // After the unknown-property check, "column" is still required; when it is
                    // absent, the error reports Null as the actual type.
                    if (columnNameToken == null || columnNameToken.Type != JTokenType.String) {
                        throw new EtlWrongPropertyTypeException("Expected string value", "column", columnNameToken?.Type ?? JTokenType.Null, JTokenType.String);
                    }

                    return new ColumnDeduplicationStrategy(typeOfType, columnNameToken.Value<string>());
                default:
                    throw new EtlSerializationException("Wrong deduplicate strategy type", "Wrong deduplicate strategy type: " + typeOfType + ".");
            }
        }

        // Reached for token kinds that are neither a value nor an object, such as an array.
        throw new EtlWrongPropertyTypeException("Object or string expected", jsonToken.Type, JTokenType.String, JTokenType.Object);
    }
}
