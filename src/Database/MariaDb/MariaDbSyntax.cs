/*
 * Turns SQL token trees and CLR values into MariaDB text: SELECT statements, escaped identifiers,
 * string and value literals, DDL column types, and MySqlConnector parameter types. Tokens render
 * by calling ToString(this), so GetSelect, Polyfill and GetCoalesce recurse through child tokens
 * that call back into this instance for names and literals. The constructor builds a per-type
 * formatter table that GetObject reads. The column-aware GetObject overload wraps that literal in
 * a CAST whose type comes from GetColumnType. GetRealColumnType is static and uses its own
 * mapping.
 */
using MySqlConnector;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Types;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Calsafen.ETL.Lib.Database.MariaDb
{
  /// <summary>
  /// Implements syntax for MariaDB.
  /// </summary>
  /// <seealso cref="Calsafen.ETL.Lib.Database.Syntax" />
  public class MariaDbSyntax : Syntax
  {
    /// <summary>
    /// Keyed by the exact runtime type of a value. It is filled once in the constructor and only
    /// read afterwards, by GetObject; types not in it fall back to an escaped ToString().
    /// </summary>
    private readonly Dictionary<Type, Func<object, string>> _functionToBeProcessed;

    /// <summary>
    /// Initializes a new instance of the <see cref="MariaDbSyntax" /> class.
    /// </summary>
    public MariaDbSyntax()
    {
      // Numbers use the invariant culture, so the decimal separator is always '.'. Strings,
      // DateTime and Guid become N'...' literals via GetEscapedString. Byte arrays become hex
      // literals, e.g. {0x0A,0xFF} gives "0A-FF" from BitConverter, then "0x0AFF" once the dashes
      // are removed. DateTime keeps milliseconds. Guid uses the 32-digit "N" form without dashes,
      // in upper case.
      _functionToBeProcessed = new Dictionary<Type, Func<object, string>>
      {
        [typeof(bool)] = obj => ((bool)obj) ? "TRUE" : "FALSE",
        [typeof(byte)] = obj => ((byte)obj).ToString("D"),
        [typeof(byte[])] = obj => "0x" + BitConverter.ToString((byte[])obj).Replace("-", "") + "",
        [typeof(DateTime)] = obj => GetEscapedString(((DateTime)obj).ToString("yyyy-MM-dd HH:mm:ss.fff")),
        [typeof(decimal)] = obj => ((decimal)obj).ToString(CultureInfo.InvariantCulture),
        [typeof(float)] = obj => ((float)obj).ToString(CultureInfo.InvariantCulture),
        [typeof(double)] = obj => ((double)obj).ToString(CultureInfo.InvariantCulture),
        [typeof(Guid)] = obj => GetEscapedString(((Guid)obj).ToString("N").ToUpper()),
        [typeof(short)] = obj => ((short)obj).ToString(CultureInfo.InvariantCulture),
        [typeof(ushort)] = obj => ((ushort)obj).ToString(CultureInfo.InvariantCulture),
        [typeof(int)] = obj => ((int)obj).ToString(CultureInfo.InvariantCulture),
        [typeof(uint)] = obj => ((uint)obj).ToString(CultureInfo.InvariantCulture),
        [typeof(long)] = obj => ((long)obj).ToString(CultureInfo.InvariantCulture),
        [typeof(ulong)] = obj => ((ulong)obj).ToString(CultureInfo.InvariantCulture),
        [typeof(string)] = obj => GetEscapedString((string)obj)
      };
    }


    /// <summary>
    /// Polyfills the specified method.
    /// </summary>
    /// <param name="method">The method.</param>
    /// <returns>A ISqlToken.</returns>
    public override ISqlToken Polyfill(SqlMethod method)
    {
      // The name is compared case-insensitively, and a null name never matches. LEFT(x, n) needs
      // at least two parameters and becomes SUBSTRING(x,1,n), e.g. LEFT(`Name`,3) gives
      // SUBSTRING(`Name`,1,3). Parameters after the second are dropped, and every other method
      // goes to the base Polyfill.
      if (method.Name?.ToLowerInvariant() == "left" && method.Parameters.Parameters.Count > 1)
      {
        return new SqlRaw("SUBSTRING(" + method.Parameters.Parameters.First().ToString(this) + ",1," + method.Parameters.Parameters.Skip(1).First().ToString(this) + ")");
      }
      return base.Polyfill(method);
    }

    /// <summary>
    /// Gets the select statement.
    /// </summary>
    /// <param name="selectStatement">The select statement.</param>
    /// <returns>The generated sql string.</returns>
    public override string GetSelect(SqlSelect selectStatement)
    {
      var sb = new StringBuilder();
      // An alias turns the whole SELECT into a parenthesized derived table; the closing
      // parenthesis and the alias are appended at the end.
      if (selectStatement.Alias != null)
      {
        sb.Append("(");
      }
      sb.Append("SELECT");
      if (selectStatement.Distinct)
      {
        sb.Append(" DISTINCT");
      }

      // A null or empty column list yields SELECT *.
      if (selectStatement.SelectColumns?.Any() != true)
      {
        sb.Append(" *");
      }
      else if (selectStatement.SelectColumns.Count == 1)
      {
        sb.Append(" " + selectStatement.SelectColumns[0].ToString(this));
      }
      else
      {
        // With several columns, each goes on its own line indented by two spaces and followed by
        // ",\n". The last separator is then cut off, e.g. columns a,b give "SELECT\n  a,\n  b".
        sb.AppendLine();
        var newLine = "," + Environment.NewLine;
        foreach (var column in selectStatement.SelectColumns)
        {
          sb.Append("  " + column.ToString(this));
          sb.Append(newLine);
        }
        sb.Remove(sb.Length - newLine.Length, newLine.Length);
      }

      sb.AppendLine();

      if (selectStatement.From != null)
      {
        sb.Append("FROM" + " " + selectStatement.From.ToString(this));
        sb.AppendLine();
      }

      if (selectStatement.Join.Any())
      {
        foreach (var join in selectStatement.Join)
        {
          // A null join type hits case null, so it becomes a plain JOIN. Unrecognised types are
          // upper-cased as given, e.g. "right outer" gives "RIGHT OUTER JOIN t ON". Every branch,
          // including CROSS JOIN, writes ON and then the join condition on the next line.
          switch (join.JoinType?.ToLowerInvariant())
          {
            default:
              sb.AppendLine(join.JoinType.ToUpperInvariant() + " JOIN " + join.Table.ToString(this) + " ON");
              break;
            case "cross":
            case "cross join":
              sb.AppendLine("CROSS JOIN " + join.Table.ToString(this) + " ON");
              break;
            case "inner":
            case "inner join":
              sb.AppendLine("INNER JOIN " + join.Table.ToString(this) + " ON");
              break;
            case "join":
            case "":
            case null:
              sb.AppendLine("JOIN " + join.Table.ToString(this) + " ON");
              break;
            case "left":
            case "left join":
              sb.AppendLine("LEFT JOIN " + join.Table.ToString(this) + " ON");
              break;
          }
          sb.AppendLine(join.JoinCondition.ToString(this));
        }
      }

      // Conditions are joined with AND. A single condition stays on the WHERE line; with several,
      // each goes on its own line indented by two spaces.
      if (selectStatement.Conditions?.Any() == true)
      {
        sb.Append("WHERE");
        if (selectStatement.Conditions.Count > 1)
        {
          sb.AppendLine();
        }

        for (var i = 0; i < selectStatement.Conditions.Count; i++)
        {
          if (selectStatement.Conditions.Count > 1)
          {
            sb.Append("  ");
          }
          else
          {
            sb.Append(" ");
          }

          var part = selectStatement.Conditions[i];
          // Raw SQL is parenthesized so that any OR inside it cannot bind with the surrounding
          // AND.
          if (part is SqlRaw)
          {
            sb.Append("(" + part.ToString(this) + ")");
          }
          else if (part is SqlOperand sqlOperand)
          {
            // A >= or <= operand is parenthesized when both sides are set, or both are null. When
            // exactly one side is null it is written without parentheses.
            if (string.Equals(">=", sqlOperand.Operand, StringComparison.OrdinalIgnoreCase) || string.Equals("<=", sqlOperand.Operand, StringComparison.OrdinalIgnoreCase))
            {
              if (sqlOperand.Right == null && sqlOperand.Left != null || sqlOperand.Left == null && sqlOperand.Right != null)
              {
                sb.Append(part.ToString(this));
              }
              else
              {
                sb.Append("(" + part.ToString(this) + ")");
              }
            }
            else
            {
              sb.Append(part.ToString(this));
            }
          }
          else
          {
            sb.Append(part.ToString(this));
          }

          if ((i + 1) < selectStatement.Conditions.Count)
          {
            sb.Append(" AND");
          }
          sb.AppendLine();
        }
      }

      // GROUP BY items go on one line, separated by ", ".
      if (selectStatement.GroupBy.Any())
      {
        sb.Append("GROUP BY ");
        for (var i = 0; i < selectStatement.GroupBy.Count; i++)
        {
          if (i > 0)
          {
            sb.Append(", ");
          }
          sb.Append(selectStatement.GroupBy[i].ToString(this));
        }
        sb.AppendLine();
      }

      // The HAVING keyword and its expression are each written on their own line.
      if (selectStatement.Having != null)
      {
        sb.AppendLine("HAVING");
        sb.AppendLine(selectStatement.Having.ToString(this));
      }

      if (selectStatement.OrderBy?.Any() == true)
      {
        sb.Append("ORDER BY");
        for (var i = 0; i < selectStatement.OrderBy.Count; i++)
        {
          if (selectStatement.OrderBy.Count > 1)
          {
            sb.AppendLine();
            sb.Append("  ");
          }
          else
          {
            sb.Append(" ");
          }
          var orderBy = selectStatement.OrderBy[i];

          // The item is appended through its own ToString(), not ToString(this), so this syntax is
          // not passed in for it. A single item stays on the ORDER BY line; several go on indented
          // lines, each followed by a comma except the last.
          sb.Append(orderBy);

          if ((i + 1) < selectStatement.OrderBy.Count)
          {
            sb.Append(",");
          }
        }

        sb.AppendLine();
      }

      // MaxItems becomes a bare LIMIT with no offset, e.g. 10 gives "LIMIT 10".
      if (selectStatement.MaxItems != null)
      {
        sb.Append("LIMIT " + selectStatement.MaxItems.Value);
        sb.AppendLine();
      }

      if (selectStatement.Alias != null)
      {
        // The alias passes through GetEscapedName, e.g. alias t closes the derived table as ")
        // `t`".
        sb.Append(") " + new SqlName(selectStatement.Alias).ToString(this));
      }

      return sb.ToString();
    }

    /// <summary>
    /// Gets the name of the escaped.
    /// </summary>
    /// <param name="columnName">Name of the column.</param>
    /// <returns>A value of the specified database column.</returns>
    public override string GetEscapedName(SqlName columnName)
    {
      // A name with no value renders as the * wildcard.
      if (columnName.Value == null)
      {
        return "*";
      }

      // Raw names are emitted unchanged. Others are wrapped in backticks, with any embedded
      // backtick doubled, e.g. a`b gives `a``b`.
      return columnName.IsRaw ? columnName.Value : "`" + columnName.Value.Replace("`", "``") + "`";
    }

    /// <summary>
    /// Gets the coalesce.
    /// </summary>
    /// <param name="sqlToken">The SQL token.</param>
    /// <param name="valueIfNull">The value if null.</param>
    /// <returns>The generated SQL String.</returns>
    public override string GetCoalesce(ISqlToken sqlToken, ISqlToken valueIfNull)
    {
      // Without a fallback value, the token is rendered alone rather than as a one-argument
      // COALESCE.
      if (valueIfNull == null)
      {
        return sqlToken.ToString(this);
      }

      return "COALESCE(" + sqlToken.ToString(this) + "," + valueIfNull.ToString(this) + ")";
    }

    /// <summary>
    /// Gets the object.
    /// </summary>
    /// <param name="objectToConvert">To convert.</param>
    /// <returns>A string in the format required by the Syntax.</returns>
    public override string GetObject(object objectToConvert)
    {
      // Both null and DBNull produce the SQL NULL keyword, which the column-aware overload checks
      // for.
      if (objectToConvert == null || objectToConvert == DBNull.Value)
      {
        return "NULL";
      }

      var type = Nullable.GetUnderlyingType(objectToConvert.GetType()) ?? objectToConvert.GetType();
      if (type == null) { throw new InvalidOperationException(); }
      // The lookup needs an exact type match. Unlisted types such as char, sbyte, DateTimeOffset
      // or enums fall back to ToString() written as a string literal; an enum therefore yields its
      // member name.
      if (!_functionToBeProcessed.TryGetValue(type, out var function))
      {
        return EscapeString(objectToConvert.ToString());
      }

      return function(objectToConvert);
    }

    public override string GetObject(object objectToConvert, EtlColumnDataType column, bool forceCastStatement = false)
    {
      // NULL is returned bare unless a cast is forced, in which case it becomes CAST(NULL AS
      // type). Example: 5 with an Int32 column gives CAST(5 AS INT).
      var legacy = GetObject(objectToConvert);
      if ((legacy == "NULL") && !forceCastStatement)
      {
        return legacy;
      }

      var type = GetColumnType(column);
      return $"CAST({legacy} AS {type})";
    }

    /// <summary>
    /// Gets the type of the column.
    /// </summary>
    /// <param name="itemDataType">Type of the item.</param>
    /// <returns>The db type.</returns>
    public override string GetColumnType(EtlColumnDataType itemDataType)
    {
      // The length counts as unbounded when there are no entries, or when the single entry is ≤ 0
      // or int.MaxValue. Two entries (precision, scale) are never unbounded.
      var isMaxLength = itemDataType.DbLength.Length == 0 || (itemDataType.DbLength.Length == 1 && (itemDataType.DbLength[0] <= 0 ||
                             itemDataType.DbLength[0] == int.MaxValue));
      switch (itemDataType.DbType)
      {
        case DbType.String:
        case DbType.AnsiString:
          if (isMaxLength) { return "LONGTEXT"; }

          // Lengths above 8000 become text, e.g. 100 gives NVARCHAR(100) and 9000 gives text. Only
          // the first length entry is used here.
          return itemDataType.DbLength[0] > 8000 ? "text" : $"NVARCHAR({itemDataType.DbLength[0]})";

        case DbType.StringFixedLength:
        case DbType.AnsiStringFixedLength:
          // A fixed-length string with no usable length falls back to CHAR(1000).
          if (isMaxLength) { return "CHAR(1000)"; }

          return itemDataType.DbLength[0] > 8000 ? "text" : $"CHAR({itemDataType.DbLength[0]})";
        case DbType.Binary:
          // Lengths up to 255 give VARBINARY(n); unbounded or longer values give BLOB.
          if (isMaxLength || itemDataType.DbLength[0] > 255) { return "BLOB"; }
          return $"VARBINARY({itemDataType.DbLength[0]})";
        case DbType.Boolean:
          return "BOOLEAN";
        case DbType.Currency:
        case DbType.Decimal:
        case DbType.VarNumeric:
          if (isMaxLength) { return "DECIMAL"; }
          // Every length entry is kept, e.g. DbLength {18,2} gives DECIMAL(18,2) and {10} gives
          // DECIMAL(10).
          return "DECIMAL(" + string.Join(",", itemDataType.DbLength.Select(l => l.ToString(CultureInfo.InvariantCulture))) + ")";
        case DbType.Date:
        case DbType.DateTime:
        case DbType.DateTime2:
          return "DATETIME";
        case DbType.Double:
          if (isMaxLength) { return "DOUBLE"; }
          // A bounded double uses FLOAT with all length entries, e.g. {7} gives FLOAT(7);
          // unbounded gives DOUBLE.
          return "FLOAT(" + string.Join(",", itemDataType.DbLength.Select(l => l.ToString(CultureInfo.InvariantCulture))) + ")";
        case DbType.Guid:
          return "CHAR(36)";
        case DbType.Int16:
        case DbType.UInt16:
          return "SMALLINT";
        case DbType.Int32:
        case DbType.UInt32:
          return "INT";
        case DbType.Int64:
        case DbType.UInt64:
          return "BIGINT";
        case DbType.Time:
          // Time is stored as text, CHAR(5) by default or CHAR(n) with the given length.
          if (isMaxLength) { return "CHAR(5)"; }
          return "CHAR(" + string.Join(",", itemDataType.DbLength.Select(l => l.ToString(CultureInfo.InvariantCulture))) + ")";
        case DbType.DateTimeOffset:
          return "DATETIME";
        case DbType.Byte:
        case DbType.Object:
        case DbType.SByte:
        case DbType.Single:
        case DbType.Xml:
          return "LONGTEXT";
        default:
          // Any DbType not listed above throws.
          throw new ArgumentOutOfRangeException();
      }
    }

    /// <summary>
    /// Gets the type of the real column.
    /// </summary>
    /// <param name="itemDataType">Type of the item data.</param>
    /// <returns>Udnerlying type</returns>
    public static MySqlDbType GetRealColumnType(EtlColumnDataType itemDataType)
    {
      // This maps the neutral DbType to the MySqlConnector parameter type used by the driver. It
      // is separate from the DDL type names in GetColumnType, and some types map differently in
      // the two methods.
      switch (itemDataType.DbType)
      {
        case DbType.AnsiString:
          return MySqlDbType.VarChar;
        case DbType.AnsiStringFixedLength:
          return MySqlDbType.String;
        case DbType.Binary:
          return MySqlDbType.Binary;
        case DbType.Boolean:
          return MySqlDbType.Bit;
        case DbType.Currency:
          return MySqlDbType.Decimal;
        case DbType.Date:
          return MySqlDbType.Date;
        case DbType.DateTime:
        case DbType.DateTime2:
        case DbType.DateTimeOffset:
          return MySqlDbType.DateTime;
        case DbType.Decimal:
          return MySqlDbType.Decimal;
        case DbType.Double:
          return MySqlDbType.Double;
        case DbType.Single:
          return MySqlDbType.Float;
        case DbType.Guid:
          return MySqlDbType.Guid;
        case DbType.Int16:
          return MySqlDbType.Int16;
        case DbType.Int32:
          return MySqlDbType.Int32;
        case DbType.Int64:
          return MySqlDbType.Int64;
        case DbType.Byte:
        case DbType.SByte:
          return MySqlDbType.Byte;
        case DbType.String:
          return MySqlDbType.String;
        case DbType.StringFixedLength:
          return MySqlDbType.String;
        case DbType.Time:
          return MySqlDbType.Time;
        case DbType.UInt16:
          return MySqlDbType.UInt16;
        case DbType.UInt32:
          return MySqlDbType.UInt32;
        case DbType.UInt64:
          return MySqlDbType.UInt64;
        case DbType.VarNumeric:
          return MySqlDbType.Decimal;
        case DbType.Object:
        case DbType.Xml:
          return MySqlDbType.String;
        default:
          throw new ArgumentOutOfRangeException();
      }
    }

    /// <summary>
    /// Escapes the string.
    /// </summary>
    /// <param name="value">The string to be escaped.</param>
    /// <returns>System.String.</returns>
    private static string EscapeString(string value)
    {
      // A static method has no instance, so escaping goes through the shared Syntax.MariaDb
      // instance after the null check.
      if (value == null) { return "NULL"; }
      return Syntax.MariaDb.GetEscapedString(value);
    }

    /// <summary>
    /// Gets the escaped string.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <returns>A string in the format required by the Syntax.</returns>
    public override string GetEscapedString(string value)
    {
      if (value == null)
      {
        return "NULL";
      }

      // Backslashes are doubled, then single quotes are doubled, and the N prefix marks a
      // national-character literal. Example: O'Brien\x gives N'O''Brien\\x'.
      return "N" + "'" + value.Replace("\\", "\\\\", StringComparison.OrdinalIgnoreCase).Replace("'", "''") + @"'";
    }
  }
}
