namespace Calsafen.ETL.Lib.Database.Sql;

/// <summary>
/// Easier to use SqlOperand helpers
/// </summary>
public static class SqlOperands
{
    /// <summary>
    /// Left = Right
    /// </summary>
    /// <param name="left"></param>
    /// <param name="right"></param>
    /// <returns></returns>
    public static SqlOperand Equals(ISqlToken left, ISqlToken right)
        => new(left, Operators.Equals, right);

    /// <summary>
    /// Left = Right
    /// </summary>
    /// <param name="leftColumnName"></param>
    /// <param name="right"></param>
    /// <returns></returns>
    public static SqlOperand Equals(string leftColumnName, ISqlToken right)
        => Equals(new SqlColumn(leftColumnName), right);

    /// <summary>
    /// Left = '[try to escape brackets]Right[escap brackets]'
    /// </summary>
    /// <param name="leftColumnName"></param>
    /// <param name="rightValue"></param>
    /// <returns></returns>
    public static SqlOperand Equals(string leftColumnName, string rightValue)
        => Equals(new SqlColumn(leftColumnName), new SqlValue(rightValue));

    /// <summary>
    /// left IS NULL
    /// </summary>
    /// <param name="left"></param>
    /// <returns></returns>
    public static SqlOperand IsNull(ISqlToken left)
        => new(left, Operators.IsNull, SqlValues.Null());

    /// <summary>
    /// left IS NULL
    /// </summary>
    /// <param name="leftColumn"></param>
    /// <returns></returns>
    public static SqlOperand IsNull(string leftColumn)
        => new(new SqlColumn(leftColumn), Operators.IsNull, SqlValues.Null());

    /// <summary>
    /// left IS NOT NULL
    /// </summary>
    /// <param name="left"></param>
    /// <returns></returns>
    public static SqlOperand IsNotNull(ISqlToken left)
        => new(left, Operators.IsNotNull, SqlValues.Null());

    /// <summary>
    /// left IS NOT NULL
    /// </summary>
    /// <param name="leftColumn"></param>
    /// <returns></returns>
    public static SqlOperand IsNotNull(string leftColumn)
        => new(new SqlColumn(leftColumn), Operators.IsNotNull, SqlValues.Null());

    /// <summary>
    /// left LIKE '[try to escape brackets]likeString[escap brackets]'
    /// </summary>
    /// <param name="left"></param>
    /// <param name="likeString"></param>
    /// <returns></returns>
    public static SqlOperand Like(ISqlToken left, string likeString)
        => new(left, Operators.Like, new SqlValue(likeString));

    /// <summary>
    /// lookFor IN (lookIn)
    /// </summary>
    /// <param name="lookFor"></param>
    /// <param name="lookIn"></param>
    /// <returns></returns>
    public static SqlOperand In(ISqlToken lookFor, ISqlToken lookIn)
        => new(lookFor, Operators.In, new SqlDecorator(Operators.Parenthesis, lookIn, Operators.ParenthesisClose));

    /// <summary>
    /// lookFor IN (lookIn)
    /// </summary>
    /// <param name="lookFor"></param>
    /// <param name="lookIn"></param>
    /// <returns></returns>
    public static SqlOperand In(ISqlToken lookFor, IEnumerable<ISqlToken> lookIn)
        => new(lookFor, Operators.In, new SqlDecorator(Operators.Parenthesis, new SqlList(lookIn), Operators.ParenthesisClose));

    /// <summary>
    /// lookFor IN (lookIn)
    /// </summary>
    /// <param name="lookFor"></param>
    /// <param name="lookIn"></param>
    /// <returns></returns>
    public static SqlOperand In(ISqlToken lookFor, ISqlToken lookIn1, ISqlToken lookIn2)
        => new(lookFor, Operators.In, new SqlDecorator(Operators.Parenthesis, new SqlList(lookIn1, lookIn2), Operators.ParenthesisClose));

    /// <summary>
    /// lookFor IN (lookIn)
    /// </summary>
    /// <param name="lookFor"></param>
    /// <param name="lookIn"></param>
    /// <returns></returns>
    public static SqlOperand In(ISqlToken lookFor, ISqlToken lookIn1, ISqlToken lookIn2, ISqlToken lookIn3)
        => new(lookFor, Operators.In, new SqlDecorator(Operators.Parenthesis, new SqlList(lookIn1, lookIn2, lookIn3), Operators.ParenthesisClose));

    /// <summary>
    /// lookFor IN (lookIn...)
    /// </summary>
    /// <param name="lookFor"></param>
    /// <param name="lookIn"></param>
    /// <returns></returns>
    public static SqlOperand In(ISqlToken lookFor, ISqlToken lookIn1, ISqlToken lookIn2, ISqlToken lookIn3, params ISqlToken[] lookIn)
        => new(lookFor, Operators.In, new SqlDecorator(Operators.Parenthesis, new SqlList(lookIn1, lookIn2, lookIn3).AddRange(lookIn), Operators.ParenthesisClose));

    /// <summary>
    /// left LIKE '[try to escape brackets]likeString[escap brackets]'
    /// </summary>
    /// <param name="leftColumnName"></param>
    /// <param name="likeString"></param>
    /// <returns></returns>
    public static SqlOperand Like(string leftColumnName, string likeString)
        => Like(new SqlColumn(leftColumnName), likeString);

    /// <summary>
    /// Concatenates two strings using '||'
    /// </summary>
    /// <param name="left"></param>
    /// <param name="right"></param>
    /// <returns></returns>
    public static SqlOperand ConcatStrings(ISqlToken left, ISqlToken right)
        => new(left, Operators.ConcatStrings, right);

    /// <summary>
    /// Concatenates strings using '||'
    /// </summary>
    /// <param name="left"></param>
    /// <param name="right"></param>
    /// <returns></returns>
    public static SqlOperand ConcatStrings(ISqlToken left, params ISqlToken[] right)
        => ComputeOperand(left, Operators.ConcatStrings, right);

    /// <summary>
    /// Performs math addition (first + second)
    /// </summary>
    /// <param name="left"></param>
    /// <param name="right"></param>
    /// <returns></returns>
    public static SqlOperand Plus(ISqlToken left, ISqlToken right)
        => new(left, Operators.Plus, right);

    /// <summary>
    /// Performs math addition (first + ... last)
    /// </summary>
    /// <param name="left"></param>
    /// <param name="right"></param>
    /// <returns></returns>
    public static SqlOperand Plus(ISqlToken left, params ISqlToken[] right)
        => ComputeOperand(left, Operators.Plus, right);

    /// <summary>
    /// Performs math substraction (first - second)
    /// </summary>
    /// <param name="left"></param>
    /// <param name="right"></param>
    /// <returns></returns>
    public static SqlOperand Minus(ISqlToken left, ISqlToken right)
        => new(left, Operators.Minus, right);

    /// <summary>
    /// Performs math substraction (first - ... last)
    /// </summary>
    /// <param name="left"></param>
    /// <param name="right"></param>
    /// <returns></returns>
    public static SqlOperand Minus(ISqlToken left, params ISqlToken[] right)
        => ComputeOperand(left, Operators.Minus, right);

    /// <summary>
    /// Concatenates two strings using '||'
    /// </summary>
    /// <param name="strings"></param>
    /// <returns></returns>
    public static SqlOperand ConcatStrings(IEnumerable<ISqlToken> strings)
    {
        // Aggregate with no seed throws InvalidOperationException on an empty sequence, and a
        // single element is returned without any operator. Three inputs a, b, c nest as ((a || b)
        // || c).
        ISqlToken result = strings.Aggregate((a, b) => SqlOperands.ConcatStrings(a, b));
        // When there was only one element the result may not be an operand, so it is wrapped below
        // to keep the SqlOperand return type.
        if (result is SqlOperand r) return r;
        return new SqlOperand(result);
    }

    /// <summary>
    /// Performs operation group of operands using specific operator
    /// </summary>
    /// <param name="left"></param>
    /// <param name="right"></param>
    /// <returns></returns>
    private static SqlOperand ComputeOperand(ISqlToken a, string @operator, params ISqlToken[] right)
    {
        // At least one right-hand token is required, otherwise there would be no operator to apply
        // and the result would not be an operation.
        if (right.Length == 0)
        {
            throw new ArgumentException();
        }

        // The chain is built left-associatively. For a, [b, c, d] this gives ((a op b) op c) op d,
        // which keeps the order of subtraction: a - b - c - d.
        var res = new SqlOperand(a, @operator, right[0]);

        for (int i = 1; i < right.Length; i++)
        {
            res = new SqlOperand(res, @operator, right[i]);
        }

        return res;
    }

    private static SqlOperand Join(string separator, IEnumerable<ISqlToken> tokens)
    {
        // This follows the same left fold as ConcatStrings, but uses the separator in place of a
        // fixed operator. An empty sequence throws and one token is wrapped.
        ISqlToken result = tokens.Aggregate((token, sqlToken) => new SqlOperand(token, separator, sqlToken));
        if (result is SqlOperand r) return r;
        return new SqlOperand(result);
    }

    /// <summary>
    /// Performs binary or (left OR right) and merges the tokens to one so they can be used as one part of an expression
    /// </summary>
    /// <param name="left"></param>
    /// <param name="right"></param>
    /// <returns></returns>
    public static ISqlToken Or(ISqlToken left, ISqlToken right)
    {
        // A null operand is treated as missing rather than as SQL NULL. If both sides are null the
        // result is the constant 1, the same fallback And uses.
        if (left == null) return right ?? new SqlValue(1);
        if (right == null) return left;

        // A literal 1 on either side makes the whole OR true, so the other side is dropped. Only a
        // SqlValue holding exactly 1 matches here, not an equivalent expression.
        if (left is SqlValue { Value: 1 } || right is SqlValue { Value: 1 }) return new SqlValue(1);
        return new SqlOperand(left, Operators.ParenthesisOr, right);
    }

    /// <summary>
    /// Performs binary and (left AND right) and merges the tokens to one so they can be used as one part of an expression
    /// </summary>
    /// <param name="left"></param>
    /// <param name="right"></param>
    /// <returns></returns>
    public static ISqlToken And(ISqlToken left, ISqlToken right)
    {
        // A null operand is treated as missing. When both sides are null the result is 1, so a
        // condition left out entirely does not filter anything.
        if (left == null) return right ?? new SqlValue(1);
        if (right == null) return left;

        // A literal 0 on either side makes the whole AND false and the other side is discarded.
        // This check follows the null checks so it never sees a null operand.
        if (left is SqlValue { Value: 0 } || right is SqlValue { Value: 0 }) return new SqlValue(0);
        return new SqlOperand(left, Operators.ParenthesisAnd, right);
    }

    /// <summary>
    /// Performs union (left UNION ALL right) and merges the tokens to one so they can be used as one part of an expression
    /// </summary>
    /// <param name="left"></param>
    /// <param name="right"></param>
    /// <returns></returns>
    public static SqlOperand UnionAll(ISqlToken left, ISqlToken right) => new(left, Operators.UnionAll, right);

    /// <summary>
    /// Performs union (left UNION ALL right UNION ALL ...etc.) and merges the tokens to one so they can be used as one part of an expression
    /// </summary>
    /// <param name="left"></param>
    /// <param name="right"></param>
    /// <returns></returns>
    public static ISqlToken UnionAll(IEnumerable<ISqlToken> tokens) => tokens.Aggregate((a, b) => SqlOperands.UnionAll(a, b));

    /// <summary>
    /// Performs union (first UNION ALL second UNION ALL ... last) and merges the tokens to one so they can be used as one part of an expression
    /// </summary>
    /// <param name="first"></param>
    /// <param name="second"></param>
    /// <param name="other"></param>
    /// <returns></returns>
    public static ISqlToken UnionAll(ISqlToken first, ISqlToken second, params ISqlToken[] other)
    {
        // With no extra tokens this returns straight away and gives the same result as the loop
        // would.
        if (other.Length == 0) return UnionAll(first, second);

        // Each extra token wraps the running result, so the chain nests as ((first UNION ALL
        // second) UNION ALL t3) and so on.
        var result = UnionAll(first, second);
        foreach (var token in other)
        {
            result = UnionAll(result, token);
        }

        return result;
    }

    /// <summary>
    /// Performs binary or (left OR right) and merges the tokens to one so they can be used as one part of an expression
    /// </summary>
    /// <param name="left"></param>
    /// <param name="right"></param>
    /// <returns></returns>
    public static ISqlToken Or(ISqlToken left, params ISqlToken[] right) => Or(new[] { left }.Concat(right));

    /// <summary>
    /// Performs binary and (left AND right) and merges the tokens to one so they can be used as one part of an expression
    /// </summary>
    /// <param name="left"></param>
    /// <param name="right"></param>
    /// <returns></returns>
    public static ISqlToken And(ISqlToken left, params ISqlToken[] right) => And(new[] { left }.Concat(right));

    /// <summary>
    /// Performs binary or (left OR right OR etc..) and merges the tokens to one so they can be used as one part of an expression
    /// </summary>
    /// <param name="elements"></param>
    /// <returns></returns>
    public static ISqlToken Or(IEnumerable<ISqlToken> elements) => elements.Aggregate((a, b) => SqlOperands.Or(a, b));

    /// <summary>
    /// Performs binary and (left AND right AND etc..) and merges the tokens to one so they can be used as one part of an expression
    /// </summary>
    /// <param name="elements"></param>
    /// <returns></returns>
    public static ISqlToken And(IEnumerable<ISqlToken> elements) => elements.Aggregate((a, b) => SqlOperands.And(a, b));

    /// <summary>
    /// Performs right OVER (ORDER BY orderByExpression)
    /// </summary>
    /// <param name="right"></param>
    /// <returns></returns>
    public static SqlOperand Over(ISqlToken expression, ISqlToken orderByExpression = null)
        => new SqlOperand(expression, Operators.Over, new SqlDecorator(Operators.ParenthesisOrderBy, orderByExpression ?? SqlMethods.Now(), Operators.ParenthesisClose));
}
