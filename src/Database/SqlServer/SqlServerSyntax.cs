/*
 * Turns the library's SQL token trees into SQL Server (T-SQL) text. GetSelect lays out a whole
 * SELECT statement, and the tokens it holds render themselves through ToString(this), which calls
 * back into this class to quote names, escape values and name types. The two Polyfill overloads
 * rewrite SQLite-style operators and functions, such as ||, strftime, group_concat and scalar
 * min/max, into T-SQL expressions before they are rendered. GetObject turns CLR values into
 * literals through a per-type table built in the constructor, and GetColumnType and
 * GetRealColumnType map column types to T-SQL type names and SqlDbType values. Whole script text
 * goes through the string Polyfill overload to SqliteToSqlServerSyntaxConverter instead.
 */
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Database.Sql.Parser;
using Calsafen.ETL.Lib.Types;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Calsafen.ETL.Lib.Database.SqlServer
{
    /// <summary>
    /// The class's own state is only the escape table, which the constructor fills once and later
    /// code only reads.
    /// </summary>
    public class SqlServerSyntax : Syntax
    {
        /// <summary>
        /// Ends one statement.
        /// </summary>
        public string LineTerminator => ";";

        /// <summary>
        /// Ends one batch, as a log shows it.
        /// </summary>
        public string ExecuteDelimiter => ";" + Environment.NewLine + "GO" + Environment.NewLine;

        /// <summary>
        /// Starts a call of a system procedure.
        /// </summary>
        public string ExecuteSystemProcedure => "EXEC ";

        /// <summary>
        /// Maps an exact runtime type to the function that writes a value of that type as a T-SQL
        /// literal. GetObject looks up only the exact type, so a type not listed here, such as char
        /// or sbyte, falls back to its quoted ToString text.
        /// </summary>
        private readonly Dictionary<Type, Func<object, string>> _valueEscape;

        /// <summary>
        /// Strings get the N prefix so that non-ASCII text keeps its characters. Guid and DateTime
        /// text is plain ASCII, so it is quoted without the N prefix.
        /// </summary>
        public SqlServerSyntax()
        {
            // Numbers use the invariant culture so the decimal separator is always a period.
            // byte[] becomes a 0x hex literal, for example {1, 171} becomes 0x01AB. DateTime uses
            // the ISO 8601 format yyyy-MM-ddTHH:mm:ss.fff, which SQL Server parses regardless of
            // language settings, with the milliseconds that DATETIME holds.
            _valueEscape = new Dictionary<Type, Func<object, string>>
            {
                { typeof(bool), obj => (bool)obj ? "1" : "0" },
                { typeof(byte), obj => ((byte)obj).ToString() },
                { typeof(byte[]), obj => "0x" + BitConverter.ToString((byte[])obj).Replace("-", string.Empty) },
                { typeof(DateTime), a => GetEscapedString(((DateTime)a).ToString("yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture), false)},
                { typeof(decimal), obj => ((decimal)obj).ToString(System.Globalization.CultureInfo.InvariantCulture) },
                { typeof(float), obj => ((float)obj).ToString(System.Globalization.CultureInfo.InvariantCulture) },
                { typeof(double), obj => ((double)obj).ToString(System.Globalization.CultureInfo.InvariantCulture) },
                { typeof(Guid), a => GetEscapedString(((Guid)a).ToString(), false)},
                { typeof(short), obj => ((short)obj).ToString(System.Globalization.CultureInfo.InvariantCulture) },
                { typeof(ushort), obj => ((ushort)obj).ToString(System.Globalization.CultureInfo.InvariantCulture) },
                { typeof(int), obj => ((int)obj).ToString(System.Globalization.CultureInfo.InvariantCulture) },
                { typeof(uint), obj => ((uint)obj).ToString(System.Globalization.CultureInfo.InvariantCulture) },
                { typeof(long), obj => ((long)obj).ToString(System.Globalization.CultureInfo.InvariantCulture) },
                { typeof(ulong), obj => ((ulong)obj).ToString(System.Globalization.CultureInfo.InvariantCulture) },
                { typeof(string), (_) => GetEscapedString((string)_, true) }
            };
        }

        /// <summary>
        /// Builds the statement clause by clause in T-SQL order: SELECT, INTO, FROM, the joins,
        /// WHERE, GROUP BY, HAVING and ORDER BY. Each clause is written only when the select has
        /// content for it. Nested tokens render through ToString(this), so names, values and types
        /// inside them use this syntax's rules.
        /// </summary>
        public override string GetSelect(SqlSelect select)
        {
            var outSql = new StringBuilder();

            // With an alias, the whole statement becomes a parenthesised derived table, and the
            // closing ") AS [alias]" is added at the very end.
            if (select.Alias != null) outSql.Append("(");
            outSql.Append("SELECT");

            if (select.Distinct) outSql.Append(" DISTINCT");
            // TOP is placed before the column list, as T-SQL requires. The line break after it
            // means that Distinct with MaxItems 10 gives "SELECT DISTINCT TOP 10" on a line of its
            // own.
            if (select.MaxItems != null) { outSql.Append(" TOP " + select.MaxItems); outSql.AppendLine(); }

            // A null or empty column list selects every column.
            if (select.SelectColumns == null ||
                select.SelectColumns.Any() == false)
            {
                outSql.Append(" *");
            }
            else if (select.SelectColumns.Count == 1)
            {
                outSql.Append(" " + select.SelectColumns[0].ToString(this));
            }
            else
            {
                // With two or more columns, each goes on its own line, indented four spaces and
                // followed by a comma and a newline.
                outSql.AppendLine();
                var delimiter = "," + Environment.NewLine;
                foreach (var col in select.SelectColumns)
                {
                    outSql.Append("    " + col.ToString(this));
                    outSql.Append(delimiter);
                }
                // Removes the delimiter after the last column, so columns a and b end as "    a,"
                // and "    b" with no trailing comma.
                outSql.Remove(outSql.Length - delimiter.Length, delimiter.Length);
            }

            outSql.AppendLine();

            // Into itself is dereferenced here, so it must not be null. Only its Value decides
            // whether an INTO line is written.
            if (select.Into.Value != null)
            {
                outSql.AppendLine("INTO " + select.Into.ToString(this));
            }

            // For these three dummy table names, the From token is written with its plain ToString
            // instead of this syntax's escaping, so the name is not put in square brackets.
            if (select.From is SqlName table && (string.Equals("sysibm.sysdummy1", table.Value, StringComparison.OrdinalIgnoreCase) || string.Equals("dual", table.Value, StringComparison.OrdinalIgnoreCase) || string.Equals("(select 1 as \"null\") as \"null\"", table.Value, StringComparison.OrdinalIgnoreCase)))
            {
                outSql.Append("FROM " + select.From?.ToString());
            }
            else if (select.From != null)
            {
                outSql.Append("FROM " + select.From.ToString(this));
            }

            // This line break is written even when there is no FROM clause.
            outSql.AppendLine();

            if (select.Join.Any())
            {
                foreach (var join in select.Join)
                {
                    // The join type is compared in lower case. "left outer" and "right outer"
                    // collapse to LEFT and RIGHT, and "outer" and "full" both become FULL JOIN.
                    switch (join.JoinType?.ToLowerInvariant())
                    {
                        case "left":
                        case "left outer":
                            outSql.AppendLine("LEFT JOIN " + join.Table.ToString(this) + " ON");
                            break;
                        case "right":
                        case "right outer":
                            outSql.AppendLine("RIGHT JOIN " + join.Table.ToString(this) + " ON");
                            break;
                        case "inner":
                        // A join with no type given, empty or null, becomes an INNER JOIN.
                        case "":
                        case null:
                            outSql.AppendLine("INNER JOIN " + join.Table.ToString(this) + " ON");
                            break;
                        case "outer":
                        case "full":
                            outSql.AppendLine("FULL JOIN " + join.Table.ToString(this) + " ON");
                            break;
                        default:
                            // Any other join type is upper-cased and used as written, followed by
                            // " JOIN".
                            outSql.AppendLine(join.JoinType.ToUpperInvariant() + " JOIN " + join.Table.ToString(this) + " ON");
                            break;
                    }
                    // The join condition goes on its own line after the ON.
                    outSql.AppendLine(join.JoinCondition.ToString(this));
                }
            }

            // Conditions are combined with AND. A single condition stays on the WHERE line after
            // one space; with two or more, each goes on its own line indented two spaces.
            if (select.Conditions?.Any() == true)
            {
                outSql.Append("WHERE");
                if (select.Conditions.Count > 1) outSql.AppendLine();
                for (var c = 0; c < select.Conditions.Count; c++)
                {
                    if (select.Conditions.Count > 1) outSql.Append("  ");
                    else outSql.Append(' ');
                    var con = select.Conditions[c];
                    // Raw SQL is always wrapped in parentheses, so any OR inside it cannot combine
                    // with the AND that links the conditions.
                    if (con is SqlRaw raw)
                    {
                        outSql.Append("(" + con.ToString(this) + ")");
                    }
                    else if (con is SqlOperand op && (string.Equals("or", op.Operand, StringComparison.OrdinalIgnoreCase) || string.Equals("and", op.Operand, StringComparison.OrdinalIgnoreCase)))
                    {
                        // An AND or OR with both sides set is wrapped, so "a OR b" keeps its
                        // meaning once it is joined to the next condition by AND. One with a side
                        // missing is written without parentheses.
                        if (op.Right == null && op.Left != null || op.Left == null && op.Right != null)
                            outSql.Append(con.ToString(this));
                        else
                            outSql.Append("(" + con.ToString(this) + ")");
                    }
                    else
                    {
                        outSql.Append(con.ToString(this));
                    }
                    // AND follows every condition except the last.
                    if (c + 1 < select.Conditions.Count)
                    {
                        outSql.Append(" AND");
                    }
                    outSql.AppendLine();
                }
            }

            // GROUP BY items are separated by a comma with no space.
            if (select.GroupBy.Any())
            {
                outSql.Append("GROUP BY ");
                for (var a = 0; a < select.GroupBy.Count; a++)
                {
                    if (a > 0)
                        outSql.Append(',');
                    outSql.Append(select.GroupBy[a].ToString(this));
                }
                outSql.AppendLine();
            }

            // HAVING and its condition each take a line.
            if (select.Having != null)
            {
                outSql.AppendLine("HAVING");
                outSql.AppendLine(select.Having.ToString(this));
            }

            // ORDER BY follows the same layout as WHERE, with commas in place of AND. Each item is
            // appended through its own ToString, not ToString(this).
            if (select.OrderBy?.Any() == true)
            {
                outSql.Append("ORDER BY");
                for (var c = 0; c < select.OrderBy.Count; c++)
                {
                    if (select.OrderBy.Count > 1)
                    {
                        outSql.AppendLine();
                        outSql.Append("  ");
                    }
                    else
                    {
                        outSql.Append(' ');
                    }
                    var orderBy = select.OrderBy[c];
                    outSql.Append(orderBy);
                    if (c + 1 < select.OrderBy.Count)
                    {
                        outSql.Append(',');
                    }
                }
                outSql.AppendLine();
            }

            // Closes the parenthesis opened at the start and names the derived table with a
            // bracketed alias.
            if (select.Alias != null) outSql.Append(") AS " + new SqlName(select.Alias).ToString(this));

            return outSql.ToString();
        }

        /// <summary>
        /// Rewrites SQLite's || string concatenation for SQL Server. Chains are flattened into a
        /// single CONCAT call where the shape allows.
        /// </summary>
        public override ISqlToken Polyfill(SqlOperand operand)
        {
            // Any operator other than || is left to the base class.
            if (operand.Operand == "||")
            {
                // Two string literals are joined with T-SQL's + operator, so 'a' || 'b' becomes
                // 'a' + 'b'.
                if (operand.Left is SqlValue a && a.Value is string)
                    if (operand.Right is SqlValue b && b.Value is string)
                        return new SqlOperand(operand.Left, "+", operand.Right);

                // If the left side is already a CONCAT, a new CONCAT is built from its arguments
                // plus the right side. So CONCAT(a, b) || c gives CONCAT(a, b, c).
                if (operand.Left is SqlMethod method && string.Equals(method.Name, "Concat", StringComparison.OrdinalIgnoreCase))
                {
                    var op = new SqlMethod("Concat", method.Parameters.Parameters);
                    op.Parameters.Add(operand.Right);
                    return op;
                }

                // A nested || on the left is flattened by one level: (a || b) || c gives CONCAT(a,
                // b, c).
                if (operand.Left is SqlOperand o && o.Operand == "||")
                {
                    var op = new SqlMethod("Concat");
                    op.Parameters.Add(o.Left);
                    op.Parameters.Add(o.Right);
                    op.Parameters.Add(operand.Right);
                    return op;
                }

                // If the right side is already a CONCAT, its arguments are appended after the left
                // side: a || CONCAT(b, c) gives CONCAT(a, b, c).
                if (operand.Right is SqlMethod m && string.Equals(m.Name, "Concat", StringComparison.OrdinalIgnoreCase))
                {
                    var op = new SqlMethod("Concat", operand.Left);
                    op.Parameters.AddRange(m.Parameters.Parameters);
                    return op; ;
                }

                // A nested || on the right is flattened the same way: a || (b || c) gives
                // CONCAT(a, b, c).
                if (operand.Right is SqlOperand r && r.Operand == "||")
                {
                    var test = new SqlMethod("Concat");
                    test.Parameters.Add(operand.Left);
                    test.Parameters.Add(r.Left);
                    test.Parameters.Add(r.Right);
                    return test;
                }

                // In every other case the result is CONCAT(left, right). CONCAT treats NULL as an
                // empty string, while + with NULL gives NULL.
                return new SqlMethod("Concat", operand.Left, operand.Right);
            }

            return base.Polyfill(operand);
        }

        /// <summary>
        /// Maps SQLite function calls to T-SQL expressions by lower-cased name. Names not handled
        /// here, and a null name, go to the base class.
        /// </summary>
        public override ISqlToken Polyfill(SqlMethod method)
        {
            switch (method.Name?.ToLowerInvariant())
            {
                case "md5":
                    // HASHBYTES returns binary, and CONVERT with style 2 writes it as hex digits
                    // without a 0x prefix. MD5's 16 bytes give 32 characters; SHA1 below gives 40
                    // from 20 bytes.
                    return new SqlMethod("Convert", new SqlType(new EtlColumnDataType(DbType.AnsiString, [32])), new SqlMethod("HASHBYTES", new SqlValue("MD5"), method.Parameters.Parameters.FirstOrDefault()), new SqlValue(2));
                case "sha1":
                    return new SqlMethod("Convert", new SqlType(new EtlColumnDataType(DbType.AnsiString, [40])), new SqlMethod("HASHBYTES", new SqlValue("SHA1"), method.Parameters.Parameters.FirstOrDefault()), new SqlValue(2));
                // date(value) converts the value; date() and date('now') give today.
                case "date" when method.Parameters.Parameters.FirstOrDefault() is { } dateValue and not SqlValue { Value: "now" }:
                    return new SqlMethod("Convert", new SqlRaw("DATE"), dateValue);
                case "date":
                    return new SqlMethod("Convert", new SqlRaw("DATE"), new SqlMethod("GetDate"));
                case "length":
                    // With any argument count other than one, the arguments are passed to LEN
                    // unchanged.
                    if (method.Parameters.Parameters.Count != 1)
                        return new SqlMethod("LEN", method.Parameters.Parameters);
                    var lengthParam = method.Parameters.Parameters.First();
                    if (lengthParam is SqlValue lengthValue)
                    {
                        if (lengthValue.Value == null)
                            return new SqlMethod("LEN", lengthParam);
                        if (lengthValue.Value is string lengthText)
                        {
                            // LEN ignores trailing spaces, so a literal ending in whitespace gets
                            // an "x" added and 1 taken off. For example, 'ab ' gives LEN('ab x') -
                            // 1 = 3.
                            if (lengthText.Length > 0 && char.IsWhiteSpace(lengthText.Last()))
                                return SqlOperands.Minus(new SqlMethod("LEN", new SqlValue(lengthText + "x")), new SqlValue(1));
                            return new SqlMethod("LEN", method.Parameters.Parameters.First());
                        }
                    }
                    // For a non-literal argument, the x suffix goes through CONCAT. A NULL
                    // argument would turn into an empty string there and give 0, so the CASE
                    // returns NULL for NULL first.
                    return new SqlCase()
                        .Add(new SqlWhen(SqlOperands.IsNull(method.Parameters.Parameters.First()), SqlValues.Null()))
                        .AddDefault(SqlOperands.Minus(new SqlMethod("LEN", new SqlMethod("Concat", method.Parameters.Parameters.First(), new SqlValue("x"))), new SqlValue(1)));
                // datetime() gives the current date and time whatever its arguments.
                case "datetime":
                    return new SqlMethod("GetDate");
                // The current date, time or both, as the format of SqlMethods.Now asks.
                case "strftime" when method.Parameters.Parameters.FirstOrDefault() is SqlValue { Value: "%Y-%m-%d" }:
                    // Calls back into Polyfill with an argument-less date, which reaches the plain
                    // "date" case and becomes CONVERT(DATE, GetDate()).
                    return Polyfill(new SqlMethod("date"));
                case "strftime" when method.Parameters.Parameters.FirstOrDefault() is SqlValue { Value: "%H:%M:%S" }:
                    return Polyfill(new SqlMethod("time"));
                case "strftime":
                    return new SqlMethod("GetDate");
                // COUNT returns INT in SQL Server, so the count is converted to BIGINT. The
                // argument list is rendered as raw text inside COUNT(...).
                case "count":
                    return new SqlMethod("Convert", new SqlType("BIGINT"), new SqlRaw("COUNT(" + method.Parameters.ToString(this) + ")"));
                case "time":
                    return new SqlMethod("Convert", new SqlRaw("TIME"), new SqlMethod("GetDate"));
                // ISNULL takes the same parameter list that ifnull was given.
                case "ifnull":
                    return new SqlMethod("ISNULL", method.Parameters);
                case "collate":
                    // The collation is dropped and only the first argument is kept. First throws
                    // on an empty argument list, and a null first argument becomes NULL.
                    return method.Parameters.Parameters.First() ?? SqlValues.Null();
                case "rowid":
                    // rowid becomes a row number computed over SqlMethods.Now(), not a stored row
                    // identifier.
                    return SqlOperands.Over(SqlMethods.RowNumber(), SqlMethods.Now());
                // SUBSTRING needs a length, so substr(text, start) takes the rest of the text:
                // DATALENGTH counts bytes, never fewer than the characters.
                case "substr" when method.Parameters.Parameters.Count == 2:
                    // For example, substr(name, 3) becomes SUBSTRING(name, 3, DATALENGTH(name)).
                    return new SqlMethod("SUBSTRING", method.Parameters.Parameters.First(), method.Parameters.Parameters.Last(), new SqlMethod("DATALENGTH", method.Parameters.Parameters.First()));
                case "substr":
                    return new SqlMethod("SUBSTRING", method.Parameters.Parameters);
                case "instr":
                    // The arguments are swapped, because CHARINDEX takes the text to find first:
                    // instr(text, 'x') becomes CHARINDEX('x', text). With one argument, that
                    // argument is used in both places.
                    if (method.Parameters.Parameters.Any())
                        return new SqlMethod("CHARINDEX", method.Parameters.Parameters.Last(), method.Parameters.Parameters.First());
                    return new SqlMethod("CHARINDEX");
                case "rtrim":
                    // With two arguments, the call becomes a CASE that strips between one and
                    // eight repeats of the whole second argument from the end of the text. With
                    // one argument, the call is returned unchanged.
                    if (method.Parameters.Parameters.Count == 2)
                    {
                        var rtrimCase = new SqlCase();
                        var rtrimText = method.Parameters.Parameters.First();
                        var rtrimChars = method.Parameters.Parameters.Last();
                        var rtrimTextLength = SqlMethods.Length(rtrimText);
                        ISqlToken rtrimCharsLength;
                        // For a string literal, the length is computed here as a number rather
                        // than by a SQL call.
                        if (rtrimChars is SqlValue rtrimCharsValue && rtrimCharsValue.Value is string rtrimCharsString)
                            rtrimCharsLength = new SqlValue(rtrimCharsString.Length);
                        else
                            rtrimCharsLength = SqlMethods.Length(rtrimChars);

                        // Repeat counts are tried from 8 down to 1, and the first WHEN that holds
                        // wins, so the most repeats are removed. For example, rtrim('abxx', 'x')
                        // fails the length test for 8 to 5 repeats and the match test for 4 and 3,
                        // then matches 'xx' at 2 and gives LEFT('abxx', 2) = 'ab'. Repeats beyond
                        // eight stay in the text.
                        for (var i = 8; i >= 1; i--)
                        {
                            ISqlToken paramToCheck, lenToCompare;
                            if (i > 1)
                            {
                                // For a literal, the repeated text and its length are built here
                                // as literals, for example 'xxx' and 3 for three repeats.
                                if (rtrimChars is SqlValue endValue && endValue.Value is string endString)
                                {
                                    lenToCompare = new SqlValue((endString.Length * i));
                                    paramToCheck = new SqlValue(string.Concat(Enumerable.Repeat(endString, i)));
                                }
                                else
                                {
                                    // For a non-literal, the length is i times the SQL length, and
                                    // the repeated text is a CONCAT of i copies of the argument.
                                    lenToCompare = new SqlOperand(new SqlValue(i), "*", rtrimCharsLength);
                                    paramToCheck = new SqlMethod("Concat");
                                    for (var j = 0; j < i; j++)
                                    {
                                        ((SqlMethod)paramToCheck).Parameters.Add(rtrimChars);
                                    }
                                }
                            }
                            else
                            {
                                paramToCheck = rtrimChars;
                                lenToCompare = rtrimCharsLength;
                            }

                            // The length test keeps LEFT from getting a negative length.
                            rtrimCase.Add(new SqlWhen(
                                SqlOperands.And(new SqlOperand(SqlMethods.Length(rtrimText), ">=", lenToCompare),
                                    SqlOperands.Equals(paramToCheck, new SqlMethod("RIGHT", rtrimText, lenToCompare))),
                                new SqlMethod("LEFT", rtrimText, SqlOperands.Minus(rtrimTextLength, lenToCompare))));
                        }
                        // If no number of repeats matches, the text is returned unchanged.
                        rtrimCase.AddDefault(method.Parameters.Parameters.First());
                        return rtrimCase;
                    }
                    return method;
                case "min":
                    // With fewer than two arguments, min is the aggregate and is returned
                    // unchanged.
                    if (method.Parameters.Parameters.Count < 2)
                        return method;
                    var minCase = new SqlCase();
                    var minParams = method.Parameters.Parameters.ToArray();
                    // Each argument except the last gets a WHEN that tests it is <= every other
                    // argument. For min(3, 1, 2), 3 fails, then 1 <= 3 and 1 <= 2 holds, giving 1.
                    for (var x = 0; x < minParams.Length - 1; x++)
                    {
                        var comparisons = new List<ISqlToken>();
                        for (var y = 0; y < minParams.Length; y++)
                        {
                            if (x != y)
                                comparisons.Add(new SqlOperand(minParams[x], "<=", minParams[y]));
                        }
                        minCase.Add(new SqlWhen(SqlOperands.And(comparisons), minParams[x]));
                    }
                    // The last argument is the result when no earlier one is the smallest. Because
                    // every WHEN compares against every argument, a NULL anywhere makes all of
                    // them fail, and the last argument is returned.
                    minCase.AddDefault(method.Parameters.Parameters.Last());
                    return minCase;
                case "max":
                    // Same as min, with >= comparisons; the aggregate form with one argument is
                    // left unchanged.
                    if (method.Parameters.Parameters.Count < 2)
                        return method;
                    var maxCase = new SqlCase();
                    var maxParams = method.Parameters.Parameters.ToArray();
                    for (var x = 0; x < maxParams.Length - 1; x++)
                    {
                        var comparisons = new List<ISqlToken>();
                        for (var y = 0; y < maxParams.Length; y++)
                        {
                            if (x != y)
                                comparisons.Add(new SqlOperand(maxParams[x], ">=", maxParams[y]));
                        }
                        maxCase.Add(new SqlWhen(SqlOperands.And(comparisons), maxParams[x]));
                    }
                    maxCase.AddDefault(method.Parameters.Parameters.Last());
                    return maxCase;
                case "ltrim":
                    // Mirrors rtrim at the start of the text, using LEFT to compare and RIGHT to
                    // keep the rest. For example, ltrim('xxab', 'x') gives RIGHT('xxab', 2) =
                    // 'ab'.
                    if (method.Parameters.Parameters.Count == 2)
                    {
                        var ltrimCase = new SqlCase();
                        var ltrimText = method.Parameters.Parameters.First();
                        var ltrimChars = method.Parameters.Parameters.Last();
                        var ltrimTextLength = SqlMethods.Length(ltrimText);
                        ISqlToken ltrimCharsLength;
                        if (ltrimChars is SqlValue ltrimCharsValue && ltrimCharsValue.Value is string ltrimCharsString)
                            ltrimCharsLength = new SqlValue(ltrimCharsString.Length);
                        else
                            ltrimCharsLength = SqlMethods.Length(ltrimChars);

                        for (var i = 8; i >= 1; i--)
                        {
                            ISqlToken paramToCheck, lenToCompare;
                            if (i > 1)
                            {
                                if (ltrimChars is SqlValue startValue && startValue.Value is string startString)
                                {
                                    lenToCompare = new SqlValue((startString.Length * i));
                                    paramToCheck = new SqlValue(string.Concat(Enumerable.Repeat(startString, i)));
                                }
                                else
                                {
                                    lenToCompare = new SqlOperand(new SqlValue(i), "*", ltrimCharsLength);
                                    paramToCheck = new SqlMethod("Concat");
                                    for (var j = 0; j < i; j++)
                                    {
                                        ((SqlMethod)paramToCheck).Parameters.Add(ltrimChars);
                                    }
                                }
                            }
                            else
                            {
                                paramToCheck = ltrimChars;
                                lenToCompare = ltrimCharsLength;
                            }

                            // As with rtrim, the length test keeps RIGHT from getting a negative
                            // length.
                            ltrimCase.Add(new SqlWhen(
                                SqlOperands.And(new SqlOperand(SqlMethods.Length(ltrimText), ">=", lenToCompare),
                                    SqlOperands.Equals(paramToCheck, new SqlMethod("LEFT", ltrimText, lenToCompare))),
                                new SqlMethod("RIGHT", ltrimText, SqlOperands.Minus(ltrimTextLength, lenToCompare))));
                        }
                        ltrimCase.AddDefault(method.Parameters.Parameters.First());
                        return ltrimCase;
                    }
                    return method;
                case "group_concat":
                    // With a single argument, STRING_AGG is given SQLite's default separator ','.
                    if (method.Parameters.Parameters.Count < 2)
                        return new SqlMethod("STRING_AGG", new SqlRaw(method.Parameters.ToString(this) + ", ','"));
                    // The last argument is taken as the separator, and all earlier ones are
                    // aggregated.
                    var separatorToken = method.Parameters.Parameters.Last();
                    string separator;
                    if (separatorToken is SqlValue separatorValue && separatorValue.Value is string separatorText)
                    {
                        // A literal separator is quoted without the N prefix by the shared SQL
                        // Server syntax.
                        separator = Syntax.SqlServer.GetEscapedString(separatorText, false);
                    }
                    else
                    {
                        separator = separatorToken.ToString(this);
                        // A separator that renders as N'...' loses its N, leaving a plain quoted
                        // string.
                        if (separator.StartsWith("N'") && separator.EndsWith("'"))
                            separator = separator.Remove(0, 1);
                    }
                    // The earlier arguments are rendered as a list and written as raw text,
                    // followed by ", " and the separator.
                    return new SqlMethod("STRING_AGG", new SqlRaw(new SqlList(method.Parameters.Parameters.Take(method.Parameters.Parameters.Count - 1)).ToString(this) + ", " + separator));
            }

            return base.Polyfill(method);
        }

        /// <summary>
        /// With no fallback given, the token is returned as is, with no ISNULL wrapper.
        /// </summary>
        public override string GetCoalesce(ISqlToken sqlToken, ISqlToken valueIfNull)
        {
            if (valueIfNull == null) return sqlToken.ToString(this);
            return "ISNULL(" + sqlToken.ToString(this) + ", " + valueIfNull.ToString(this) + ")";
        }

        /// <summary>
        /// Null gives NULL, and raw names go out as written. Other names are put in brackets with
        /// each ] doubled, so a]b becomes [a]]b].
        /// </summary>
        public override string GetEscapedName(SqlName columnName)
        {
            // Handle null or empty value
            if (columnName.Value == null) return "NULL";

            // Handle the "raw" type
            if (columnName.IsRaw) return columnName.Value;

            // Standard string types
            return "[" + columnName.Value.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Null gives the NULL keyword, not a quoted string. Otherwise the base overload quotes the
        /// text, and useUtf adds the N prefix for a Unicode literal.
        /// </summary>
        public string GetEscapedString(string textInput, bool useUtf)
        {
            if (textInput == null) return "NULL";
            if (useUtf) return "N" + GetEscapedString(textInput);
            return GetEscapedString(textInput);
        }

        /// <summary>
        /// Null and DBNull give NULL. Otherwise the value's runtime type selects its escape
        /// function from the table.
        /// </summary>
        public override string GetObject(object objectToConvert)
        {
            // Handle null or empty value
            if (objectToConvert == null || objectToConvert == DBNull.Value) return "NULL";

            // Get the underlying type
            var type = System.Nullable.GetUnderlyingType(objectToConvert.GetType()) ?? objectToConvert.GetType();

            if (type == null) throw new InvalidOperationException();

            // Handle known type
            if (_valueEscape.TryGetValue(type, out var escapeFunction))
                return escapeFunction(objectToConvert);

            // A type missing from the table is written as its ToString text in a non-Unicode
            // quoted string.
            return GetEscapedString(objectToConvert.ToString(), false);
        }

        /// <summary>
        /// Wraps the literal in a CONVERT to the column type. For example, 5 with an Int64 column
        /// gives CONVERT(BIGINT, 5).
        /// </summary>
        public override string GetObject(object objectToConvert, EtlColumnDataType dbType, bool forceCast = false)
        {
            return "CONVERT(" + GetColumnType(dbType) + ", " + GetObject(objectToConvert) + ")";
        }

        /// <summary>
        /// Gives the SqlDbType for a column type. Types with no case here throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public SqlDbType GetRealColumnType(EtlColumnDataType itemDataType)
        {
            // Convert the dbtype

            switch (itemDataType.DbType)
            {
                case DbType.AnsiString:
                    return SqlDbType.VarChar;
                case DbType.Binary:
                    return SqlDbType.Binary;
                case DbType.Boolean:
                    return SqlDbType.Bit;
                case DbType.Currency:
                    return SqlDbType.Money;
                case DbType.Date:
                    return SqlDbType.Date;
                case DbType.DateTime:
                    return SqlDbType.DateTime;
                case DbType.Decimal:
                    return SqlDbType.Decimal;
                case DbType.Double:
                    return SqlDbType.Float;
                case DbType.Guid:
                    return SqlDbType.UniqueIdentifier;
                case DbType.Int16:
                    return SqlDbType.SmallInt;
                case DbType.Int32:
                    return SqlDbType.Int;
                case DbType.Int64:
                    return SqlDbType.BigInt;
                case DbType.Object:
                    return SqlDbType.Variant;
                case DbType.Byte:
                case DbType.SByte:
                    return SqlDbType.TinyInt;
                case DbType.Single:
                    return SqlDbType.Real;
                case DbType.String:
                    return SqlDbType.NVarChar;
                case DbType.Time:
                    return SqlDbType.Time;
                // Unsigned types map to the signed type of the same width.
                case DbType.UInt16:
                    return SqlDbType.SmallInt;
                case DbType.UInt32:
                    return SqlDbType.Int;
                case DbType.UInt64:
                    return SqlDbType.BigInt;
                case DbType.VarNumeric:
                    return SqlDbType.Decimal;
                case DbType.AnsiStringFixedLength:
                    return SqlDbType.Char;
                case DbType.StringFixedLength:
                    return SqlDbType.NChar;
                case DbType.Xml:
                    return SqlDbType.Xml;
                case DbType.DateTime2:
                    return SqlDbType.DateTime2;
                case DbType.DateTimeOffset:
                    return SqlDbType.DateTimeOffset;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// isMax holds when there is no length, or a single length that is zero or less or
        /// int.MaxValue. For example, [] and [-1] count as max, while [100] and [18, 2] do not.
        /// </summary>
        public override string GetColumnType(EtlColumnDataType itemDataType)
        {
            // Is the variable a MAX size?
            var isMax = itemDataType.DbLength.Length == 0 || (itemDataType.DbLength.Length == 1 && (itemDataType.DbLength[0] <= 0 || itemDataType.DbLength[0] == int.MaxValue));

            // Convert the dbtype
            switch (itemDataType.DbType)
            {
                case DbType.AnsiString:
                    // Lengths above 4000 also become MAX: [100] gives VARCHAR(100) and [5000]
                    // gives VARCHAR(MAX). A second length value is ignored for strings.
                    if (isMax || itemDataType.DbLength[0] > 4000)
                        return "VARCHAR(MAX)";
                    return "VARCHAR(" + itemDataType.DbLength[0] + ")";
                case DbType.String:
                    if (isMax || itemDataType.DbLength[0] > 4000)
                        return "NVARCHAR(MAX)";
                    return "NVARCHAR(" + itemDataType.DbLength[0] + ")";
                case DbType.AnsiStringFixedLength:
                    // Fixed-length types above 4000, or at max, become variable-length MAX types
                    // instead of CHAR or NCHAR.
                    if (isMax || itemDataType.DbLength[0] > 4000)
                        return "VARCHAR(MAX)";
                    return "CHAR(" + itemDataType.DbLength[0] + ")";
                case DbType.StringFixedLength:
                    if (isMax || itemDataType.DbLength[0] > 4000)
                        return "NVARCHAR(MAX)";
                    return "NCHAR(" + itemDataType.DbLength[0] + ")";
                case DbType.Binary:
                    if (isMax || itemDataType.DbLength[0] > (4000))
                        return "VARBINARY(MAX)";
                    return "VARBINARY(" + itemDataType.DbLength[0] + ")";
                case DbType.Boolean:
                    return SqlDbType.Bit.ToString("G").ToUpperInvariant();
                case DbType.Currency:
                    return SqlDbType.Money.ToString("G").ToUpperInvariant();
                case DbType.Decimal:
                case DbType.VarNumeric:
                    if (isMax)
                        return SqlDbType.Decimal.ToString("G").ToUpperInvariant();
                    // All length values are written as precision and scale, so [18, 2] gives
                    // DECIMAL(18,2). A max length gives plain DECIMAL.
                    return SqlDbType.Decimal.ToString("G").ToUpperInvariant() + "(" + string.Join(",", itemDataType.DbLength.Select(l => l.ToString())) + ")";
                case DbType.Date:
                case DbType.DateTime:
                case DbType.DateTime2:
                    // Uses the DbType name itself, giving DATE, DATETIME or DATETIME2 with no
                    // precision.
                    return itemDataType.DbType.ToString("G").ToUpperInvariant();
                case DbType.Double:
                    if (isMax)
                        return SqlDbType.Float.ToString("G").ToUpperInvariant();
                    // Written as Float(n) without upper-casing; T-SQL type names do not depend on
                    // case. Time below works the same way.
                    return SqlDbType.Float.ToString("G") + "(" + string.Join(",", itemDataType.DbLength.Select(l => l.ToString())) + ")";
                case DbType.Guid:
                    return SqlDbType.UniqueIdentifier.ToString("G").ToUpperInvariant();
                case DbType.Int16:
                    return SqlDbType.SmallInt.ToString("G").ToUpperInvariant();
                case DbType.Int32:
                    return SqlDbType.Int.ToString("G").ToUpperInvariant();
                case DbType.Int64:
                    return SqlDbType.BigInt.ToString("G").ToUpperInvariant();
                case DbType.Single:
                    return SqlDbType.Real.ToString("G").ToUpperInvariant();
                case DbType.Time:
                    if (isMax)
                        return SqlDbType.Time.ToString("G").ToUpperInvariant();
                    return SqlDbType.Time.ToString("G") + "(" + string.Join(",", itemDataType.DbLength.Select(l => l.ToString())) + ")";
                case DbType.UInt16:
                    return SqlDbType.SmallInt.ToString("G").ToUpperInvariant();
                case DbType.UInt32:
                    return SqlDbType.Int.ToString("G").ToUpperInvariant();
                case DbType.UInt64:
                    return SqlDbType.BigInt.ToString("G").ToUpperInvariant();
                case DbType.DateTimeOffset:
                    return SqlDbType.DateTimeOffset.ToString("G").ToUpperInvariant();
                case DbType.Object:
                    // Written by hand, because the SqlDbType name Variant is not a T-SQL type
                    // name.
                    return "SQL_VARIANT";
                case DbType.Xml:
                    return SqlDbType.Xml.ToString("G").ToUpperInvariant();
                case DbType.Byte:
                case DbType.SByte:
                    return SqlDbType.TinyInt.ToString("G").ToUpperInvariant();
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Converts whole SQLite script text, not a token tree, by handing it to
        /// SqliteToSqlServerSyntaxConverter.
        /// </summary>
        public override string Polyfill(string code)
        {
            return SqliteToSqlServerSyntaxConverter.Convert(code);
        }
    }
}
