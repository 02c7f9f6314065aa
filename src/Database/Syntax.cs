using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Database.Sqlite;
using Calsafen.ETL.Lib.Database.SqlServer;
using Calsafen.ETL.Lib.Types;
using Calsafen.ETL.Lib.Database.MariaDb;

namespace Calsafen.ETL.Lib.Database;

/// <summary>
/// Abstraction of differences between SQL language specifications (SqlServer, MariaDb, Sqlite)
/// </summary>
public abstract class Syntax {
    /// <summary>
    /// Shared dialect instances; callers use these rather than creating their own.
    /// </summary>
    public static SqlServerSyntax SqlServer { get; private set; } = new();
    public static SQLiteSyntax SQLite { get; private set; } = new();
    public static MariaDbSyntax MariaDb { get; private set; } = new();

    /// <summary>
    /// Returns a name of a table or view. Handles any special characters in the name.
    /// </summary>
    public abstract string GetEscapedName(SqlName columnName);

    public abstract string GetSelect(SqlSelect select);

    /// <summary>
    /// Returns a value converted to a string for use in SQL queries.
    /// </summary>
    public abstract string GetObject(object? objectToConvert);
    /// <summary>
    /// Returns a value converted to a string for use in SQL queries.
    /// </summary>
    public abstract string GetObject(object? objectToConvert, EtlColumnDataType column, bool forceCastStatement = false);

    public abstract string GetColumnType(EtlColumnDataType column);

    /// <summary>
    /// Keyword of a view, as DROP and CREATE statements name it.
    /// </summary>
    public virtual string View => "VIEW";

    /// <summary>
    /// Character that quotes a name in a stored definition.
    /// </summary>
    public virtual string Quote => "\"";

    /// <summary>
    /// Keyword of a table, as DROP and CREATE statements name it.
    /// </summary>
    public virtual string Table => "TABLE";

    public virtual string GetEscapedString(string? value) {
        // Single quotes are doubled, so "O'Brien" becomes 'O''Brien'; a null value becomes the
        // unquoted keyword NULL.
        return value == null ? "NULL" : "'" + value.Replace("'", "''", StringComparison.OrdinalIgnoreCase) + "'";
    }

    public virtual string Polyfill(string code) {
        return code;
    }

    /// <summary>
    /// Returns null when the dialect has no replacement for the method, so callers keep the
    /// original token.
    /// </summary>
    public virtual ISqlToken? Polyfill(SqlMethod method) {
        return null;
    }

    public virtual ISqlToken? Polyfill(SqlOperand operand) {
        return null;
    }

    public virtual string GetEscapedName(SqlName tableName, SqlName columnName) {
        return this.GetEscapedName(tableName) + "." + this.GetEscapedName(columnName);
    }

    public virtual string GetCoalesce(ISqlToken sqlToken, ISqlToken valueIfNull) {
        return string.Concat("COALESCE(", sqlToken.ToString(this), ", ", valueIfNull.ToString(this), ")");
    }

    public virtual string GetCast(ISqlToken sqlToken, SqlType type) {
        return "CAST(" + sqlToken.ToString(this) + " AS " + type.ToString(this) + ")";
    }

    /// <summary>
    /// A default SqlName has a null Value, and then no alias is written.
    /// </summary>
    public virtual string GetAs(ISqlToken sqlToken, SqlName @as = new()) {
        if (@as.Value == null) return sqlToken.ToString(this);
        return sqlToken.ToString(this) + " AS " + @as.ToString(this);
    }

    public virtual string GetWhenStatement(SqlWhen whenCase) {
        return "WHEN " + whenCase.When.ToString(this) + " THEN " + whenCase.Then.ToString(this);
    }

    public virtual string GetCaseStatement(ISqlToken? expression, IEnumerable<SqlWhen> whenCases, ISqlToken? defaultValue) {
        var sb = new System.Text.StringBuilder();
        sb.Append("CASE ");
        // A space is appended after the expression, so the first WHEN stays apart from it.
        if (expression != null)
            sb.Append(expression.ToString(this) + " ");
        // Each WHEN clause ends with a newline and the clauses are also joined by newlines, so a
        // blank line falls between clauses.
        sb.Append(string.Join(Environment.NewLine, whenCases.Select((a) => this.GetWhenStatement(a) + Environment.NewLine)));
        if (defaultValue != null)
            sb.Append(" ELSE " + defaultValue.ToString(this));
        sb.AppendLine();
        // Leading and trailing spaces keep END apart from the text around it.
        sb.Append(" END ");
        return sb.ToString();
    }
}
