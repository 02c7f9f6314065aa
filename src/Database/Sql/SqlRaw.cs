using Calsafen.ETL.Lib.Database.Sql;
using System.Collections.Generic;

namespace Calsafen.ETL.Lib.Database.Sql;

/// <summary>
/// Raw SQL token, just the raw string passed to it
/// </summary>
public readonly struct SqlRaw : ISqlTokenConvertibleToAs, ISqlToken, ISqlTokenConvertibleToCast
{
    /// <summary>
    /// The statement is stored exactly as given and only passed through Syntax.Polyfill when
    /// rendered. Nothing in this struct quotes or escapes it.
    /// </summary>
    private readonly string _statement;

    /// <summary>
    /// Creates new raw token
    /// </summary>
    /// <param name="statement"></param>
    public SqlRaw(string statement)
    {
        _statement = statement;
    }

    /// <summary>
    /// Raw statement
    /// </summary>
    public string Statement => _statement;

    /// <summary>
    /// Returns internal string
    /// </summary>
    /// <param name="name"></param>
    public static implicit operator string(SqlRaw name) => name.Statement;

    /// <summary>
    /// Implicitly converts raw string to SqlRaw token
    /// </summary>
    /// <param name="value"></param>
    public static implicit operator SqlRaw(string value) => new SqlRaw(value);

    /// <summary>
    /// Converts to the string based on the Syntax
    /// </summary>
    /// <param name="syntax"></param>
    /// <returns></returns>
    public string ToString(Syntax syntax) => syntax.Polyfill(Statement);

    /// <summary>
    /// Converts to the string based on the SQLite
    /// </summary>
    /// <returns></returns>
    public override string ToString() => ToString(Syntax.SQLite);

    /// <summary>
    /// Converts to the alias (▪.AS)
    /// </summary>
    /// <param name="alias"></param>
    /// <returns></returns>
    public SqlAs As(SqlName alias) => new SqlAs(this, alias);

    /// <summary>
    /// Converts to the cast of the given type
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    public SqlCast Cast(SqlType type) => new SqlCast(this, type);

    /// <summary>
    /// Appends a token after the raw statement
    /// </summary>
    /// <param name="t1"></param>
    /// <param name="t2"></param>
    /// <returns></returns>
    public static ISqlToken operator +(SqlRaw t1, ISqlToken t2)
    {
        // Two raw tokens are merged into one raw string instead of a list. The strings are joined
        // directly, so any space between them must already be in the statements.
        if (t2 is SqlRaw raw) return new SqlRaw(t1.Statement + raw.Statement);

        // A list with an empty separator is flattened so that repeated + calls produce one flat
        // list. A list with any other separator is kept nested, because splicing it in would lose
        // its separator.
        if (t2 is SqlList list && list.Separator == string.Empty)
            return new SqlList(string.Empty).Add(t1).AddRange(list.Parameters);

        return new SqlList(string.Empty).Add(t1).Add(t2);
    }

    /// <summary>
    /// Appends the raw statement after a token
    /// </summary>
    /// <param name="t1"></param>
    /// <param name="t2"></param>
    /// <returns></returns>
    public static ISqlToken operator +(ISqlToken t1, SqlRaw t2)
    {
        // This mirrors the other + operator, with the raw statement added last and the order of
        // the operands preserved.
        if (t1 is SqlRaw raw) return new SqlRaw(raw.Statement + t2.Statement);

        // An empty-separator list on the left is flattened and the raw statement is appended after
        // its items.
        if (t1 is SqlList list && list.Separator == string.Empty)
            return new SqlList(string.Empty).AddRange(list.Parameters).Add(t2);

        return new SqlList(string.Empty).Add(t1).Add(t2);
    }
}
