/*
 * Describes a database column type as one immutable value: a DbType, the CLR Type that goes with
 * it, an int array of length or precision and scale, and a flag for an indexed column. Each
 * constructor fills in whichever of DbType and Type it was not given by mapping through
 * GetTypeFromDbType or GetDbTypeFromType. It then sets DbLength through
 * GetDbLengthDefaultFromDbType, which drops lengths for fixed-size types and supplies decimal
 * precision and scale. FromString turns text such as "nvarchar(50)|i" into a value by trying
 * DbType names, then SqlDbType names, then a set of aliases, and ToString writes the name and
 * lengths back in a form FromString reads again. The static StrictTypeParsing flag is shared by
 * all callers and decides whether an unrecognized type name throws or becomes String.
 */
namespace Calsafen.ETL.Lib.Types
{
    using System;
    using System.Data;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Wraps a SQL column data type.
    /// </summary>
    public readonly struct EtlColumnDataType
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EtlColumnDataType" /> struct.
        /// </summary>
        /// <param name="dbType">Type of the database.</param>
        public EtlColumnDataType(DbType dbType)
        {
            // Type is derived from dbType, so a DbType that GetTypeFromDbType has no case for (for
            // example Object) throws ArgumentOutOfRangeException here. With no lengths passed,
            // Decimal gets its default of 28 and 10 and every other type gets an empty DbLength.
            this.Type = GetTypeFromDbType(dbType);
            this.DbType = dbType;
            this.DbLength = GetDbLengthDefaultFromDbType(dbType);
            this.IsIndexed = false;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EtlColumnDataType" /> struct.
        /// </summary>
        /// <param name="dbType">Type of the database.</param>
        /// <param name="isIndexed">if we need index, else false</param>
        public EtlColumnDataType(DbType dbType, bool isIndexed)
        {
            // Same derivation as the single-argument constructor; only IsIndexed is taken from the
            // caller.
            this.Type = GetTypeFromDbType(dbType);
            this.DbType = dbType;
            this.DbLength = GetDbLengthDefaultFromDbType(dbType);
            this.IsIndexed = isIndexed;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EtlColumnDataType" /> struct.
        /// </summary>
        /// <param name="type">The type.</param>
        public EtlColumnDataType(Type type)
        {
            // Type drives everything: DbType comes from GetDbTypeFromType, where types it does not
            // list, including nullable forms such as int?, become String.
            this.Type = type;
            this.DbType = GetDbTypeFromType(type);
            // With no lengths, typeof(decimal) gets [28, 10] and typeof(string) gets an empty
            // array.
            this.DbLength = GetDbLengthDefaultFromType(type);
            this.IsIndexed = false;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EtlColumnDataType" /> struct.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="dbLength">Length of the database.</param>
        public EtlColumnDataType(Type type, params int[] dbLength)
        {
            // A call with no length arguments resolves to the (Type) overload instead, so this one
            // runs only when lengths are supplied.
            this.Type = type;
            this.DbType = GetDbTypeFromType(type);
            // Lengths pass through the DbType rules: new(typeof(string), 100) gives DbLength
            // [100], new(typeof(decimal), 12) gives [12, 10], and lengths given for a fixed-size
            // type such as int are dropped.
            this.DbLength = GetDbLengthDefaultFromType(type, dbLength);
            this.IsIndexed = false;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EtlColumnDataType" /> struct.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="dbType">Type of the database.</param>
        /// <param name="dbLength">Length of the database.</param>
        public EtlColumnDataType(Type type, DbType dbType, params int[] dbLength)
        {
            // Type and DbType are stored as given and never checked against each other, so Type
            // may differ from what GetTypeFromDbType returns for DbType; the explicit conversion
            // to Type and the MAX check in ToString then look at different types.
            this.Type = type;
            this.DbType = dbType;
            // Lengths follow the rules of dbType, not of type.
            this.DbLength = GetDbLengthDefaultFromDbType(dbType, dbLength);
            this.IsIndexed = false;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EtlColumnDataType" /> struct.
        /// </summary>
        /// <param name="dbType">Type of the database.</param>
        /// <param name="isIndexed">if we need index, else false</param>
        /// <param name="dbLength">Length of the database.</param>
        public EtlColumnDataType(DbType dbType, bool isIndexed, params int[] dbLength)
        {
            // FromString builds its result through this overload whenever the text carries
            // parentheses, passing the parsed numbers and the indexed flag.
            this.Type = GetTypeFromDbType(dbType);
            this.DbType = dbType;
            this.DbLength = GetDbLengthDefaultFromDbType(dbType, dbLength);
            this.IsIndexed = isIndexed;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EtlColumnDataType" /> struct.
        /// </summary>
        /// <param name="dbType">Type of the database.</param>
        /// <param name="dbLength">Length of the database.</param>
        public EtlColumnDataType(DbType dbType, params int[] dbLength)
        {
            // Same as the overload with isIndexed, with IsIndexed left false.
            this.Type = GetTypeFromDbType(dbType);
            this.DbType = dbType;
            this.DbLength = GetDbLengthDefaultFromDbType(dbType, dbLength);
            this.IsIndexed = false;
        }

        /// <summary>
        /// Performs an explicit conversion from <see cref="Type"/> to <see cref="EtlColumnDataType"/>.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>EtlColumnDataType.</returns>
        public static explicit operator EtlColumnDataType(Type type)
        {
            // Goes through the (Type) constructor, so lengths take their defaults and IsIndexed is
            // false.
            return new(type);
        }

        /// <summary>
        /// Performs an explicit conversion from <see cref="string"/> to <see cref="EtlColumnDataType"/>.
        /// </summary>
        /// <param name="dbType">Type of the database.</param>
        /// <returns>EtlColumnDataType.</returns>
        public static explicit operator EtlColumnDataType(string dbType)
        {
            // Parses with FromString, so the same exceptions and the current StrictTypeParsing
            // setting apply.
            return FromString(dbType);
        }

        /// <summary>
        /// Performs an explicit conversion from <see cref="EtlColumnDataType"/> to <see cref="string"/>.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>The result of the conversion.</returns>
        public static explicit operator string(EtlColumnDataType type)
        {
            // Produces the ToString text; IsIndexed is not part of it, so reading that text back
            // with FromString yields a value that is not indexed.
            return type.ToString();
        }

        /// <summary>
        /// Performs an explicit conversion from <see cref="EtlColumnDataType"/> to <see cref="Type"/>.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>The result of the conversion.</returns>
        public static explicit operator Type(EtlColumnDataType type)
        {
            // Derives the result from DbType rather than returning the Type property, so a value
            // built from typeof(float) converts to double, because float maps to Single and Single
            // maps back to double.
            return GetTypeFromDbType(type.DbType);
        }

        /// <summary>
        /// Gets or sets a value indicating whether [strict type parsing].
        /// </summary>
        /// <value><c>true</c> if [strict type parsing]; otherwise, <c>false</c>.</value>
        public static bool StrictTypeParsing { get; set; } = true;

        /// <summary>
        /// Gets the type of the database.
        /// </summary>
        /// <value>The type of the database.</value>
        public DbType DbType { get; }

        /// <summary>
        /// Gets the length of the database. Used for strings and decimals.
        /// </summary>
        /// <value>The length of the database.</value>
        public int[] DbLength { get; }

        /// <summary>
        /// Gets a value indicating whether we need PERSISTED NOT NULL.
        /// </summary>
        /// <value><c>true</c> if this instance is indexed; otherwise, <c>false</c>.</value>
        public bool IsIndexed { get; }

        /// <summary>
        /// Gets the type.
        /// </summary>
        /// <value>The type.</value>
        public Type Type { get; }

        /// <summary>
        /// Converts a dbType string to an EtlColumnDataType
        /// </summary>
        /// <param name="sqlTypeDefinition">The sql type definition.</param>
        /// <returns>EtlColumnDataType.</returns>
        /// <exception cref="ArgumentOutOfRangeException">sqlTypeDefinition;null</exception>
        /// <exception cref="FormatException">unsupported type</exception>
        public static EtlColumnDataType FromString(
            string sqlTypeDefinition)
        {
            // Text after the first '|' carries flags and only the part before it is parsed as the
            // type; for "nvarchar(50)|i" typeLine is ["nvarchar(50)", "i"].
            string[] typeLine = sqlTypeDefinition?.Split('|');
            sqlTypeDefinition = typeLine?[0];

            // The pattern accepts a word name optionally followed by one number, two
            // comma-separated numbers or the word max in parentheses: group 1 is the name, groups
            // 2 and 3 the numbers, group 4 max. Spaces are allowed only around the comma, so
            // "decimal(18, 4)" matches but "nvarchar (50)" does not.
            Match match = Regex.Match(sqlTypeDefinition, @"^(\w+)(?:\((?:(\d+)(?:\s*,\s*(\d+))?|(max))\))?$", RegexOptions.IgnoreCase);
            // Text that fails the pattern skips all of this and reaches the FormatException at the
            // end.
            if (match.Success)
            {
                // its SqlDbType!, valid types to expect is: nvarchar(max)
                // https://docs.microsoft.com/en-us/dotnet/api/system.data.sqldbtype?redirectedfrom=MSDN&view=net-6.0
                if (!Enum.TryParse(match.Groups[1].Value, true, out DbType type))
                {
                    // Reached only when the name is not a DbType member, so names both enums
                    // share, such as Decimal or DateTime2, are already resolved as DbType;
                    // SqlDbType-only names such as NVarChar or BigInt are translated here to the
                    // closest DbType.
                    if (Enum.TryParse(match.Groups[1].Value, true, out SqlDbType sqlDbType))
                    {
                        // Several SQL types collapse onto one DbType: NVarChar, VarChar, NText and
                        // Text all become String, Money and SmallMoney become Currency, so
                        // ToString cannot reproduce the original SQL name.
                        switch (sqlDbType)
                        {
                            case SqlDbType.BigInt:
                                {
                                    type = DbType.Int64;
                                    break;
                                }

                            case SqlDbType.Binary:
                                {
                                    type = DbType.Binary;
                                    break;
                                }

                            case SqlDbType.Bit:
                                {
                                    type = DbType.Boolean;
                                    break;
                                }

                            case SqlDbType.Char:
                                {
                                    type = DbType.AnsiStringFixedLength;
                                    break;
                                }

                            case SqlDbType.DateTime:
                                {
                                    type = DbType.DateTime;
                                    break;
                                }

                            case SqlDbType.Decimal:
                                {
                                    type = DbType.Decimal;
                                    break;
                                }

                            case SqlDbType.Float:
                                {
                                    type = DbType.Double;
                                    break;
                                }

                            case SqlDbType.Image:
                                {
                                    type = DbType.Binary;
                                    break;
                                }

                            case SqlDbType.Int:
                                {
                                    type = DbType.Int32;
                                    break;
                                }

                            case SqlDbType.Money:
                                {
                                    type = DbType.Currency;
                                    break;
                                }

                            case SqlDbType.NChar:
                                {
                                    type = DbType.StringFixedLength;
                                    break;
                                }

                            case SqlDbType.NText:
                                {
                                    type = DbType.String;
                                    break;
                                }

                            case SqlDbType.NVarChar:
                                {
                                    type = DbType.String;
                                    break;
                                }

                            case SqlDbType.Real:
                                {
                                    type = DbType.Double;
                                    break;
                                }

                            case SqlDbType.UniqueIdentifier:
                                {
                                    type = DbType.Guid;
                                    break;
                                }

                            case SqlDbType.SmallDateTime:
                                {
                                    type = DbType.DateTime;
                                    break;
                                }

                            case SqlDbType.SmallInt:
                                {
                                    type = DbType.Int16;
                                    break;
                                }

                            case SqlDbType.SmallMoney:
                                {
                                    type = DbType.Currency;
                                    break;
                                }

                            case SqlDbType.Text:
                                {
                                    type = DbType.String;
                                    break;
                                }

                            case SqlDbType.Timestamp:
                                {
                                    type = DbType.Binary;
                                    break;
                                }

                            case SqlDbType.TinyInt:
                                {
                                    type = DbType.Byte;
                                    break;
                                }

                            case SqlDbType.VarBinary:
                                {
                                    type = DbType.Binary;
                                    break;
                                }

                            case SqlDbType.VarChar:
                                {
                                    type = DbType.String;
                                    break;
                                }

                            case SqlDbType.Variant:
                                {
                                    type = DbType.Object;
                                    break;
                                }

                            case SqlDbType.Xml:
                                {
                                    type = DbType.Xml;
                                    break;
                                }

                            case SqlDbType.Date:
                                {
                                    type = DbType.Date;
                                    break;
                                }

                            case SqlDbType.Time:
                                {
                                    type = DbType.Time;
                                    break;
                                }

                            case SqlDbType.DateTime2:
                                {
                                    type = DbType.DateTime2;
                                    break;
                                }

                            case SqlDbType.DateTimeOffset:
                                {
                                    type = DbType.DateTimeOffset;
                                    break;
                                }

                            // SqlDbType members with no case here, such as Structured or Udt,
                            // throw ArgumentOutOfRangeException regardless of StrictTypeParsing.
                            default:
                                {
                                    throw new ArgumentOutOfRangeException();
                                }
                        }
                    }
                    else
                    {
                        // Last resort for names neither enum knows, compared in lower case; for
                        // example "long" gives Int64 and "bool" gives Boolean.
                        switch (match.Groups[1].Value.ToLowerInvariant())
                        {
                            case "int32":
                            case "int":
                                {
                                    type = DbType.Int32;
                                    break;
                                }

                            case "int64":
                            case "long":
                                {
                                    type = DbType.Int64;
                                    break;
                                }

                            case "bool":
                            case "boolean":
                                {
                                    type = DbType.Boolean;
                                    break;
                                }

                            case "varchar":
                            case "string":
                                {
                                    type = DbType.String;
                                    break;
                                }

                            case "double":
                                {
                                    type = DbType.Double;
                                    break;
                                }

                            case "bytearray":
                            case "byte[]":
                            case "varbinary":
                                {
                                    type = DbType.Binary;
                                    break;
                                }

                            case "decimal":
                            case "money":
                                {
                                    type = DbType.Decimal;
                                    break;
                                }

                            case "binary":
                            case "image":
                                {
                                    type = DbType.Binary;
                                    break;
                                }

                            case "float":
                            case "real":
                                {
                                    type = DbType.Double;
                                    break;
                                }

                            default:
                                {
                                    // StrictTypeParsing is static, so changing it affects every
                                    // parse in the process; when it is false an unknown name such
                                    // as "foo" yields a String column instead of an exception.
                                    if (StrictTypeParsing)
                                    {
                                        throw new FormatException("unsupported type: " + sqlTypeDefinition);
                                    }

                                    type = DbType.String;
                                    break;
                                }
                        }
                    }
                }

                bool indexed = false;

                // The flag part counts as indexed when it contains a lowercase 'i' anywhere, so
                // "|xi" is indexed; Contains(char) compares ordinally, so "|I" leaves the column
                // unindexed.
                if (typeLine != null && typeLine.Length > 1 && typeLine[1].Contains('i'))
                {
                    indexed = true;
                }

                // Groups are checked from most to least specific: two numbers first, e.g.
                // "decimal(18,4)" gives DbLength [18, 4]. int.Parse throws OverflowException for a
                // digit run beyond the int range.
                if (match.Groups[3].Success)
                {
                    return new EtlColumnDataType(type, indexed, int.Parse(match.Groups[2].Value), int.Parse(match.Groups[3].Value));
                }

                if (match.Groups[2].Success)
                {
                    // "nvarchar(50)" gives DbLength [50]; for decimal a single number p becomes
                    // [p, 0] below 10 and [p, 10] otherwise.
                    return new EtlColumnDataType(type, indexed, int.Parse(match.Groups[2].Value));
                }

                if (match.Groups[4].Success)
                {
                    // "(max)" is stored as a length of 0, which ToString writes back as "(MAX)":
                    // "nvarchar(max)" becomes String with [0] and prints as "STRING(MAX)".
                    return new EtlColumnDataType(type, indexed, 0);
                }

                // Without parentheses the (DbType, bool) constructor passes no lengths, so
                // "decimal" gets [28, 10] and "int" an empty DbLength.
                return new EtlColumnDataType(type, indexed);
            }

            // Only a string that fails the pattern reaches this.
            throw new FormatException($"unsupported type");
        }

        /// <summary>
        /// Converts to symmetric string
        /// </summary>
        /// <returns>A <see cref="string" /> that represents this instance.</returns>
        public override string ToString()
        {
            // Two types are handled before the generic format so that they print without a length
            // list.
            switch (DbType)
            {
                // A decimal at the default precision 28 and scale 10 is written as plain
                // "DECIMAL", which FromString parses back to the same [28, 10].
                case DbType.Decimal when DbLength.Length == 2 && DbLength[0] == 28 && DbLength[1] == 10:
                    {
                        return DbType.ToString().ToUpperInvariant();
                    }

                // DateTime2 keeps its enum casing and prints no lengths; FromString still reads it
                // because its enum parse ignores case.
                case DbType.DateTime2:
                    {
                        return DbType.ToString();
                    }
            }

            // A non-empty length array is written in parentheses after the upper-cased DbType
            // name, e.g. [18, 4] on Decimal gives "DECIMAL(18,4)" and [100] on String gives
            // "STRING(100)".
            if (DbLength.Any())
            {
                // The MAX test uses the Type property, not DbType; a single length of 0 always
                // reads as MAX, and so does -1 when Type is int, since the cast to ulong wraps it
                // past int.MaxValue.
                if (DbLength.Length == 1 && IsMaxDbLengthForType(Type, (ulong)DbLength[0]))
                {
                    return DbType.ToString().ToUpperInvariant() + "(MAX)";
                }

                return DbType.ToString().ToUpperInvariant() + '(' + string.Join(",", DbLength.Select<int, string>(l => l.ToString())) + ')';
            }

            // Empty DbLength prints the bare name, e.g. "INT32" for Int32 or "STRING" for a string
            // with no length given.
            return DbType.ToString().ToUpperInvariant();
        }

        /// <summary>
        /// Gets the default data type for the type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>The corresponding <see cref="DbType" />.</returns>
        public static DbType GetDbTypeFromType(Type type)
        {
            // Compares by exact Type identity in a fixed order and returns at the first match;
            // DateTime maps to DateTime2 and float to Single.
            if (type == typeof(string))
            {
                return DbType.String;
            }

            if (type == typeof(long))
            {
                return DbType.Int64;
            }

            if (type == typeof(short))
            {
                return DbType.Int16;
            }

            if (type == typeof(int))
            {
                return DbType.Int32;
            }

            if (type == typeof(ulong))
            {
                return DbType.UInt64;
            }

            if (type == typeof(ushort))
            {
                return DbType.UInt16;
            }

            if (type == typeof(uint))
            {
                return DbType.UInt32;
            }

            if (type == typeof(byte))
            {
                return DbType.Byte;
            }

            if (type == typeof(Guid))
            {
                return DbType.Guid;
            }

            if (type == typeof(double))
            {
                return DbType.Double;
            }

            if (type == typeof(byte[]))
            {
                return DbType.Binary;
            }

            if (type == typeof(DateTime))
            {
                return DbType.DateTime2;
            }

            if (type == typeof(sbyte))
            {
                return DbType.SByte;
            }

            if (type == typeof(TimeSpan))
            {
                return DbType.Time;
            }

            if (type == typeof(bool))
            {
                return DbType.Boolean;
            }

            if (type == typeof(decimal))
            {
                return DbType.Decimal;
            }

            if (type == typeof(byte[]))
            {
                return DbType.Binary;
            }

            if (type == typeof(byte))
            {
                return DbType.Byte;
            }

            if (type == typeof(float))
            {
                return DbType.Single;
            }

            if (type == typeof(DateTimeOffset))
            {
                return DbType.DateTimeOffset;
            }

            // Anything not matched above, including object, char and nullable value types such as
            // int?, maps to String.
            return DbType.String;
        }

        /// <summary>
        /// Gets the default type for the database type.
        /// </summary>
        /// <param name="dbType">Type of the database.</param>
        /// <returns>The corresponding <see cref="Type" />.</returns>
        public static Type GetTypeFromDbType(DbType dbType)
        {
            // Maps each supported DbType to the CLR type that carries its values; the five
            // string-like DbTypes share typeof(string), and Currency, Decimal and VarNumeric share
            // typeof(decimal).
            switch (dbType)
            {
                case DbType.String:
                case DbType.AnsiString:
                case DbType.AnsiStringFixedLength:
                case DbType.StringFixedLength:
                case DbType.Xml:
                    {
                        return typeof(string);
                    }

                case DbType.Binary:
                    {
                        return typeof(byte[]);
                    }

                case DbType.Byte:
                    {
                        return typeof(byte);
                    }

                case DbType.Boolean:
                    {
                        return typeof(bool);
                    }

                case DbType.Currency:
                case DbType.Decimal:
                case DbType.VarNumeric:
                    {
                        return typeof(decimal);
                    }

                case DbType.Double:
                    {
                        return typeof(double);
                    }

                case DbType.Guid:
                    {
                        return typeof(Guid);
                    }

                case DbType.Int16:
                    {
                        return typeof(short);
                    }

                case DbType.Int32:
                    {
                        return typeof(int);
                    }

                case DbType.Int64:
                    {
                        return typeof(long);
                    }

                case DbType.SByte:
                    {
                        return typeof(sbyte);
                    }

                // Single maps to double, so typeof(float) goes to Single and comes back as
                // typeof(double).
                case DbType.Single:
                    {
                        return typeof(double);
                    }

                case DbType.UInt16:
                    {
                        return typeof(ushort);
                    }

                case DbType.UInt32:
                    {
                        return typeof(uint);
                    }

                case DbType.UInt64:
                    {
                        return typeof(ulong);
                    }

                // Date, DateTime and DateTime2 all map to DateTime, so the date-only and
                // time-of-day distinctions are not visible in Type.
                case DbType.Date:
                case DbType.DateTime:
                case DbType.DateTime2:
                    {
                        return typeof(DateTime);
                    }

                case DbType.Time:
                    {
                        return typeof(TimeSpan);
                    }

                case DbType.DateTimeOffset:
                    {
                        return typeof(DateTimeOffset);
                    }

                // Members without a case, such as Object, throw, and so does every constructor
                // that derives Type from such a DbType.
                default:
                    {
                        throw new ArgumentOutOfRangeException(nameof(dbType), dbType, "Sorry, Invalid Arguments, or still not implemented");
                    }
            }
        }

        /// <summary>
        /// Decides whether a single DbLength stands for an unlimited length by comparing it with
        /// limits of the given CLR type; ToString passes the int length cast to ulong.
        /// </summary>
        private static bool IsMaxDbLengthForType(Type type, ulong length)
        {
            // 0 is the marker FromString stores for "(max)", so it counts as MAX for every type.
            if (length == 0)
            {
                return true;
            }

            // For int any length of at least int.MaxValue counts; a negative int such as -1
            // becomes 18446744073709551615 in the ulong cast and so also counts.
            if (type == typeof(int))
            {
                return length >= int.MaxValue;
            }

            if (type == typeof(uint))
            {
                return length >= uint.MaxValue;
            }

            // A short column compares against ushort.MaxValue, so 65535 counts as MAX.
            if (type == typeof(short))
            {
                return length >= ushort.MaxValue;
            }

            // For long only exactly ulong.MaxValue counts, which is the value -1 becomes after the
            // cast.
            if (type == typeof(long))
            {
                return length == ulong.MaxValue;
            }

            // Every other type, string included, counts as MAX only through the 0 marker.
            return false;
        }

        /// <summary>
        /// Normalizes a length array for a DbType; dbLength is null when a constructor was called
        /// without lengths.
        /// </summary>
        private static int[] GetDbLengthDefaultFromDbType(DbType dbType, int[] dbLength = null)
        {
            switch (dbType)
            {
                case DbType.Byte:
                case DbType.Boolean:
                case DbType.Date:
                case DbType.DateTime:
                case DbType.Double:
                case DbType.Guid:
                case DbType.Int16:
                case DbType.Int32:
                case DbType.Int64:
                case DbType.SByte:
                case DbType.Single:
                case DbType.Time:
                case DbType.UInt16:
                case DbType.UInt32:
                case DbType.UInt64:
                case DbType.DateTime2:
                case DbType.DateTimeOffset:
                    // Fixed-size types discard any lengths given, so new(DbType.Int32, 10) still
                    // ends up with an empty DbLength.
                    return [];

                // Decimal fills in what is missing: null or an empty array gives precision 28 and
                // scale 10.
                case DbType.Decimal:
                    if (dbLength == null)
                    {
                        return new[] { 28, 10 };
                    }
                    else if (dbLength.Length == 0)
                    {
                        return new[] { 28, 10 };
                    }
                    else if (dbLength.Length == 1)
                    {
                        // One value p becomes [p, 0] when p is below 10 and [p, 10] otherwise, so
                        // scale never exceeds precision here: 5 gives [5, 0], 18 gives [18, 10].
                        return [dbLength[0], dbLength[0] < 10 ? 0 : 10];
                    }

                    // Two or more decimal values are kept exactly as given.
                    break;
            }

            // String, binary and any other type not listed keep the given array, or get an empty
            // one when none was passed.
            return dbLength ?? [];
        }

        /// <summary>
        /// Maps the CLR type to its DbType first so the DbType rules decide the lengths;
        /// typeof(decimal) with no lengths gets [28, 10].
        /// </summary>
        private static int[] GetDbLengthDefaultFromType(Type type, int[] dbLength = null)
        {
            return GetDbLengthDefaultFromDbType(GetDbTypeFromType(type), dbLength);
        }
    }
}
