/*
 * Pairs a SQL expression with an alias and renders it through a Syntax. When the alias has a null
 * value, only the bare expression is rendered.
 */
namespace Calsafen.ETL.Lib.Database.Sql;

public readonly struct SqlAs : ISqlToken {
    private readonly ISqlToken _expression;
    private readonly SqlName _as;

    public SqlAs(ISqlToken expression, SqlName @as) {
        this._expression = expression;
        this._as = @as;
    }

    public ISqlToken Expression => this._expression;
    public SqlName As => this._as;

    public string ToString(Syntax syntax) {
        if (this.As.Value == null) return this.Expression.ToString(syntax);
        return syntax.GetAs(this.Expression, this.As);
    }

    public override string ToString() => this.ToString(Syntax.SQLite);

    /// <summary>
    /// Joins two tokens with no separator. When t2 is already an empty-separator list, its
    /// parameters are spliced in directly, so a + b + c builds one flat list instead of nested
    /// lists.
    /// </summary>
    public static ISqlToken operator +(SqlAs t1, ISqlToken t2) {
        if (t2 is SqlList l && l.Separator == string.Empty) {
            return new SqlList(String.Empty).Add(t1).AddRange(l.Parameters);
        }

        return new SqlList(String.Empty).Add(t1).Add(t2);
    }
}
