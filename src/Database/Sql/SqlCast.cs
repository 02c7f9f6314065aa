/*
 * Pairs an expression with a target SqlType and renders it through Syntax.GetCast. As wraps the
 * result in an alias, and + joins it into an empty-separator SqlList.
 */
using System;

namespace Calsafen.ETL.Lib.Database.Sql
{
	public readonly struct SqlCast : ISqlTokenConvertibleToAs, ISqlToken
	{
		private readonly ISqlToken expression;
		private readonly SqlType cast;

		public SqlCast(ISqlToken expression, SqlType castAsType)
		{
			this.expression = expression;
			this.cast = castAsType;
		}
		public ISqlToken Expression
		{
			get
			{
				return expression;
			}
		}
		public SqlType Cast
		{
			get
			{
				return cast;
			}
		}
		public SqlAs As(SqlName alias)
		{
			return new SqlAs(this, alias);
		}
		public string ToString(Syntax syntax)
		{
			// A type whose DbType.Type is null produces no cast at all, only the inner
			// expression's text.
			if (Cast.DbType.Type == null)
				return Expression.ToString(syntax);
			return (syntax.GetCast(Expression, Cast));
		}
		public override string ToString()
		{
			return (ToString(Syntax.SQLite));
		}
		public static ISqlToken operator +(SqlCast t1, ISqlToken t2)
		{
			if (t2 is SqlList list && list.Separator == string.Empty)
			{
				return (new SqlList(string.Empty).Add(t1).AddRange(list.Parameters));
			}

			return (new SqlList(string.Empty).Add(t1).Add(t2));
		}
	}
}
