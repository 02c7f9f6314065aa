/*
 * Converts a table target to and from JSON, treating an empty or absent table name as no target.
 * Serialize emits an object with TableName only when it is non-null, and Deserialize reads back
 * either that object or a bare table-name string.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Calsafen.ETL.Lib.Definition.Serialization.Exceptions;
using Calsafen.ETL.Lib.Definition.Serialization.Helpers;
using Calsafen.ETL.Lib.Definition.Target;

namespace Calsafen.ETL.Lib.Definition.Serialization.Composited;

public class TableTargetSerializer : BaseEtlSerializer<TableTarget>
{
    public override JToken Serialize(TableTarget input)
    {
        if (input == null)
        {
            return null;
        }
        
        var obj = new JObject();

        if (input.TableName != null)
        {
            obj[nameof(TableTarget.TableName)] = input.TableName;
        }

        return obj;
    }

    public override TableTarget Deserialize(JToken jsonToken)
    {
        if (jsonToken == null)
        {
            return null;
        }

        switch (jsonToken)
        {
            case JValue valueToken:
            {
                if (valueToken.Type == JTokenType.String)
                {
                    var tableName = valueToken.Value<string>();
                    // An empty string means no target, so null is returned rather than a target
                    // with an empty name.
                    if (string.IsNullOrEmpty(tableName))
                    {
                        return null;
                    }
                    // The string is returned directly, relying on an implicit conversion from
                    // string to TableTarget.
                    return valueToken.Value<string>();
                }

                // Non-string values, such as numbers, fall through to the exception after the
                // switch.
                break;
            }
            case JObject objToken:
            {
                // An empty object, which Serialize produces for a null TableName, reads back as
                // null.
                if (objToken.Properties().Count() == 0)
                {
                    return null;
                }

                JsonPropertiesAssertion.AllKnown("LoadTable Options", objToken, nameof(TableTarget.TableName));
                
                return new TableTarget(JsonPropertiesAssertion.IsString(nameof(TableTarget.TableName), objToken,noNone:false));
            }
        }


        throw new EtlWrongPropertyTypeException(nameof(TableTarget), jsonToken.Type, JTokenType.String, JTokenType.Object);
    }
}
