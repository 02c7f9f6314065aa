namespace Calsafen.ETL.Lib.Database.Sql {
    /// <summary>
    /// Represents WHEN-THEN type of case.
    /// </summary>
    public readonly struct SqlWhen : ISqlToken {
        /// <summary>
        /// A readonly struct, so the + operator returns a new SqlWhen and leaves the original
        /// unchanged.
        /// </summary>
        private readonly ISqlToken when;
        private readonly ISqlToken then;

        public SqlWhen(ISqlToken when, ISqlToken then) {
            this.when = when;
            this.then = then;
        }

        public ISqlToken When { get { return this.when; } }
        public ISqlToken Then { get { return this.then; } }

        /// <summary>
        /// Generates the SQL using specified <see cref="Syntax"/>.
        /// </summary>
        /// <param name="syntax">Syntax to use</param>
        /// <returns>Generated SQL.</returns>
        public string ToString(Syntax syntax) {
            return syntax.GetWhenStatement(this);
        }

        /// <summary>
        /// Generates the SQL using SQLite.
        /// </summary>
        /// <returns>Generated SQL.</returns>
        public override string ToString() {
            return this.ToString(Syntax.SQLite);
        }

        /// <summary>
        /// Appends a condition (AND) to the WHEN part.
        /// </summary>
        public static SqlWhen operator +(SqlWhen t1, ISqlToken t2) {
            // Adds the new token to the WHEN condition with AND and keeps the THEN result, e.g.
            // adding b to "when a" gives "when a and b".
            return new SqlWhen(SqlOperands.And(t1.When, t2), t1.Then);
        }

    }
}
