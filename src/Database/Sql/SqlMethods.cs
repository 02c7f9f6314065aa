/*
 * Builds SQL expression trees out of token objects and turns them into SQL text for a given
 * Syntax. SqlMethods is a set of factories that wrap a function name and its argument tokens in a
 * SqlMethod. SqlName holds an identifier that is escaped by the syntax unless marked raw.
 * SqlOperand joins a left token, an operator and a right token. It asks the syntax for a polyfill
 * before rendering and puts parentheses around nested AND/OR children. The + operators on both
 * structs chain tokens into one flat SqlList with an empty separator.
 */
using System;
using System.Collections.Generic;

namespace Calsafen.ETL.Lib.Database.Sql
{
    /// <summary>
    /// Each factory returns a new SqlMethod named after a SQL function, with the given tokens as
    /// its arguments in the order passed. No argument counts are checked here; only Now(DateType)
    /// validates its input.
    /// </summary>
    public static class SqlMethods
    {
        /// <summary>
        /// <see href="https://dev.mysql.com/doc/refman/8.4/en/flow-control-functions.html#operator_if">MySql reference</see>
        /// and <see href="https://www.sqlite.org/lang_corefunc.html#iif">Sqlite reference</see>
        /// </summary>
        public static SqlMethod Iif(ISqlToken condition, ISqlToken whenTrue, ISqlToken whenFalse)
            => new SqlMethod("Iif", condition, whenTrue, whenFalse);

        /// <summary>
        /// Nests two Iif calls: the outer one tests token = NULL, the inner one tests whether the
        /// trimmed token equals the empty string, and otherwise the trimmed token is returned. For
        /// example '  ' trims to '' and gives NULL, while ' ab ' gives 'ab'. Trim(token) is built
        /// twice, so the token appears three times in the resulting expression.
        /// </summary>
        public static SqlMethod Compact(ISqlToken token)
            => Iif(
                new SqlOperand(token, "=", SqlValues.Null()), SqlValues.Null(),
                Iif(
                    new SqlOperand(Trim(token), "=", new SqlValue(string.Empty)),
                    SqlValues.Null(),
                    Trim(token)
                )
            );

        public static ISqlToken Trim(ISqlToken token)
            => new SqlMethod("Trim", token);

        public static ISqlToken Trim(ISqlToken token, ISqlToken separator)
            => new SqlMethod("Trim", token, separator);

        /// <summary>
        /// The integer code becomes a single SqlValue argument; for example Char(65) yields the
        /// method Char with the value 65.
        /// </summary>
        public static SqlMethod Char(int asciiCode)
            => new SqlMethod("Char", new SqlValue(asciiCode));

        /// <summary>
        /// Starts from a method with no parameters and appends the array afterwards, so an empty
        /// call yields a Coalesce with no arguments.
        /// </summary>
        public static SqlMethod Coalesce(params ISqlToken[] parameters)
        {
            var method = new SqlMethod("Coalesce");
            method.Parameters.AddRange(parameters);
            return method;
        }

        public static SqlMethod Coalesce(IEnumerable<ISqlToken> parameters)
            => new SqlMethod("Coalesce", parameters);

        public static SqlMethod Coalesce(ISqlToken expression1, ISqlToken expression2)
            => new SqlMethod("Coalesce", expression1, expression2);

        public static SqlMethod Coalesce(ISqlToken expression1, ISqlToken expression2, ISqlToken expression3)
            => new SqlMethod("Coalesce", expression1, expression2, expression3);

        /// <summary>
        /// The trailing array is handed to the SqlMethod constructor after the three fixed tokens.
        /// The variadic overloads of Sum, Avg, Min and Max below have the same shape.
        /// </summary>
        public static SqlMethod Coalesce(ISqlToken expression1, ISqlToken expression2, ISqlToken expression3, params ISqlToken[] expressions)
            => new SqlMethod("Coalesce", expression1, expression2, expression3, expressions);

        public static SqlMethod Count(ISqlToken expression)
            => new SqlMethod("Count", expression);

        /// <summary>
        /// Takes no arguments and adds no OVER clause; any windowing has to be attached by the
        /// caller.
        /// </summary>
        public static SqlMethod RowNumber()
            => new SqlMethod("ROW_NUMBER");

        public static SqlMethod Upper(ISqlToken expression)
            => new SqlMethod("Upper", expression);

        public static SqlMethod Lower(ISqlToken expression)
            => new SqlMethod("Lower", expression);

        public static SqlMethod LeftTrim(ISqlToken expression)
            => new SqlMethod("ltrim", expression);

        public static SqlMethod LeftTrim(ISqlToken expression, ISqlToken separator)
            => new SqlMethod("ltrim", expression, separator);

        public static SqlMethod RightTrim(ISqlToken expression, ISqlToken separator)
            => new SqlMethod("rtrim", expression, separator);

        public static SqlMethod RightTrim(ISqlToken expression)
            => new SqlMethod("rtrim", expression);

        /// <summary>
        /// Maps to nullif, which in SQL yields NULL when both expressions are equal and the first
        /// expression otherwise.
        /// </summary>
        public static SqlMethod NullIfBothEqual(ISqlToken expression1, ISqlToken expression2)
            => new SqlMethod("nullif", expression1, expression2);

        public static SqlMethod NewId()
            => new SqlMethod("NewId");

        /// <summary>
        /// Combines both flags (value 3), which selects the full date-and-time format in the
        /// overload below.
        /// </summary>
        public static SqlMethod Now()
            => Now(DateType.Date | DateType.Time);

        public static SqlMethod Replace(ISqlToken stringToChange, ISqlToken lookFor, ISqlToken replaceWith)
            => new SqlMethod("REPLACE", stringToChange, lookFor, replaceWith);

        public static SqlMethod Length(ISqlToken sqlColumn)
            => new SqlMethod("Length", sqlColumn);

        /// <summary>
        /// The switch matches exact flag values, so Date (1), Time (2) and Date | Time (3) are
        /// accepted. Zero or any other value throws an ArgumentException without a message. Each
        /// case passes only the strftime format string as the single argument, for example Date
        /// gives "%Y-%m-%d".
        /// </summary>
        public static SqlMethod Now(DateType dateFormat)
        {
            switch (dateFormat)
            {
                case DateType.Time:
                    return new SqlMethod("Strftime", new SqlValue("%H:%M:%S"));
                case DateType.Date:
                    return new SqlMethod("Strftime", new SqlValue("%Y-%m-%d"));
                case DateType.Date | DateType.Time:
                    return new SqlMethod("Strftime", new SqlValue("%Y-%m-%d %H:%M:%S"));
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Uses SqlValues.Star() as the argument, giving the Count(*) form rather than counting one
        /// expression.
        /// </summary>
        public static SqlMethod Count() => new SqlMethod("Count", SqlValues.Star());
        public static SqlMethod Sum(IEnumerable<ISqlToken> select) => new SqlMethod("Sum", select);
        public static SqlMethod Sum(ISqlToken select) => new SqlMethod("Sum", select);
        public static SqlMethod Sum(ISqlToken select1, ISqlToken select2) => new SqlMethod("Sum", select1, select2);
        public static SqlMethod Sum(ISqlToken select1, ISqlToken select2, ISqlToken select3) => new SqlMethod("Sum", select1, select2, select3);

        public static SqlMethod Sum(ISqlToken select1, ISqlToken select2, ISqlToken select3, params ISqlToken[] selects)
            => new SqlMethod("Sum", select1, select2, select3, selects);
        public static SqlMethod Avg(IEnumerable<ISqlToken> select) => new SqlMethod("Avg", select);
        public static SqlMethod Avg(ISqlToken select1, ISqlToken select2) => new SqlMethod("Avg", select1, select2);
        public static SqlMethod Avg(ISqlToken select) => new SqlMethod("Avg", select);
        public static SqlMethod Avg(ISqlToken select1, ISqlToken select2, ISqlToken select3) => new SqlMethod("Avg", select1, select2, select3);

        public static SqlMethod Avg(ISqlToken select1, ISqlToken select2, ISqlToken select3, params ISqlToken[] selects)
            => new SqlMethod("Avg", select1, select2, select3, selects);
        public static SqlMethod Min(IEnumerable<ISqlToken> select) => new SqlMethod("Min", select);
        public static SqlMethod Min(ISqlToken select) => new SqlMethod("Min", select);
        public static SqlMethod Min(ISqlToken select1, ISqlToken select2) => new SqlMethod("Min", select1, select2);
        public static SqlMethod Min(ISqlToken select1, ISqlToken select2, ISqlToken select3) => new SqlMethod("Min", select1, select2, select3);

        public static SqlMethod Min(ISqlToken select1, ISqlToken select2, ISqlToken select3, params ISqlToken[] selects)
            => new SqlMethod("Min", select1, select2, select3, selects);
        public static SqlMethod Max(IEnumerable<ISqlToken> select) => new SqlMethod("Max", select);
        public static SqlMethod Max(ISqlToken select) => new SqlMethod("Max", select);
        public static SqlMethod Max(ISqlToken select1, ISqlToken select2) => new SqlMethod("Max", select1, select2);
        public static SqlMethod Max(ISqlToken select1, ISqlToken select2, ISqlToken select3) => new SqlMethod("Max", select1, select2, select3);

        public static SqlMethod Max(ISqlToken select1, ISqlToken select2, ISqlToken select3, params ISqlToken[] selects)
            => new SqlMethod("Max", select1, select2, select3, selects);

        /// <summary>
        /// These are flags, so callers combine them with | and Now(DateType) dispatches on the
        /// combined value.
        /// </summary>
        [Flags]
        public enum DateType
        {
            Date = 1,
            Time = 2
        }
    }
    /// <summary>
    /// A default instance has a null value and IsRaw false, so it goes through the syntax's
    /// escaping like any other non-raw name.
    /// </summary>
    public readonly struct SqlName : ISqlToken
    {
        private readonly string _value;
        private readonly bool _isRaw;
        public SqlName(string value, bool isRaw)
        {
            _value = value;
            _isRaw = isRaw;
        }
        public SqlName(string value)
        {
            _value = value;
            _isRaw = false;
        }

        public string Value => _value;
        public bool IsRaw => _isRaw;

        /// <summary>
        /// The explicit cast returns the stored text unescaped, while the implicit conversion from
        /// string always creates a non-raw name, so plain strings used as names are escaped when
        /// rendered.
        /// </summary>
        public static explicit operator string(SqlName name) => name.Value;
        public static implicit operator SqlName(string name) => new SqlName(name, false);
        /// <summary>
        /// A raw name is emitted verbatim. Otherwise Syntax.GetEscapedName produces the quoted form
        /// for that dialect. The parameterless ToString below uses SQLite.
        /// </summary>
        public string ToString(Syntax syntax)
            => this.IsRaw
            ? this.Value
            : syntax.GetEscapedName(this.Value);
        public override string ToString() => this.ToString(Syntax.SQLite);
        /// <summary>
        /// If the right side is already a SqlList with an empty separator, its parameters are
        /// spliced in instead of nesting the list. For example a + (b + c) yields one list [a, b,
        /// c] rather than [a, [b, c]].
        /// </summary>
        public static ISqlToken operator +(SqlName t1, ISqlToken t2)
            => t2 is SqlList second && second.Separator == string.Empty
            ? new SqlList(string.Empty).Add(t1).AddRange(second.Parameters)
            : new SqlList(string.Empty).Add(t1).Add(t2);
    }
    /// <summary>
    /// The operator is stored as plain text and written between the two sides, so any operator
    /// string the caller passes, such as "=", "IS", "AND" or "LIKE", ends up in the output.
    /// </summary>
    public readonly struct SqlOperand : ISqlTokenWithPolyfill, ISqlTokenConvertibleToAs, ISqlToken
    {
        private readonly ISqlToken _left;
        private readonly string _operand;
        private readonly ISqlToken _right;
        /// <summary>
        /// An operand without operator: it renders as the token alone.
        /// </summary>
        public SqlOperand(ISqlToken token) : this(token, null, null)
        {
        }

        /// <summary>
        /// Compares a column with a value; an equality with no value tests for NULL.
        /// </summary>
        public SqlOperand(string? tableName, string columnName, string operand, ISqlToken? value)
            : this(new SqlColumn(tableName, columnName), value is null && operand is "=" or "==" ? "IS" : operand, value ?? SqlValues.Null())
        {
        }

        /// <summary>
        /// No argument is checked. A null operator or null side is handled at render time in
        /// ToString.
        /// </summary>
        public SqlOperand(ISqlToken left, string operand, ISqlToken right)
        {
            _left = left;
            _operand = operand;
            _right = right;
        }

        public ISqlToken Left => _left;
        public string Operand => _operand;
        public ISqlToken Right => _right;

        public SqlAs As(SqlName alias) => new SqlAs(this, alias);
        public override string ToString() => this.ToString(Syntax.SQLite);
        public string ToString(Syntax syntax) => this.ToString(syntax, PolyFillMethod.Default);
        /// <summary>
        /// PolyFillMethod.Default lets the syntax replace this node. DisableOnRoot skips that
        /// lookup for this node only, and Disable skips it here and, through the method passed on,
        /// in the children that accept a polyfill method.
        /// </summary>
        public string ToString(Syntax syntax, PolyFillMethod polyFillMethod)
        {
            // When the syntax returns a replacement, it is rendered instead of this node. A
            // replacement that supports polyfills gets DisableOnRoot, so its own root is not
            // looked up again, while its children still are.
            if (polyFillMethod == PolyFillMethod.Default && syntax.Polyfill(this) is var polyfill && polyfill != null)
            {
                return polyfill is ISqlTokenWithPolyfill polyfillWithPolyfill
                    ? polyfillWithPolyfill.ToString(syntax, PolyFillMethod.DisableOnRoot)
                    : polyfill.ToString(syntax);
            }
            // When an operator is present, a missing side becomes the NULL literal; for example a
            // left column with a null right side and "IS" renders as column IS NULL. Without an
            // operator, a missing side stays null.
            var left = this.Left ?? (ISqlToken)(this.Operand != null ? SqlValues.Null() : (SqlValue)null);
            var right = this.Right ?? (ISqlToken)(this.Operand != null ? SqlValues.Null() : (SqlValue)null);
            // Maps the mode for children: DisableOnRoot becomes Default one level down, Disable
            // stays Disable, and Default stays Default.
            var method = polyFillMethod == PolyFillMethod.DisableOnRoot
                ? PolyFillMethod.Default
                : polyFillMethod == PolyFillMethod.Disable
                ? PolyFillMethod.Disable
                : PolyFillMethod.Default;
            // These branches are only reached when Operand is null, because otherwise both sides
            // were filled in above. The operator is dropped and the present side is rendered
            // alone, or NULL when both are missing, as for the single-token constructor.
            if (right == null)
                if (left == null)
                    return SqlValues.Null().ToString(syntax);
                else
                    return left is ISqlTokenWithPolyfill l
                        ? l.ToString(syntax, method)
                        : left.ToString(syntax);
            else if (left == null)
                return right is ISqlTokenWithPolyfill r
                    ? r.ToString(syntax, method)
                    : right.ToString(syntax);
            bool isLeftSqlRaw, isRightSqlRaw;
            // Under AND, a raw SQL child or a child that is itself an AND or an OR is wrapped in
            // parentheses, so a AND (b AND c) keeps its grouping in the text. Operator names are
            // matched ignoring case.
            if (this.Operand.Equals("AND", StringComparison.OrdinalIgnoreCase))
            {
                isRightSqlRaw = right is SqlRaw
                  || (right is SqlOperand _rightSqlOperand
                      && ("AND".Equals(_rightSqlOperand.Operand, StringComparison.OrdinalIgnoreCase)
                          || "OR".Equals(_rightSqlOperand.Operand, StringComparison.OrdinalIgnoreCase))
                      );
                isLeftSqlRaw = left is SqlRaw
                   || (left is SqlOperand _leftSqlOperand
                       && ("AND".Equals(_leftSqlOperand.Operand, StringComparison.OrdinalIgnoreCase)
                           || "OR".Equals(_leftSqlOperand.Operand, StringComparison.OrdinalIgnoreCase))
                       );
            }
            else if (this.Operand.Equals("OR", StringComparison.OrdinalIgnoreCase))
            {
                // Under OR, only a raw child or a nested OR is wrapped. An AND child is left bare
                // because AND binds tighter, so a OR b AND c keeps the grouping a OR (b AND c).
                isRightSqlRaw = right is SqlRaw
                  || (right is SqlOperand _rightSqlOperand
                      && "OR".Equals(_rightSqlOperand.Operand, StringComparison.OrdinalIgnoreCase)
                      );
                isLeftSqlRaw = left is SqlRaw
                   || (left is SqlOperand _leftSqlOperand
                       && "OR".Equals(_leftSqlOperand.Operand, StringComparison.OrdinalIgnoreCase)
                       );
            }
            else
            {
                // For any other operator, such as "=" or "IS", neither side gets parentheses.
                isRightSqlRaw = false;
                isLeftSqlRaw = false;
            }
            // Children that accept a polyfill method receive the mapped mode; other tokens render
            // with the syntax alone. The parentheses decided above are added around either form.
            var leftToken = left is ISqlTokenWithPolyfill l1
                ? isLeftSqlRaw
                    ? $"({l1.ToString(syntax, method)})"
                    : l1.ToString(syntax, method)
                : isLeftSqlRaw
                    ? $"({left.ToString(syntax)})"
                    : left.ToString(syntax);
            var rightToken = right is ISqlTokenWithPolyfill r1
                ? isRightSqlRaw
                    ? $"({r1.ToString(syntax, method)})"
                    : r1.ToString(syntax, method)
                : isRightSqlRaw
                    ? $"({right.ToString(syntax)})"
                    : right.ToString(syntax);
            // The result is the two sides joined by the operator with single spaces, for example
            // "a AND (b OR c)".
            return $"{leftToken} {this.Operand} {rightToken}";
        }
        /// <summary>
        /// This has the same flattening rule as on SqlName: a right-hand SqlList with an empty
        /// separator is spliced into the new list rather than nested.
        /// </summary>
        public static ISqlToken operator +(SqlOperand t1, ISqlToken t2)
            => t2 is SqlList second && second.Separator == string.Empty
            ? new SqlList(string.Empty).Add(t1).AddRange(second.Parameters)
            : new SqlList(string.Empty).Add(t1).Add(t2);
    }
}
