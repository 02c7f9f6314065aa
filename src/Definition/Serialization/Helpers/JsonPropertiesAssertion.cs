/*
 * Reads and checks typed properties of a Newtonsoft JObject while a definition is parsed, and
 * turns each problem into one of the ETL serialization exceptions. Each property check looks the
 * name up and then applies the nullable rule to a missing property. It then compares the token
 * type with what is accepted and returns the value, except for the checks that only validate.
 * AllKnown checks the set of property names instead, and rejects any name outside the supported
 * list. Its error suggests the supported names that were not used.
 */
using Calsafen.ETL.Lib.Definition.Serialization.Exceptions;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calsafen.ETL.Lib.Definition.Serialization.Helpers
{
    public static class JsonPropertiesAssertion
    {
        #region Property assertion

        /// <summary>
        /// A missing property with nullable set returns 0, which callers cannot tell apart from an
        /// explicit 0. An explicit JSON null is a token of type Null rather than missing, so it
        /// fails the type check even when nullable is set. 1.0 is also rejected, because its token
        /// type is Float.
        /// </summary>
        public static int IsInt(string verifiedObject, JObject jsonObject, string propertyName, bool nullable = false)
        {
            var property = jsonObject[propertyName];

            if (property is null)
                if (nullable)
                    return 0;
                else
                    throw new EtlMissingPropertyException(verifiedObject, propertyName);

            if (property.Type != JTokenType.Integer)
                throw new EtlWrongPropertyTypeException(verifiedObject, propertyName, property.Type, JTokenType.Integer);

            return property.Value<int>();
        }

        /// <summary>
        /// The token must be a JSON string that Guid.TryParse accepts, which includes the
        /// hyphenated and braced layouts. Text that does not parse raises the format exception with
        /// that raw text attached.
        /// </summary>
        public static Guid? IsGuid(string verifiedObject, JObject jsonObject, string propertyName, bool nullable = false)
        {
            var property = jsonObject[propertyName];

            if (property is null)
                if (nullable)
                    return null;
                else
                    throw new EtlMissingPropertyException(verifiedObject, propertyName);

            if (property.Type != JTokenType.String)
                throw new EtlWrongPropertyTypeException(verifiedObject, propertyName, property.Type, JTokenType.String);

            if (Guid.TryParse(property.Value<string>(), out var result))
                return result;
            throw new EtlWrongPropertyFormatException(verifiedObject, propertyName, property.Value<string>(), "Invalid GUID:" + property.Value<string>());
        }

        /// <summary>
        /// This checks presence only: an explicit JSON null counts as defined here.
        /// </summary>
        public static void IsDefined(string verifiedObject, JObject jsonObject, string propertyName)
        {
            if (jsonObject[propertyName] is null)
                throw new EtlMissingPropertyException(verifiedObject, propertyName);
        }

        /// <summary>
        /// Reads the text <paramref name="propertyName"/>; with <paramref name="noNone"/> a missing
        /// value fails, otherwise it reads as null.
        /// </summary>
        public static string? IsString(string propertyName, JObject jsonObject, bool noNone)
            => IsString(propertyName, jsonObject, propertyName, !noNone);

        /// <summary>
        /// verifiedObject names the enclosing object in the error, and propertyName is the key
        /// looked up; the three-argument overload passes the property name for both.
        /// </summary>
        public static string? IsString(string verifiedObject, JObject jsonObject, string propertyName, bool nullable = false)
        {
            var property = jsonObject[propertyName];

            if (property is null)
                if (nullable)
                    return null;
                else
                    throw new EtlMissingPropertyException(verifiedObject, propertyName);

            if (property.Type != JTokenType.String)
                throw new EtlWrongPropertyTypeException(verifiedObject, propertyName, property.Type, JTokenType.String);

            return property.Value<string>();
        }

        /// <summary>
        /// This only validates and returns nothing, so the caller reads the token again to tell the
        /// two shapes apart. The error lists the accepted types as "array or string".
        /// </summary>
        public static void IsArrayOrString(string verifiedObject, JObject jsonObject, string propertyName, bool nullable = false)
        {
            var property = jsonObject[propertyName];

            if (property is null)
                if (nullable)
                    return;
                else
                    throw new EtlMissingPropertyException(verifiedObject, propertyName);

            if (property.Type != JTokenType.String && property.Type != JTokenType.Array)
                throw new EtlWrongPropertyTypeException(verifiedObject, propertyName, property.Type, JTokenType.Array, JTokenType.String);
        }

        /// <summary>
        /// Like IsArrayOrString, but it accepts an object or a string and returns nothing.
        /// </summary>
        public static void IsObjectOrString(string verifiedObject, JObject jsonObject, string propertyName, bool nullable = false)
        {
            var property = jsonObject[propertyName];

            if (property is null)
                if (nullable)
                    return;
                else
                    throw new EtlMissingPropertyException(verifiedObject, propertyName);

            if (property.Type != JTokenType.String && property.Type != JTokenType.Object)
                throw new EtlWrongPropertyTypeException(verifiedObject, propertyName, property.Type, JTokenType.Object, JTokenType.String);
        }

        /// <summary>
        /// With nullable set, a missing flag reads as false.
        /// </summary>
        /// <summary>
        /// Reads the flag <paramref name="propertyName"/>; a missing flag reads as
        /// <paramref name="defaultValue"/>.
        /// </summary>
        public static bool IsBool(string propertyName, JObject jsonObject, bool defaultValue)
            => jsonObject[propertyName] is null ? defaultValue : IsBool(propertyName, jsonObject, propertyName);

        /// <summary>
        /// A missing flag with nullable set reads as false. The defaultValue overload checks
        /// presence first, so it only reaches this method for a flag that is present, which must be
        /// a JSON boolean.
        /// </summary>
        public static bool IsBool(string verifiedObject, JObject jsonObject, string propertyName, bool nullable = false)
        {
            var property = jsonObject[propertyName];

            if (property is null)
                if (nullable)
                    return false;
                else
                    throw new EtlMissingPropertyException(verifiedObject, propertyName);

            if (property.Type != JTokenType.Boolean)
                throw new EtlWrongPropertyTypeException(verifiedObject, propertyName, property.Type, JTokenType.Boolean);

            return property.Value<bool>();
        }

        /// <summary>
        /// Unlike the other checks, nullable has no default here. The type test is a pattern match
        /// on JObject, so the object itself is returned for the caller to keep parsing.
        /// </summary>
        public static JObject? IsObject(string verifiedObject, JObject jsonObject, string propertyName, bool nullable)
        {
            var property = jsonObject[propertyName];

            if (property is null)
                if (nullable)
                    return null;
                else
                    throw new EtlMissingPropertyException(verifiedObject, propertyName);

            if (property is JObject jObject)
                return jObject;

            throw new EtlWrongPropertyTypeException(verifiedObject, propertyName, property.Type, JTokenType.Object);
        }

        /// <summary>
        /// A matching array is returned as the live JArray from the document rather than a copy.
        /// </summary>
        public static JArray? IsArray(string verifiedObject, JObject jsonObject, string propertyName, bool nullable = false)
        {
            var property = jsonObject[propertyName];

            if (property is null)
                if (nullable)
                    return null;
                else
                    throw new EtlMissingPropertyException(verifiedObject, propertyName);

            if (property is JArray jArray)
                return jArray;

            throw new EtlWrongPropertyTypeException(verifiedObject, propertyName, property.Type, JTokenType.Array);
        }

        #endregion

        #region Known properties

        /// <summary>
        /// Each of the four overloads reduces its input to a sequence of names and funnels into the
        /// last overload.
        /// </summary>
        public static void AllKnown(string verifiedObject, JObject jsonObject, IEnumerable<string> supportedProperties)
            => AllKnown(verifiedObject, jsonObject.Properties().Select(p => p.Name), supportedProperties);

        public static void AllKnown(string verifiedObject, JObject jsonObject, params string[] supportedProperties)
            => AllKnown(verifiedObject, jsonObject.Properties().Select(p => p.Name), supportedProperties);

        public static void AllKnown(string verifiedObject, IEnumerable<JProperty> jsonProperties, IEnumerable<string> supportedProperties)
            => AllKnown(verifiedObject, jsonProperties.Select(p => p.Name), supportedProperties);

        public static void AllKnown(string verifiedObject, IEnumerable<JProperty> jsonProperties, params string[] supportedProperties)
            => AllKnown(verifiedObject, jsonProperties.Select(p => p.Name), supportedProperties);

        /// <summary>
        /// Except works as a set difference with ordinal string equality, so duplicate names
        /// collapse and case matters. Example: actual {id, nmae} against supported {id, name, type}
        /// gives unknown [nmae]. The suggestions are every supported name that is absent, here
        /// [name, type], and they are not ranked by similarity.
        /// </summary>
        public static void AllKnown(string verifiedObject, IEnumerable<string> actualProperties, IEnumerable<string> supportedProperties)
        {
            var unsupportedProps = actualProperties.Except(supportedProperties).ToArray();
            if (unsupportedProps.Any())
            {
                var notUsedProps = supportedProperties.Except(actualProperties);
                throw new EtlUnknownPropertiesException(verifiedObject, unsupportedProps, notUsedProps);
            }
        }

        #endregion

    }
}
