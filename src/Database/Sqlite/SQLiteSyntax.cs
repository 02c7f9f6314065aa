/*
 * Turns the library's SQL token tree into SQLite text: it quotes identifiers, rewrites some
 * functions and operators into SQLite forms, builds whole SELECT statements, and renders .NET
 * values as SQLite literals. GetSelect builds each clause in a fixed order and calls
 * ToString(this) on every sub-token, so nested tokens come back through the escaping and polyfill
 * overrides here. Typed literals go through GetRealColumnType, which maps a DbType onto one of
 * four SQLite storage classes. That class then picks the literal formatter and the CAST target.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Types;

namespace Calsafen.ETL.Lib.Database.Sqlite
{
    public class SQLiteSyntax : Syntax
    {
        /// <summary>
        /// A null value becomes the keyword NULL, and raw names pass through untouched. Any other
        /// name is wrapped in double quotes with inner quotes doubled, so my"col becomes "my""col".
        /// </summary>
        public override string GetEscapedName(SqlName columnName)
        {
            if (columnName.Value == null) return "NULL";
            if (columnName.IsRaw) return columnName.Value;
            return "\"" + columnName.Value.Replace("\"", "\"\"") + "\"";
        }

        public override ISqlToken Polyfill(SqlMethod method)
        {
            // Matching ignores case, so GETDATE and getdate are both replaced. Both date functions
            // are renamed to strftime and keep their parameter list unchanged; any other name
            // falls to the base polyfill.
            switch (method.Name.ToLowerInvariant())
            {
                case "dateadd":
                    return new SqlMethod("strftime", method.Parameters);
                case "datediff":
                    return new SqlMethod("strftime", method.Parameters);
                case "getdate":
                    return new SqlRaw("CURRENT_TIMESTAMP");
            }

            return base.Polyfill(method);
        }

        public override ISqlToken Polyfill(SqlOperand operand)
        {
            // This applies to "<>", "!" and IIF in any case. When both sides are present, the
            // operand is written verbatim between the rendered sides, followed by a trailing
            // space. If either side is missing, it falls back to the base handling.
            if (operand.Operand == "<>" || "!" == operand.Operand || string.Equals(operand.Operand, "IIF", StringComparison.OrdinalIgnoreCase))
            {
                if (operand.Left != null && operand.Right != null)
                {
                    return new SqlRaw(operand.Left.ToString(this) + " " + operand.Operand + " " + operand.Right.ToString(this) + " ");
                }
            }

            return base.Polyfill(operand);
        }

        public override string GetSelect(SqlSelect selectStatement)
        {
            var str = new StringBuilder();
            // An aliased select is emitted as a parenthesised subquery; the matching ") as alias"
            // is added at the very end.
            if (selectStatement.Alias != null) str.Append("(");
            str.Append("SELECT ");
            if (selectStatement.Distinct) str.Append("DISTINCT ");
            // With no columns the result is "SELECT * ". One column stays on the same line. Two or
            // more columns go on separate tab-indented lines.
            if (selectStatement.SelectColumns == null || !selectStatement.SelectColumns.Any())
            {
                str.Append("* ");
            }
            else if (selectStatement.SelectColumns.Count == 1)
            {
                str.Append(" " + selectStatement.SelectColumns[0].ToString(this));
            }
            else
            {
                str.AppendLine();
                var splitter = "," + Environment.NewLine;
                foreach (var column in selectStatement.SelectColumns)
                {
                    str.Append("\t" + column.ToString(this));
                    str.Append(splitter);
                }

                // Every column is followed by the separator, so the last one is stripped. For
                // columns a and b this leaves a tab, a, a comma and newline, then a tab and b.
                str.Remove(str.Length - splitter.Length, splitter.Length);
            }

            str.AppendLine();

            switch (selectStatement.From)
            {
                case null:
                    break;
                // A FROM of DUAL is dropped, so "SELECT 1 FROM DUAL" renders with no FROM clause
                // at all.
                case SqlName tableName when string.Equals("DUAL", tableName.Value, StringComparison.OrdinalIgnoreCase):
                    break;
                case SqlName tableName:
                    // In raw text, the capture takes the text after '#' up to the first space, tab
                    // or ')', and the '#' itself is not written. For "#staging t" the FROM target
                    // is built from "staging" and the alias "t" follows it. A plain name such as an
                    // interim table's "#interim_step_…" is escaped whole, as it was created.
                    var isTempTable = System.Text.RegularExpressions.Regex.Match(tableName.Value, "#(?<TableName>[^ \\t)]+)", RegexOptions.IgnoreCase);
                    // The '#' handling applies only to raw names; a non-raw name containing '#'
                    // goes through normal escaping in the else branch.
                    if (isTempTable.Success && tableName.IsRaw)
                    {
                        var tempTableName = isTempTable.Groups["TableName"].Value;
                        // A captured name that is already wrapped in double or single quotes is
                        // written as it stands.
                        if (tempTableName.StartsWith('"') && tempTableName.EndsWith('"'))
                        {
                            str.Append("FROM " + tempTableName + " ");
                        }
                        else if (tempTableName.StartsWith('\'') && tempTableName.EndsWith('\''))
                        {
                            str.Append("FROM " + tempTableName + " ");
                        }
                        else
                        {
                            str.Append("FROM " + Syntax.SQLite.GetEscapedString(tempTableName) + " ");
                        }

                        // Whatever follows the matched '#name' is appended trimmed, which carries
                        // an alias or trailing text after the table.
                        str.Append(tableName.Value.Substring(isTempTable.Index + isTempTable.Length).Trim());
                    }
                    else
                    {
                        str.Append("FROM " + selectStatement.From.ToString(this));
                    }
                    
                    break;
                default:
                    str.Append("FROM " + selectStatement.From.ToString(this));
                    break;
            }

            str.AppendLine();

            if (selectStatement.Join.Any())
            {
                foreach (var join in selectStatement.Join)
                {
                    var joinTable = join.Table;

                    // A join target that is not a plain name is wrapped in parentheses unless its
                    // rendered text already starts with '('. This keeps subqueries and expressions
                    // valid after JOIN.
                    if (joinTable is not SqlName && !joinTable.ToString(this).StartsWith('('))
                        joinTable = new SqlDecorator("(", joinTable, ")");

                    // A null, empty or "inner" join type produces a bare JOIN. The comparison
                    // ignores case, so "Left Outer" maps to LEFT JOIN.
                    switch (join.JoinType?.ToLowerInvariant())
                    {
                        case "":
                        case null:
                        case "inner":
                            str.AppendLine("JOIN " + joinTable.ToString(this) + " ");
                            break;
                        case "full":
                        case "full outer":
                            str.AppendLine("FULL OUTER JOIN " + joinTable.ToString(this) + " ");
                            break;
                        case "left":
                        case "left outer":
                            str.AppendLine("LEFT JOIN " + joinTable.ToString(this) + " ");
                            break;
                        case "right":
                        case "right outer":
                            str.AppendLine("RIGHT JOIN " + joinTable.ToString(this) + " ");
                            break;
                        default:
                            // Unlisted join types are uppercased and used directly, so "cross"
                            // yields "CROSS JOIN".
                            str.AppendLine(join.JoinType.ToUpperInvariant() + " JOIN " + joinTable.ToString(this) + " ");
                            break;
                    }

                    str.AppendLine("ON " + join.JoinCondition.ToString(this));
                }
            }

            if (selectStatement.Conditions?.Any() == true)
            {
                str.Append("WHERE ");
                // With one condition the WHERE stays on a single line. With several, each goes on
                // its own tab-indented line.
                if (selectStatement.Conditions.Count > 1) str.AppendLine();
                for (var index = 0; index < selectStatement.Conditions.Count; index++)
                {
                    if (selectStatement.Conditions.Count > 1)
                        str.Append("\t");
                    else
                        str.Append(' ');

                    var condition = selectStatement.Conditions[index];
                    switch (condition)
                    {
                        // Raw conditions are always parenthesised so an OR inside them cannot
                        // bleed into the surrounding AND chain.
                        case SqlRaw sqlRaw:
                            str.Append("(" + sqlRaw.ToString(this) + ") ");
                            break;
                        case SqlOperand operand when
                            string.Equals("equals", operand.Operand,
                                StringComparison.OrdinalIgnoreCase) ||
                            string.Equals("not equals", operand.Operand, StringComparison.OrdinalIgnoreCase):
                            if ((operand.Right == null && operand.Left != null) || operand.Left == null && operand.Right != null)
                            {
                                str.Append(condition.ToString(this));
                                break;
                            }

                            str.Append("(" + condition.ToString(this) + ") ");
                            break;
                        default:
                            str.Append(condition.ToString(this));
                            break;
                    }

                    // AND is added after every condition but the last, which gives a conjunction
                    // of all conditions.
                    if (index + 1 < selectStatement.Conditions.Count) str.Append(" AND");
                    str.AppendLine();
                }
            }

            // Group items are comma-separated, and each item is followed by a space.
            if (selectStatement.GroupBy.Any())
            {
                str.Append("GROUP BY ");
                for (int i = 0; i < selectStatement.GroupBy.Count; i++)
                {
                    if (i > 0) str.Append(", ");
                    str.Append(selectStatement.GroupBy[i].ToString(this) + " ");
                }

                str.AppendLine();
            }

            if (selectStatement.Having != null)
            {
                str.AppendLine("HAVING");
                str.AppendLine(selectStatement.Having.ToString(this));
            }

            if (selectStatement.OrderBy?.Any() == true)
            {
                str.Append("ORDER BY ");
                for (var i = 0; i < selectStatement.OrderBy.Count; i++)
                {
                    // A single ORDER BY item stays on the ORDER BY line; multiple items each start
                    // a new tab-indented line.
                    if (selectStatement.OrderBy.Count > 1)
                    {
                        str.AppendLine();
                        str.Append("\t");
                    }
                    else
                        str.Append(' ');

                    var orderByStatement = selectStatement.OrderBy[i];
                    str.Append(orderByStatement);
                    if (i + 1 < selectStatement.OrderBy.Count) str.Append(", ");
                }

                str.AppendLine();
            }

            if (selectStatement.MaxItems != null)
            {
                // LIMIT takes MaxItems as a plain integer and comes last, after ORDER BY.
                str.Append("LIMIT " + selectStatement.MaxItems.Value.ToString());
                str.AppendLine();
            }

            if (selectStatement.Alias != null)
            {
                // The alias goes through GetEscapedName, so "t" becomes "t" in double quotes.
                str.Append(") as " + new SqlName(selectStatement.Alias).ToString(this));
            }

            return str.ToString();
        }

        public override string GetCoalesce(ISqlToken sqlToken, ISqlToken valueIfNull)
        {
            // Without a fallback value the token is returned alone rather than wrapped in
            // coalesce.
            if (valueIfNull == null) return sqlToken.ToString(this);
            return "coalesce(" + sqlToken.ToString(this) + ", " + valueIfNull.ToString(this) + ")";
        }

        public override string GetObject(object objectToConvert)
        {
            if (objectToConvert == null || objectToConvert == DBNull.Value) return "NULL";

            // An enum is written as its underlying number in quotes, because the "d" format gives
            // the integral value, for example '2'.
            if (objectToConvert is Enum) return $"'{objectToConvert:d}'";
            var val = EtlTypeConverter.ToString(objectToConvert);
            // Numbers and booleans are returned unquoted, in whatever form
            // EtlTypeConverter.ToString produced.
            if (IsNumeric(objectToConvert) || objectToConvert is bool) return val;
            if (val == null) return "NULL";
            // A non-string value whose text contains true, false, 0x or NULL anywhere is emitted
            // unquoted. Strings never take this path, so the string "NULL" is still quoted.
            if (objectToConvert is not string && Regex.IsMatch(val, @"true|false|0x|NULL")) return val;

            // Single quotes are doubled, so it's becomes 'it''s'.
            return "'" + val.Replace("'", "''") + "'";
        }

        public override string GetObject(object objectToConvert, EtlColumnDataType column, bool forceCastStatement = false)
        {
            // The storage class is resolved before the null check, so an unsupported DbType throws
            // even for a null value.
            var type = GetRealColumnType(column);

            string returnStatement;
            if (objectToConvert == null || objectToConvert == DBNull.Value)
            {
                returnStatement = "NULL";
                // A null is always cast so it keeps a column type. For an Int32 column this gives
                // "CAST(NULL as Integer)".
                forceCastStatement = true;
            }
            else
            {
                // Each storage class has its own formatter. Integer and real values use invariant
                // culture, text is escaped, and blobs become hex literals.
                returnStatement = type switch
                {
                    SqliteType.Integer => GetInteger(objectToConvert),
                    SqliteType.Real => GetReal(objectToConvert),
                    SqliteType.Text => GetText(objectToConvert),
                    SqliteType.Blob => GetBlob(objectToConvert),
                    _ => throw new ArgumentOutOfRangeException()
                };
            }

            if (forceCastStatement)
            {
                // The "g" format writes the enum member name, for example Real, as the CAST
                // target.
                return $"CAST({returnStatement} as {type:g})";
            }

            return returnStatement;
        }

        public override string GetColumnType(EtlColumnDataType column)
        {
            var columnType = GetRealColumnType(column);
            // This gives the uppercase storage class name, for example INTEGER for an Int32 column
            // or TEXT for a Guid column.
            return columnType.ToString("g").ToUpperInvariant();
        }

        public SqliteType GetRealColumnType(EtlColumnDataType column)
        {
            // All date, time, GUID and XML types are stored as TEXT. Boolean and all integer
            // widths, plus VarNumeric, map to INTEGER. Decimal and Currency map to REAL. Any
            // DbType not listed, such as Object, throws ArgumentOutOfRangeException.
            return column.DbType switch
            {
                DbType.AnsiString => SqliteType.Text,
                DbType.Date => SqliteType.Text,
                DbType.DateTime => SqliteType.Text,
                DbType.Guid => SqliteType.Text,
                DbType.String => SqliteType.Text,
                DbType.Time => SqliteType.Text,
                DbType.AnsiStringFixedLength => SqliteType.Text,
                DbType.StringFixedLength => SqliteType.Text,
                DbType.Xml => SqliteType.Text,

                DbType.Binary => SqliteType.Blob,

                DbType.Byte => SqliteType.Integer,
                DbType.Boolean => SqliteType.Integer,
                DbType.Int16 => SqliteType.Integer,
                DbType.Int32 => SqliteType.Integer,
                DbType.Int64 => SqliteType.Integer,
                DbType.SByte => SqliteType.Integer,
                DbType.UInt16 => SqliteType.Integer,
                DbType.UInt32 => SqliteType.Integer,
                DbType.UInt64 => SqliteType.Integer,
                DbType.VarNumeric => SqliteType.Integer,

                DbType.Currency => SqliteType.Real,
                DbType.Decimal => SqliteType.Real,
                DbType.Double => SqliteType.Real,
                DbType.Single => SqliteType.Real,

                DbType.DateTime2 => SqliteType.Text,
                DbType.DateTimeOffset => SqliteType.Text,
                _ => throw new ArgumentOutOfRangeException()
            };
        }
        private static string GetBlob(object value)
        {
            var bytes = EtlTypeConverter.ToBytes(value);
            // BitConverter produces dash-separated hex, and removing the dashes gives a SQLite
            // blob literal: bytes 0x0A and 0xFF become x'0AFF'.
            return "x'" + BitConverter.ToString(bytes).Replace("-", "") + "'";
        }

        private static string GetText(object value)
        {
            if (value == null) return "NULL";
            var text = EtlTypeConverter.ToString(value);
            return Syntax.SQLite.GetEscapedString(text);
        }

        private static string GetReal(object value)
        {
            if (value == null) return "NULL";
            // The round-trip "r" format with invariant culture always writes a dot as the decimal
            // separator, so 1.5 stays 1.5 under any locale.
            return EtlTypeConverter.ToDouble(value).ToString("r", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string GetInteger(object value)
        {
            if (value == null) return "NULL";
            // The value is converted to Int64 before formatting, so booleans and smaller integer
            // types all come out as plain decimal digits.
            return EtlTypeConverter.ToInt64(value).ToString("D", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static bool IsNumeric(object value)
        {
            // The check works by TypeCode, so bool, char and string are not numeric, while decimal
            // and every signed and unsigned integer width are numeric.
            var typeCode = Type.GetTypeCode(value.GetType());

            var returnStatement = typeCode switch
            {
                TypeCode.Byte => true,
                TypeCode.Decimal => true,
                TypeCode.Double => true,
                TypeCode.Int16 => true,
                TypeCode.Int32 => true,
                TypeCode.Int64 => true,
                TypeCode.SByte => true,
                TypeCode.Single => true,
                TypeCode.UInt16 => true,
                TypeCode.UInt32 => true,
                TypeCode.UInt64 => true,
                _ => false
            };

            return returnStatement;
        }
    }
}
