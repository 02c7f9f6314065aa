/*
 * Represents a column reference, optionally qualified by a table name. ToSqlColumn digs the
 * underlying column out of tokens that wrap it.
 */
using System.Linq;

namespace Calsafen.ETL.Lib.Database.Sql
{
	public readonly struct SqlColumn : ISqlTokenConvertibleToAs, ISqlToken, ISqlTokenConvertibleToCast
	{
		private readonly SqlName columnColumnName;
		private readonly SqlName tableName;

		public SqlColumn(SqlName tableName, SqlName columnColumnName)
		{
			this.columnColumnName = columnColumnName;
			this.tableName = tableName;
		}

		/// <summary>
		/// Chaining to this() leaves tableName at its default value, and ToString renders just the
		/// column name whenever TableName.Value is null.
		/// </summary>
		public SqlColumn(SqlName columnColumnName)
			: this()
		{
			this.columnColumnName = columnColumnName;
		}

		/// <summary>
		/// Recursively unwraps aliases, casts and decorators to their inner token. For a method it
		/// resolves each parameter and returns the first one whose column name is set, so
		/// COALESCE(t.a, 0) yields t.a. Any other token gives default(SqlColumn), and so does a
		/// method with no column parameter.
		/// </summary>
		public static SqlColumn ToSqlColumn(ISqlToken token)
		{
			if (token is SqlColumn)
			{
				SqlColumn column = (SqlColumn)token;
				return (column);
			}

			if (token is SqlAs)
			{
				return ToSqlColumn(((SqlAs)token).Expression);
			}

			if (token is SqlCast)
			{
				return ToSqlColumn(((SqlCast)token).Expression);
			}

			if (token is SqlDecorator)
			{
				return ToSqlColumn(((SqlDecorator)token).Element);
			}

			if (token is SqlMethod)
			{
				return (((SqlMethod)token).Parameters.Parameters)
					.Select(ToSqlColumn)
					.FirstOrDefault(p => p.ColumnName.Value != null);
			}

			return (default);
		}

		public SqlName ColumnName
		{
			get
			{
				return this.columnColumnName;
			}
		}

		public SqlName TableName
		{
			get
			{
				return this.tableName;
			}
		}

		public string ToString(Syntax syntax)
		{
			if (TableName.Value == null)
				return (ColumnName.ToString(syntax));
			else
				return (syntax.GetEscapedName(TableName, ColumnName));
		}

		public override string ToString()
		{
			return (ToString(Syntax.SQLite));
		}

		public SqlAs As(SqlName alias)
		{
			return new SqlAs(this, alias);
		}

		public SqlCast Cast(SqlType type)
		{
			return new SqlCast(this, type);
		}

		public static ISqlToken operator +(SqlColumn t1, ISqlToken t2)
		{
			if (t2 is SqlList list && list.Separator == string.Empty)
			{
				return (new SqlList(string.Empty).Add(t1).AddRange(list.Parameters));
			}

			return (new SqlList(string.Empty).Add(t1).Add(t2));
		}
	}
}
