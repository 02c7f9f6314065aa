/*
 * Converts Source definitions to and from JSON. Serialize always writes an object keyed by the
 * concrete source kind, while Deserialize also accepts a bare string (a table name, or a wildcard
 * if it contains '*') or a bare integer (a parent step id). The object form is checked for
 * exclusive keys and unknown properties. Its single key's value is then passed back through
 * Deserialize's scalar branch, and IsRequired is applied afterwards.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Calsafen.ETL.Lib.Definition.Serialization.Exceptions;
using Calsafen.ETL.Lib.Definition.Serialization.Helpers;
using Calsafen.ETL.Lib.Definition.Source;

namespace Calsafen.ETL.Lib.Definition.Serialization.Composited;

public class SourceEtlSerializer : BaseEtlSerializer<Source.Source>
{
    public override JToken Serialize(Source.Source input)
    {
        if (input == null)
        {
            return null;
        }

        var obj = new JObject();

        switch (input)
        {
            case TableSource sourceTable:
                obj[nameof(TableSource.TableName)] = sourceTable.TableName;
                break;

            case StepSource sourceStep:
                obj[nameof(StepSource.ParentStepId)] = sourceStep.ParentStepId;
                break;
            case TablesSource sourceTableScan:
                // A table name holding an asterisk reads back as a wildcard source.
                obj[nameof(TableSource.TableName)] = sourceTableScan.Wildcard;
                break;
            default:
                throw new NotSupportedException("Unknown Source: " + input.GetType().Name + " to serialize to JSON");
        }

        // IsRequired is written only when true; on reading, an absent property falls back to
        // Source.IsRequiredDefault.
        if (input.IsRequired)
        {
            obj[nameof(input.IsRequired)] = input.IsRequired;
        }
        


        return obj;
    }

    public override Source.Source Deserialize(JToken jsonToken)
    {
        if (jsonToken == null)
        {
            return null;
        }

        switch (jsonToken)
        {
            case JValue valueToken:
            {
                // A string holding '*' anywhere, e.g. "orders_*", becomes a TablesSource; any
                // other string, including an empty one, becomes a TableSource.
                if (valueToken.Type == JTokenType.String)
                {
                    var tableNameWild = valueToken.Value<string>();
                    if (tableNameWild.Contains('*'))
                    {
                        return new TablesSource(tableNameWild);
                    }

                    return new TableSource(tableNameWild);
                }

                if (valueToken.Type == JTokenType.Integer)
                {
                    var parentStepId = valueToken.Value<int>();
                    return new StepSource(parentStepId);
                }

                // Other scalar kinds, such as booleans or floats, are rejected here.
                throw new EtlWrongPropertyTypeException(nameof(Source.Source), jsonToken.Type, JTokenType.String, JTokenType.Integer);
            }
            case JObject objToken:
            {
                var isRequired = JsonPropertiesAssertion.IsBool(nameof(Source.Source.IsRequired), objToken, defaultValue: Source.Source.IsRequiredDefault);
                var sourceTabelToken = objToken[nameof(TableSource.TableName)];
                var sourceStepToken = objToken[nameof(StepSource.ParentStepId)];
                
                
                // Exactly one of TableName and ParentStepId must be present; these two checks
                // reject objects with both keys and objects with neither.
                if (sourceStepToken != null && sourceTabelToken != null)
                {
                    throw new EtlSerializationException("Loader", $"{nameof(Source.TableSource.TableName)} and {nameof(Source.StepSource.ParentStepId)} can not appear at once");
                }

                if (sourceStepToken == null && sourceTabelToken == null)
                {
                    throw new EtlSerializationException("Loader", $"{nameof(Source.TableSource.TableName)} or {nameof(Source.StepSource.ParentStepId)} must be there bot not both");
                }

                if (sourceTabelToken != null)
                {
                    // Besides TableName, only IsRequired may appear; the exception also gets the
                    // allowed names the object lacks, e.g. {"TableName":"a","Foo":1} reports Foo
                    // as unknown and IsRequired as missing.
                    var unknown = objToken.Properties().Select(p => p.Name).Except(new[] { nameof(TableSource.TableName), nameof(Source.Source.IsRequired) }).ToArray();
                    if (unknown.Any())
                    {
                        throw new EtlUnknownPropertiesException(nameof(TableSource), unknown, new[] { nameof(TableSource.TableName), nameof(Source.Source.IsRequired) }.Except(objToken.Properties().Select(p => p.Name)));
                    }

                    // Recursing on the property value reuses the scalar branch, so a TableName
                    // containing '*' still yields a TablesSource; IsRequired is set on the result
                    // afterwards because the scalar forms carry none.
                    var source = Deserialize(sourceTabelToken);
                    source.IsRequired = isRequired;
                    return source;
                }
                
                // Reaching here means only ParentStepId is present; the same unknown-property
                // check applies, with ParentStepId in place of TableName.
                var unknown2 = objToken.Properties().Select(p => p.Name).Except(new[] { nameof(StepSource.ParentStepId), nameof(Source.Source.IsRequired) }).ToArray();
                if (unknown2.Any())
                {
                    throw new EtlUnknownPropertiesException(nameof(Source.StepSource), unknown2, new[] { nameof(StepSource.ParentStepId), nameof(Source.Source.IsRequired) }.Except(objToken.Properties().Select(p => p.Name)));
                }
                
                var source2 = Deserialize(sourceStepToken);
                source2.IsRequired = isRequired;
                return source2;
            }
            default:
            {
                throw new EtlWrongPropertyTypeException(nameof(Source.Source), jsonToken.Type, JTokenType.String, JTokenType.Object, JTokenType.Integer);
            }
        }
    }
}
