namespace Calsafen.ETL.Lib.Database.Sql
{
    /// <summary>
    /// Operator texts that <see cref="SqlOperands"/> puts between or around tokens.
    /// </summary>
    public static class Operators
    {
        /// <summary>
        /// new hides the inherited static object.Equals, so Operators.Equals names this text.
        /// </summary>
        public new const string Equals = "=";
        public const string ConcatStrings = "||";
        public const string In = "IN";
        /// <summary>
        /// These are only the operator words; NULL itself is not part of IsNull or IsNotNull.
        /// </summary>
        public const string IsNull = "IS";
        public const string IsNotNull = "IS NOT";
        public const string Like = "LIKE";
        public const string Plus = "+";
        public const string Minus = "-";
        public const string Over = "OVER";
        public const string Parenthesis = "(";
        public const string ParenthesisClose = ")";
        /// <summary>
        /// Ends with a space and opens a parenthesis that ParenthesisClose has to close.
        /// </summary>
        public const string ParenthesisOrderBy = "(ORDER BY ";
        public const string ParenthesisAnd = "AND";
        public const string ParenthesisOr = "OR";
        public const string UnionAll = "UNION ALL";
    }
}
