/*
 * Defines the exceptions raised when a JSON definition cannot be read: a missing property, unknown
 * properties, a property of the wrong JSON token type, or a value in the wrong format. All of them
 * derive from FormatException through EtlSerializationException, which stores the name of the
 * object being parsed in Target. The unknown-properties and wrong-type exceptions build their
 * Message text on each read from the data they hold, and every such message starts with Target.
 * The missing-property and wrong-format exceptions pass a finished message to the base constructor
 * instead.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Calsafen.ETL.Lib.Definition.Serialization.Exceptions
{
    public partial class EtlSerializationException
        : FormatException
    {
        /// <summary>
        /// This constructor passes no message to FormatException, so subclasses that use it
        /// override Message and build the text from their own fields.
        /// </summary>
        public EtlSerializationException(string parsingTarget)
        {
            Target = parsingTarget;
        }
        
        public EtlSerializationException(string parsingTarget, string message)
            : base(message)
        {
            Target = parsingTarget;
        }

        /// <summary>
        /// Every message built in this file starts with this value, so it should read as a noun,
        /// such as the name of the definition being parsed.
        /// </summary>
        public string Target { get; private set; }
    }

    public class EtlMissingPropertyException
        : EtlSerializationException
    {
        /// <summary>
        /// For example, ("Job", "name") gives the message "Job is missing the required property
        /// 'name'."
        /// </summary>
        public EtlMissingPropertyException(string parsingTarget, string propertyName)
            : base(parsingTarget, $"{parsingTarget} is missing the required property '{propertyName}'.")
        {
            PropertyName = propertyName;
        }

        public string PropertyName { get; }
    }

    public class EtlUnknownPropertiesException
        : EtlSerializationException
    {
        /// <summary>
        /// Both sequences are copied into arrays here, so Message later reads a fixed snapshot; a
        /// null didYouMean becomes an empty array.
        /// </summary>
        public EtlUnknownPropertiesException(string target, IEnumerable<string> unknownProperties, IEnumerable<string>? didYouMean = null)
            : base(target)
        {
            UnknownPropertiesUnsupportedProperties = unknownProperties.ToArray();
            DidYouMean = didYouMean?.ToArray() ?? Array.Empty<string>();
        }

        public string[] UnknownPropertiesUnsupportedProperties { get; private set; }

        public string[] DidYouMean { get; private set; }

        /// <summary>
        /// Example: unknown ["x"] with suggestions ["name", "type"] gives "T contains unrecognized
        /// properties: x." followed by a new line and "'name' or 'type'?".
        /// </summary>
        public override string Message
        {
            get
            {
                var sb = new StringBuilder(Target);
                sb.Append(" contains unrecognized properties");
                switch (UnknownPropertiesUnsupportedProperties.Length)
                {
                    // With no unknown names, the text stops at "properties" and has no closing
                    // period.
                    case 0:
                        break;
                    case 1:
                        sb.Append(": " + UnknownPropertiesUnsupportedProperties[0] + ".");
                        break;
                    default:
                        // Two or more names go on their own line, quoted and comma-separated, with
                        // the last joined by " & ": ["a","b","c"] gives "'a', 'b' & 'c'" and then
                        // a line break.
                        sb.AppendLine();
                        for (int i = 0; i < UnknownPropertiesUnsupportedProperties.Length; i++)
                        {
                            if (i > 0)
                                sb.Append(i == UnknownPropertiesUnsupportedProperties.Length - 1 ? " & " : ", ");
                            sb.Append('\'');
                            sb.Append(UnknownPropertiesUnsupportedProperties[i]);
                            sb.Append('\'');
                        }
                        sb.AppendLine();
                        break;
                }
                
                switch (DidYouMean.Length)
                {
                    case 0:
                        break;
                    // A single suggestion is added unquoted on the same line; several go on a new
                    // line, quoted and joined like the unknown names but with " or ".
                    case 1:
                        sb.Append(" Did you mean: " + DidYouMean[0] + "?");
                        break;
                    default:
                        sb.AppendLine();
                        for (int i = 0; i < DidYouMean.Length; i++)
                        {
                            if (i > 0)
                                sb.Append(i == DidYouMean.Length - 1 ? " or " : ", ");
                            sb.Append('\'');
                            sb.Append(DidYouMean[i]);
                            sb.Append('\'');
                        }
                        sb.Append('?');
                        break;
                }
                return sb.ToString();
            }
        }
    }

    public class EtlWrongPropertyTypeException
        : EtlSerializationException
    {
        /// <summary>
        /// These fields are set once by the constructors; the second constructor never sets
        /// propertyName, so it stays null.
        /// </summary>
        private readonly string? propertyName;
        private readonly JTokenType[] expectedType;
        private readonly JTokenType actualType;
        
        public EtlWrongPropertyTypeException(string parsingTarget, string? propertyName, JTokenType actualType, params JTokenType[] acceptedTypes)
            : base(parsingTarget)
        {
            this.propertyName = propertyName;
            this.expectedType = acceptedTypes;
            this.actualType = actualType;
        }

        /// <summary>
        /// Use this overload when the offending token has no property name; Message then reads
        /// "contains property with invalid type." with no name in it.
        /// </summary>
        public EtlWrongPropertyTypeException(string parsingTarget, JTokenType actualType, params JTokenType[] acceptedTypes)
            : base(parsingTarget)
        {
            this.expectedType = acceptedTypes;
            this.actualType = actualType;
        }

        public string? PropertyName => propertyName;

        public JTokenType[] ExpectedType => expectedType;

        public JTokenType ActualType => actualType;

        public override string Message
        {
            get
            {
                // Example: target "Job", property "id", actual String, accepted Integer gives "Job
                // contains property 'id' with invalid type. Expected type is integer. Actual type
                // is string."
                var sb = new StringBuilder(Target);
                sb.Append(" contains property ");
                if (PropertyName is null)
                {
                    sb.Append("with invalid type.");
                }
                else
                {
                    sb.Append("'");
                    sb.Append(PropertyName);
                    sb.Append("' with invalid type.");
                }

                // With several accepted types they are comma-separated and the last is joined with
                // " or ": [Array, String, Object] gives "array, string or object".
                if (ExpectedType.Length == 1)
                {
                    sb.Append(" Expected type is ");
                    sb.Append(ExpectedType[0].ToString("g").ToLowerInvariant());
                }
                else
                {
                    sb.Append(" Expected one of types ");
                    for (int i = 0; i < ExpectedType.Length; i++)
                    {
                       if (i > 0)
                       {
                            if (i + 1 == ExpectedType.Length)
                            {
                                sb.Append(" or ");
                            }
                            else
                            {
                                sb.Append(", ");
                            }
                        }
                        sb.Append(ExpectedType[i].ToString("g").ToLowerInvariant());
                    }
                }
                sb.Append(". Actual type is ");
                sb.Append(LowerToString(actualType));
                sb.Append(".");
                return sb.ToString();
            }
        }

        /// <summary>
        /// Maps the common token types to fixed lowercase names; any other kind falls back to its
        /// enum name, lowercased with the current culture.
        /// </summary>
        private static string LowerToString(JTokenType type)
        {
            switch (type)
            {
                case JTokenType.None:
                    return "none";
                case JTokenType.Object:
                    return "object";
                case JTokenType.Array:
                    return "array";
                case JTokenType.Integer:
                    return "integer";
                case JTokenType.Float:
                    return "float";
                case JTokenType.String:
                    return "string";
                case JTokenType.Boolean:
                    return "boolean";
                case JTokenType.Null:
                    return "null";
                default:
                    return type.ToString("g").ToLower();
            }
        }
    }

    /// <summary>
    /// Carries the raw text that failed to parse next to the property name; the message is supplied
    /// whole by the caller, as IsGuid does with "Invalid GUID:" and the value.
    /// </summary>
    public class EtlWrongPropertyFormatException
        : EtlSerializationException
    {
        private readonly string propertyName;
        private readonly string actualValue;

        public EtlWrongPropertyFormatException(string parsingTarget, string propertyName, string actualValue, string message)
            : base(parsingTarget, message)
        {
            this.propertyName = propertyName;
            this.actualValue = actualValue;
        }

        public string PropertyName => propertyName;

        public string ActualValue => actualValue;
    }
}
