/*
 * Converts loosely typed field values into the CLR value that suits a target column type.
 * ChangeType picks a helper from the column's DbType. Each object overload returns values already
 * of its own type as they are and handles a few other types directly. Anything else is turned into
 * text, usually by this class's invariant ToString, and parsed again by the matching string
 * overload. String overloads try the invariant culture first, then the current culture, then the
 * type's TypeDescriptor converter, which throws if it too cannot read the text. Null input, and
 * usually empty text, yields the type's default value, and byte arrays are read with BitConverter.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Calsafen.ETL.Lib.Definition.DataTable;

namespace Calsafen.ETL.Lib.Types
{
    /// <summary>
    /// Static and stateless, so it is usable from any thread. Results for text can still depend on
    /// the current culture through the parsing fallbacks and through the plain value.ToString()
    /// calls.
    /// </summary>
    public static class EtlTypeConverter
    {
        /// <summary>
        /// Returns a boxed value, or null when the input is null. Several DbTypes share one CLR
        /// result type: for example, Date, DateTime and DateTime2 all produce a DateTime.
        /// </summary>
        public static object ChangeType(object value, EtlColumnDataType etlDataType)
        {
            if (value == null) { return null; }

            // Every member of DbType has a case here, so only a number outside the defined members
            // reaches the default throw.
            switch (etlDataType.DbType) {
                case DbType.AnsiString:
                case DbType.String:
                case DbType.AnsiStringFixedLength:
                case DbType.StringFixedLength:
                case DbType.Xml:
                    return ToString(value);
                case DbType.Binary:
                case DbType.Object:
                    return ToBytes(value);
                // A Byte column yields a boxed int, not a byte.
                case DbType.Byte:
                    return ToInt32(value);
                case DbType.Boolean:
                    return ToBool(value);
                // Currency and VarNumeric go through double arithmetic, not decimal.
                case DbType.Currency:
                case DbType.Double:
                case DbType.Single:
                case DbType.VarNumeric:
                    return ToDouble(value);
                case DbType.Time:
                    return ToTime(value);
                case DbType.Date:
                case DbType.DateTime:
                case DbType.DateTime2:
                    return ToDateTime(value);
                case DbType.Decimal:
                    return ToDecimal(value);
                case DbType.Guid:
                    return ToGuid(value);
                // SByte columns yield a boxed short.
                case DbType.Int16:
                case DbType.SByte:
                    return ToInt16(value);
                case DbType.Int32:
                    return ToInt32(value);
                case DbType.Int64:
                    return ToInt64(value);
                case DbType.UInt16:
                    return ToUInt16(value);
                case DbType.UInt32:
                    return ToUInt32(value);
                case DbType.UInt64:
                    return ToUInt64(value);
                case DbType.DateTimeOffset:
                    return ToDateTimeOffset(value);
                default:
                    // The message names the runtime type of the value together with the requested
                    // column type.
                    throw new NotSupportedException($"Type {value.GetType()} is not supported to {etlDataType}");
            }
        }

        /// <summary>
        /// Wraps the CLR type in an EtlColumnDataType and dispatches on the DbType that the wrapper
        /// exposes.
        /// </summary>
        public static object ChangeType(object value, Type type) => ChangeType(value, new EtlColumnDataType(type));

        public static object ChangeType(object value, EtlDataColumn column) => ChangeType(value, column.DataType);


        /// <summary>
        /// An empty string fails both TryParse calls and then reaches ConvertFromString, which
        /// returns default for empty text, so "" also gives DateTime.MinValue.
        /// </summary>
        public static DateTime ToDateTime(string value)
        {
            if (value == null) { return default; }

            // AdjustToUniversal only shifts text that carries a zone. "10:00+02:00" comes back as
            // 08:00 with Kind Utc, while text without a zone is left unchanged with Kind
            // Unspecified.
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime invariant)) {
                return invariant;
            } else if (DateTime.TryParse(value, out DateTime local)) {
                return local;
            } else {
                return ConvertFromString<DateTime>(value);
            }
        }


        /// <summary>
        /// Null and empty both give TimeSpan.Zero. Invariant parsing reads "1.02:03:04" as 1 day, 2
        /// h, 3 min, 4 s.
        /// </summary>
        public static TimeSpan ToTime(string value)
        {
            if (string.IsNullOrEmpty(value)) { return default; }

            if (TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out TimeSpan invariant)) {
                return invariant;
            } else if (TimeSpan.TryParse(value, out TimeSpan local)) {
                return local;
            } else {
                return ConvertFromString<TimeSpan>(value);
            }
        }


        /// <summary>
        /// The case order matters because each runtime type gets a different meaning. A long counts
        /// ticks, while other numbers are turned into text.
        /// </summary>
        public static TimeSpan ToTime(object value)
        {
            if (value == null) { return default; }

            switch (value) {
                case DateTime dateTime:
                    // Keeps only the time of day down to milliseconds; the date and any
                    // sub-millisecond ticks are dropped.
                    return new TimeSpan(0, dateTime.Hour, dateTime.Minute, dateTime.Second, dateTime.Millisecond);
                case string str:
                    return ToTime(str);
                case long ticks:
                    // Ticks are 100 ns units, so 10,000,000 gives one second.
                    return TimeSpan.FromTicks(ticks);
                case byte[] bytes:
                    // Reads the first eight bytes in the machine's byte order
                    // (BitConverter.IsLittleEndian); an array shorter than eight bytes throws.
                    return TimeSpan.FromTicks(BitConverter.ToInt64(bytes));
                default:
                    // An int is not a long, so it arrives here as text. For example, int 5 becomes
                    // "5", which TimeSpan parsing reads as 5 days, while long 5 gives 5 ticks.
                    return ToTime(value.ToString());
            }
        }


        /// <summary>
        /// Existing DateTime values are returned unchanged, Kind included.
        /// </summary>
        public static DateTime ToDateTime(object value)
        {
            if (value == null) { return default; }

            switch (value) {
                case DateTime dateTime:
                    return dateTime;
                case string str:
                    return ToDateTime(str);
                case long longer:
                    // Treats the long as a Windows file time and returns it as local time.
                    return DateTime.FromFileTime(longer);
                case TimeSpan time:
                    // The time span becomes the time of day on the DateTime.MinValue date.
                    return DateTime.MinValue.Add(time);
                case byte[] bytes:
                    // Mirrors ToBytes(DateTime), which writes ToFileTimeUtc. A DateTime stored as
                    // bytes therefore comes back with Kind Utc, unlike the long branch above,
                    // which returns local time.
                    return DateTime.FromFileTimeUtc(BitConverter.ToInt64(bytes));
                default:
                    return ToDateTime(value.ToString());
            }
        }


        /// <summary>
        /// Produces the canonical text that the numeric and boolean object overloads parse again,
        /// so these formats are invariant on purpose. Types without a case, such as byte, TimeSpan
        /// or DateTimeOffset, fall to value.ToString(), which may follow the current culture.
        /// </summary>
        public static string ToString(object value)
        {
            if (value == null) { return null; }

            switch (value) {
                case string str:
                    return str;
                case bool bol:
                    // Booleans become "1"/"0", which ToBool and the numeric parsers read back as
                    // true/false or 1/0.
                    return bol ? "1" : "0";
                case Guid guid:
                    // Standard hyphenated form in upper case.
                    return guid.ToString("D").ToUpperInvariant();
                case DateTime date:
                    // Millisecond precision with no Kind or offset, so sub-millisecond ticks and
                    // zone information are lost.
                    return date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                case int integer:
                    return integer.ToString(CultureInfo.InvariantCulture);
                case uint unsignedInteger:
                    return unsignedInteger.ToString(CultureInfo.InvariantCulture);
                case short small:
                    return small.ToString(CultureInfo.InvariantCulture);
                case ushort usmall:
                    return usmall.ToString(CultureInfo.InvariantCulture);
                case long longer:
                    return longer.ToString(CultureInfo.InvariantCulture);
                case ulong ulonger:
                    return ulonger.ToString(CultureInfo.InvariantCulture);
                case double dbl:
                    return dbl.ToString(CultureInfo.InvariantCulture);
                case decimal dec:
                    return dec.ToString(CultureInfo.InvariantCulture);
                case float flt:
                    return flt.ToString(CultureInfo.InvariantCulture);
                case byte[] bytes:
                    // Bytes are decoded as UTF-8 text, the reverse of ToBytes(string).
                    return Encoding.UTF8.GetString(bytes);
                default:
                    return value.ToString();
            }
        }


        public static Guid ToGuid(object value)
        {
            if (value == null) { return default; }

            switch (value) {
                case Guid guid:
                    return guid;
                case byte[] bytes:
                    // Uses Guid's own mixed-endian byte layout, the same one ToBytes writes with
                    // ToByteArray, so the two round-trip.
                    return new Guid(bytes);
                case string str:
                    return ToGuid(str);
                default:
                    return ToGuid(value.ToString());
            }
        }


        /// <summary>
        /// Text is tried in three forms in turn: standard Guid text, then hex or Base64 that
        /// decodes to exactly 16 bytes, then GuidConverter.
        /// </summary>
        public static Guid ToGuid(string value)
        {
            if (value == null) { return default; }

            // Guid.TryParse already accepts 32 plain hex digits, so the hex branch below matters
            // mainly for dash-separated byte pairs and Base64.
            if (Guid.TryParse(value, out var guid)) { return guid; }

            // Decoded input of any length other than 16 bytes is not used and falls through to the
            // converter.
            if (TryParseHex(value, out byte[] bytes) && bytes.Length == 16) {
                return new Guid(bytes);
            }


            return ConvertFromString<Guid>(value);
        }


        /// <summary>
        /// Null or empty text gives false rather than throwing.
        /// </summary>
        public static bool ToBool(string value)
        {
            if (string.IsNullOrEmpty(value)) { return false; }

            // bool.TryParse ignores case and surrounding white space, so " TRUE " is accepted here
            // before the table below.
            if (bool.TryParse(value, out var parsed)) { return parsed; }

            // The table matches exact lower-case text, including the "1 (true)" and "0 (false)"
            // forms.
            var val = value.ToLowerInvariant();

            switch (val) {
                case "1":
                case "true":
                case "t":
                case "1 (true)":
                case "on":
                case "yes":
                case "y":
                    return true;
                case "0":
                case "false":
                case "f":
                case "0 (false)":
                case "off":
                case "no":
                case "n":
                    return false;
                default:
                    // Unmatched text, such as "2", goes to the bool TypeConverter.
                    return ConvertFromString<bool>(value);
            }
        }


        public static bool ToBool(object value)
        {
            if (value == null) { return false; }

            switch (value) {
                case bool bol:
                    return bol;
                case string str:
                    return ToBool(str);
                case int integer:
                    // All integer kinds follow the rule that any non-zero value is true, so -1
                    // gives true.
                    return integer != 0;
                case uint unsignedInteger:
                    return unsignedInteger != 0;
                case long longer:
                    return longer != 0;
                case ulong ulonger:
                    return ulonger != 0;
                case short small:
                    return small != 0;
                case ushort usmall:
                    return usmall != 0;
                case Guid guid:
                    // Only the all-zero Guid counts as false.
                    return guid != Guid.Empty;
                case byte[] bytes:
                    // Reads only the first byte, and any non-zero byte is true. An empty array
                    // throws.
                    return BitConverter.ToBoolean(bytes);
                default:
                    // Floating, decimal and byte values go through invariant text. For example,
                    // 1.0 becomes "1", which gives true, while 2.0 becomes "2", which is not in
                    // the table.
                    return ToBool(ToString(value));
            }
        }

        /// <summary>
        /// NumberStyles.Any allows thousands separators, currency symbols, exponents and
        /// parentheses. Because the invariant attempt runs first, "1,5" is read as 15 and never
        /// reaches the current-culture attempt.
        /// </summary>
        public static double ToDouble(string value)
        {
            if (string.IsNullOrEmpty(value)) { return 0; }

            if (double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out double result)) {
                return result;
            } else if (double.TryParse(value, out double parsed)) {
                return parsed;
            } else {
                return ConvertFromString<double>(value);
            }
        }


        /// <summary>
        /// Only double and string are handled directly. Every other value is routed through
        /// invariant text, for example int 3 → "3" → 3.0.
        /// </summary>
        public static double ToDouble(object value)
        {
            if (value == null) { return 0; }

            switch (value) {
                case double dbl:
                    return dbl;
                case string str:
                    return ToDouble(str);
                default:
                    // Going through text gives float 0.1f the value 0.1, not the widened binary
                    // value 0.100000001490116. bool true gives 1.
                    return ToDouble(ToString(value));
            }
        }

        public static float ToFloat(string value)
        {
            if (string.IsNullOrEmpty(value)) { return 0; }

            if(float.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out float result)) {
                return result;
            } else if (float.TryParse(value, out float parsed)) {
                return parsed;
            } else {
                return ConvertFromString<float>(value);
            }
        }


        public static float ToFloat(object value)
        {
            if (value == null) { return 0; }

            switch (value) {
                case float flt:
                    return flt;
                case string str:
                    return ToFloat(str);
                case byte[] bytes:
                    // Reads the first four bytes as a single-precision value in the machine's byte
                    // order.
                    return BitConverter.ToSingle(bytes);
                default:
                    return ToFloat(ToString(value));
            }
        }


        /// <summary>
        /// Number and bool bytes come from BitConverter in the machine's byte order, for example
        /// int 1 gives four bytes. Types without a case, such as decimal, are stored as the UTF-8
        /// bytes of their ToString() text.
        /// </summary>
        public static byte[] ToBytes(object value)
        {
            if (value == null) { return null; }

            switch (value) {
                case byte[] bytes:
                    return bytes;
                case byte bt:
                    return new byte[] { bt };
                case string str:
                    return ToBytes(str);
                case int integer:
                    return BitConverter.GetBytes(integer);
                case bool bol:
                    return BitConverter.GetBytes(bol);
                case float flt:
                    return BitConverter.GetBytes(flt);
                case double dbl:
                    return BitConverter.GetBytes(dbl);
                case short small:
                    return BitConverter.GetBytes(small);
                case long longer:
                    return BitConverter.GetBytes(longer);
                case uint unsignedInteger:
                    return BitConverter.GetBytes(unsignedInteger);
                case ushort usmall:
                    return BitConverter.GetBytes(usmall);
                case ulong ulonger:
                    return BitConverter.GetBytes(ulonger);
                case Guid guid:
                    // Mixed-endian Guid layout, read back by ToGuid(byte[]).
                    return guid.ToByteArray();
                case DateTime date:
                    // Stored as an eight-byte UTC file time, which ToDateTime(byte[]) decodes with
                    // FromFileTimeUtc. Dates before the file-time epoch throw in ToFileTimeUtc.
                    return ToBytes(date.ToFileTimeUtc());
                default:
                    return ToBytes(value.ToString());
            }
        }

        public static byte[] ToBytes(string value)
        {
            // Empty text gives null, not an empty array, the same as null input.
            if (string.IsNullOrEmpty(value)) { return null; }

            return Encoding.UTF8.GetBytes(value);
        }


        /// <summary>
        /// Values of integer types without a case, such as int, go through invariant text.
        /// </summary>
        public static long ToInt64(object value)
        {
            if (value == null) { return 0; }

            switch (value) {
                case long longer:
                    return longer;
                case ulong ulonger:
                    // Clamps at long.MaxValue instead of wrapping to a negative value.
                    return ulonger >= long.MaxValue ? long.MaxValue : (long)ulonger;
                case bool bol:
                    return bol ? 1 : 0;
                case string str:
                    return ToInt64(str);
                case DateTime date:
                    // Uses the UTC file time, the same encoding ToBytes(DateTime) writes.
                    return date.ToFileTimeUtc();
                case byte[] bytes:
                    // Reads the first eight bytes; a shorter array throws.
                    return BitConverter.ToInt64(bytes);
                default:
                    return ToInt64(ToString(value));
            }
        }


        /// <summary>
        /// Mirrors ToInt64(object), but clamps to the unsigned range.
        /// </summary>
        public static ulong ToUInt64(object value)
        {
            if (value == null) { return 0; }

            switch (value) {
                case ulong ulonger:
                    return ulonger;
                case long longer:
                    // Negative values clamp to 0, so -5 gives 0.
                    return longer >= 0 ? (ulong)longer : 0;
                case string str:
                    return ToUInt64(str);
                case bool bol:
                    return bol ? (ulong)1 : 0;
                case DateTime date:
                    // The file time is always positive for dates that ToFileTimeUtc accepts, so
                    // the cast keeps its value.
                    return (ulong)date.ToFileTimeUtc();
                case byte[] bytes:
                    return BitConverter.ToUInt64(bytes);
                default:
                    return ToUInt64(ToString(value));
            }
        }


        /// <summary>
        /// AssumeUniversal gives text without an offset a +00:00 offset. The current-culture
        /// attempt below uses the local offset instead.
        /// </summary>
        public static DateTimeOffset ToDateTimeOffset(string value)
        {
            if (string.IsNullOrEmpty(value)) { return default; }

            if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset invariant)) {
                return invariant;
            } else if (DateTimeOffset.TryParse(value, out DateTimeOffset local)) {
                return local;
            } else {
                return ConvertFromString<DateTimeOffset>(value);
            }
        }


        /// <summary>
        /// A DateTimeOffset is returned unchanged; every other type except DateTime and string is
        /// parsed from value.ToString().
        /// </summary>
        public static DateTimeOffset ToDateTimeOffset(object value)
        {
            if(value == null) { return default; }

            switch (value) {
                case DateTimeOffset dateTimeOffset:
                    return dateTimeOffset;
                case DateTime dateTime:
                    // A DateTime with Kind Utc gets offset zero; Local or Unspecified values get
                    // the machine's local offset.
                    return new DateTimeOffset(dateTime);
                case string str:
                    return ToDateTimeOffset(str);
                default:
                    return ToDateTimeOffset(value.ToString());
            }
        }

        /// <summary>
        /// NumberStyles.Any includes exponents, so "1E3" gives 1000.
        /// </summary>
        public static decimal ToDecimal(string value)
        {
            if (string.IsNullOrEmpty(value)) { return decimal.Zero; }

            if(decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal result)) {
                return result;
            } else if (decimal.TryParse(value, out decimal parsed)) {
                return parsed;
            } else {
                return ConvertFromString<decimal>(value);
            }
        }


        /// <summary>
        /// Non-decimal values go through invariant text, so double 0.1 becomes 0.1m exactly and
        /// bool true becomes 1.
        /// </summary>
        public static decimal ToDecimal(object value)
        {
            if (value == null) { return decimal.Zero; }

            switch (value) {
                case decimal dec:
                    return dec;
                case string str:
                    return ToDecimal(str);
                default:
                    return ToDecimal(ToString(value));
            }
        }


        /// <summary>
        /// Wider integers, such as int 70000, arrive as text and are clamped by ToInt16(string) to
        /// 32767.
        /// </summary>
        public static short ToInt16(object value)
        {
            if (value == null) { return 0; }

            switch (value) {
                case short small:
                    return small;
                case ushort usmall:
                    // ushort values above short.MaxValue clamp to 32767.
                    return usmall >= short.MaxValue ? short.MaxValue : (short)usmall;
                case string str:
                    return ToInt16(str);
                case bool bol:
                    return (short)(bol ? 1 : 0);
                case byte[] bytes:
                    // Reads the first two bytes; a shorter array throws.
                    return BitConverter.ToInt16(bytes);
                default:
                    return ToInt16(ToString(value));
            }
        }


        /// <summary>
        /// Negative shorts clamp to 0. Wider values go through text and are clamped in
        /// ToUInt16(string).
        /// </summary>
        public static ushort ToUInt16(object value)
        {
            if (value == null) { return 0; }

            switch (value) {
                case ushort usmall:
                    return usmall;
                case short small:
                    return small >= 0 ? (ushort)small : (ushort)0;
                case string str:
                    return ToUInt16(str);
                case bool bol:
                    return (ushort)(bol ? 1 : 0);
                case byte[] bytes:
                    return BitConverter.ToUInt16(bytes);
                default:
                    return ToUInt16(ToString(value));
            }
        }


        /// <summary>
        /// A long such as 5,000,000,000 is not matched here, so it goes through text and is clamped
        /// to int.MaxValue by ToInt32(string).
        /// </summary>
        public static int ToInt32(object value)
        {
            if (value == null) { return 0; }

            switch (value) {
                case int integer:
                    return integer;
                case uint unsignedInteger:
                    // uint values at or above int.MaxValue become int.MaxValue.
                    return unsignedInteger >= int.MaxValue ? int.MaxValue : (int)unsignedInteger;
                case string str:
                    return ToInt32(str);
                case bool bol:
                    return bol ? 1 : 0;
                case byte[] bytes:
                    return BitConverter.ToInt32(bytes);
                default:
                    return ToInt32(ToString(value));
            }
        }


        /// <summary>
        /// Negative ints clamp to 0; other integer types are clamped after going through text.
        /// </summary>
        public static uint ToUInt32(object value)
        {
            if (value == null) { return 0; }

            switch (value) {
                case uint unsignedInteger:
                    return unsignedInteger;
                case int integer:
                    return integer >= 0 ? (uint)integer : uint.MinValue;
                case string str:
                    return ToUInt32(str);
                case bool bol:
                    return (uint)(bol ? 1 : 0);
                case byte[] bytes:
                    return BitConverter.ToUInt32(bytes);
                default:
                    return ToUInt32(ToString(value));
            }
        }


        /// <summary>
        /// NumberStyles.Any lets "1,234" give 1234 and "(5)" give -5. A decimal point is accepted
        /// only when the fraction is zero, so "2.50" gives 2, while "2.5" fails here.
        /// </summary>
        public static long ToInt64(string value)
        {
            if (string.IsNullOrEmpty(value)) { return 0; }

            if(long.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out long result)) {
                return result;
            } else if (long.TryParse(value, out long parsed)) {
                return parsed;
            } else if (bool.TryParse(value, out bool bol)) {
                return bol ? 1 : 0;
            } else {
                return ConvertFromString<long>(value);
            }
        }


        public static ulong ToUInt64(string value)
        {
            if (string.IsNullOrEmpty(value)) { return 0; }

            if (ulong.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out ulong result)) {
                return result;
            } else if (ulong.TryParse(value, out ulong parsed)) {
                return parsed;
            } else if (bool.TryParse(value, out bool bol)) {
                return (ulong)(bol ? 1 : 0);
            } else {
                return ConvertFromString<ulong>(value);
            }
        }


        /// <summary>
        /// Parses into a long before narrowing so that out-of-range text clamps rather than fails.
        /// "40000" gives 32767 and "-40000" gives -32768.
        /// </summary>
        public static short ToInt16(string value)
        {
            if (string.IsNullOrEmpty(value)) { return 0; }

            if(long.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out long result)) {
                return result < short.MinValue ? short.MinValue : result > short.MaxValue ? short.MaxValue : (short)result;
            } else if (long.TryParse(value, out long parsed)) {
                return parsed < short.MinValue ? short.MinValue : parsed > short.MaxValue ? short.MaxValue : (short)parsed;
            } else if (bool.TryParse(value, out bool bol)) {
                return (short)(bol ? 1 : 0);
            } else {
                return ConvertFromString<short>(value);
            }
        }


        /// <summary>
        /// Same long-then-clamp approach, so "-1" gives 0 and "70000" gives 65535.
        /// </summary>
        public static ushort ToUInt16(string value)
        {
            if (string.IsNullOrEmpty(value)) { return 0; }

            if(long.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out long result)) {
                return result < 0 ? (ushort)0 : result > ushort.MaxValue ? ushort.MaxValue : (ushort)result;
            } else if (long.TryParse(value, out long parsed)) {
                return parsed < 0 ? (ushort)0 : parsed > ushort.MaxValue ? ushort.MaxValue : (ushort)parsed;
            } else if (bool.TryParse(value, out bool bol)) {
                return (ushort)(bol ? 1 : 0);
            } else {
                return ConvertFromString<ushort>(value);
            }
        }


        /// <summary>
        /// Clamps to the int range, so "3000000000" gives int.MaxValue. Text outside the long range
        /// fails both parses and goes to the converter.
        /// </summary>
        public static int ToInt32(string value)
        {
            if(string.IsNullOrEmpty(value)) { return 0; }

            if(long.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out long result)) {
                return result < int.MinValue ? int.MinValue : result > int.MaxValue ? int.MaxValue : (int)result;
            } else if (long.TryParse(value, out long parsed)) {
                return parsed < int.MinValue ? int.MinValue : parsed > int.MaxValue ? int.MaxValue : (int)parsed;
            } else if (bool.TryParse(value, out bool bol)) {
                return bol ? 1 : 0;
            } else {
                return ConvertFromString<int>(value);
            }
        }


        /// <summary>
        /// Negative text clamps to 0, and anything above uint.MaxValue clamps to uint.MaxValue.
        /// </summary>
        public static uint ToUInt32(string value)
        {
            if (string.IsNullOrEmpty(value)) { return 0; }

            if(long.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out long result)) {
                return result < 0 ? 0 : result > uint.MaxValue ? uint.MaxValue : (uint)result;
            } else if (long.TryParse(value, out long parsed)) {
                return parsed < 0 ? 0 : parsed > uint.MaxValue ? uint.MaxValue : (uint)parsed;
            } else if (bool.TryParse(value, out bool bol)) {
                return (uint)(bol ? 1 : 0);
            } else {
                return ConvertFromString<uint>(value);
            }
        }


        /// <summary>
        /// Null input becomes null text, which ConvertFromString maps to default(T).
        /// </summary>
        static T ParseValueFromObject<T>(object value) => ConvertFromString<T>(value?.ToString());


        /// <summary>
        /// The last step for every string overload. Null or empty text gives default(T), and any
        /// other text that the type's converter cannot read surfaces as the converter's exception,
        /// because none of the callers here catch it.
        /// </summary>
        static T ConvertFromString<T>(string value)
        {
            if (string.IsNullOrEmpty(value)) { return default; }

            // Uses the invariant culture, so this step does not depend on the current culture.
            var converted = TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);

            return converted is null

                ? default

                : (T)converted;
        }


        /// <summary>
        /// Tries three encodings in order: unbroken hex digits, dash-separated hex pairs, then
        /// Base64.
        /// </summary>
        private static bool TryParseHex(string str, out byte[] result)
        {
            // Splits unbroken hex into pairs from the start, so "0A1B" gives the bytes 0x0A and
            // 0x1B.
            if (Regex.IsMatch(str, @"\A\b[0-9a-fA-F]+\b\Z")) {
                result = Enumerable.Range(0, str.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(str.Substring(x, 2), 16)).ToArray();
                return true;
            } else if (Regex.IsMatch(str, @"^(?:[a-fA-F0-9]{2}(?:-|$))+")) {
                // Dash-separated pairs, for example "0A-1B-2C", give three bytes.
                result = str.Split('-').Select(x => Convert.ToByte(x, 16)).ToArray();
                return true;
            }

            // Base64 never decodes to more bytes than it has characters, so a buffer of the
            // string's length is large enough. A 24-character string ending in "==" decodes to 16
            // bytes.
            Span<byte> buffer = new byte[str.Length];
            if (Convert.TryFromBase64String(str, buffer, out int written)) {
                result = buffer.Slice(0, written).ToArray();
                return true;
            } else {
                result = null;
                return false;
            }
        }
    }
}
