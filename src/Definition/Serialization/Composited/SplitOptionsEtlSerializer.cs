/*
 * Converts split options to and from JSON. Serialize writes an object with a lowercase type name
 * and, if set, the separator. Deserialize accepts either a bare type-name string or an object. The
 * object's type value is parsed by recursing into the string branch, and a separator is read only
 * for ByString splits.
 */
using System;
using System.Linq;

using Newtonsoft.Json.Linq;
using Calsafen.ETL.Lib.Definition.Serialization.Exceptions;
using Calsafen.ETL.Lib.Definition.Serialization.Helpers;
using Calsafen.ETL.Lib.Definition.Steps.Splitting;

namespace Calsafen.ETL.Lib.Definition.Serialization.Composited;

public class SplitOptionsEtlSerializer : BaseEtlSerializer<SplitOptions>
{
    public override JToken Serialize(SplitOptions input)
    {
        if (input == null)
        {
            return null;
        }

        var obj = new JObject();
        if (input.Separator != null)
        {
            obj["separator"] = input.Separator;
        }
        
        // The "G" format gives the enum member name, so a ByString type is written as "bystring",
        // which the case-insensitive parse below reads back.
        obj["type"] = input.Type.ToString("G").ToLowerInvariant();

        
        return obj;
    }

    public override SplitOptions Deserialize(JToken jsonToken)
    {
        if (jsonToken == null)
        {
            return null;
        }

        switch (jsonToken)
        {
            case JValue jsonValue:
            {
                if (jsonValue.Type != JTokenType.String)
                {
                    throw new EtlWrongPropertyTypeException(nameof(SplitOptions), jsonToken.Type, JTokenType.String, JTokenType.Object);
                }
                
                // Parsing ignores case; on failure the message lists every SplitType name in
                // lowercase, followed by the rejected text.
                var parsed = Enum.TryParse(jsonValue.Value<string>(), true, out SplitType splitType);
                if (!parsed)
                {
                    throw new EtlSerializationException("Type", "Unparsable " + string.Join(", ", Enum.GetNames(typeof(SplitType)).Select(st => st.ToLowerInvariant())) + " " + jsonValue.Value<string>());
                }

                return new SplitOptions(splitType);

            }
            case JObject objToken:
            {
                JsonPropertiesAssertion.AllKnown(nameof(SplitOptions), objToken, "separator", "type");
                
                // A missing type property yields a null token, which the recursive call returns as
                // null, raising the error below.
                var typeToken = jsonToken["type"];
                var parsedSplitOptions = Deserialize(typeToken);
                if (parsedSplitOptions == null)
                {
                    throw new EtlSerializationException("Type", "cannot be null");
                }

                // For other split types a separator property passes the key check but is ignored;
                // for ByString a missing separator returns the options without setting Separator.
                if (parsedSplitOptions.Type == SplitType.ByString)
                {
                    var separatorToken = objToken["separator"];
                    if (separatorToken == null)
                    {
                        return parsedSplitOptions;
                    }

                    if (separatorToken.Type == JTokenType.String)
                    {
                        parsedSplitOptions.Separator = separatorToken.Value<string>();
                        return parsedSplitOptions;
                    }

                    throw new EtlWrongPropertyTypeException(nameof(SplitOptions), "separator", separatorToken.Type, new[] { JTokenType.String });
                }

                return parsedSplitOptions;
            }
        }


        // Arrays and other tokens that are neither values nor objects end here.
        throw new EtlWrongPropertyTypeException(nameof(SplitOptions), jsonToken.Type, JTokenType.String, JTokenType.Object);
    }
}
