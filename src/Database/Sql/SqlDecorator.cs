/*
 * Wraps a token between optional raw SQL fragments placed before and after it. The three pieces
 * are joined with no separator added, so any spacing must be part of the fragments themselves. The
 * polyfill mode given to ToString is passed on to the wrapped element when that element supports
 * polyfills. SqlColumn.ToSqlColumn looks through a decorator to its Element.
 */
namespace Calsafen.ETL.Lib.Database.Sql
{
	public readonly struct SqlDecorator : ISqlTokenConvertibleToAs, ISqlToken, ISqlTokenConvertibleToCast, ISqlTokenWithPolyfill
	{
		private readonly SqlRaw before;
		private readonly SqlRaw after;
		private readonly ISqlToken element;

		public SqlDecorator(SqlRaw before, ISqlToken element, SqlRaw after)
		{
			this.before = before;
			this.after = after;
			this.element = element;
		}

		public SqlDecorator(string before, ISqlToken element, string after)
		{
			this.before = (SqlRaw)before;
			this.after = (SqlRaw)after;
			this.element = element;
		}

		/// <summary>
		/// One-sided overloads store a SqlRaw built from a null string for the missing side, and
		/// ToString detects it through a null Statement.
		/// </summary>
		public SqlDecorator(ISqlToken element, SqlRaw after)
		{
			this.before = (SqlRaw)(string)null;
			this.after = after;
			this.element = element;
		}

		public SqlDecorator(ISqlToken element, string after)
		{
			this.before = (SqlRaw)(string)null;
			this.after = (SqlRaw)after;
			this.element = element;
		}

		public SqlDecorator(SqlRaw before, ISqlToken element)
		{
			this.before = before;
			this.after = (SqlRaw)(string)null;
			this.element = element;
		}

		public SqlDecorator(string before, ISqlToken element)
		{
			this.before = (SqlRaw)before;
			this.after = (SqlRaw)(string)null;
			this.element = element;
		}

		public SqlRaw Before
		{
			get
			{
				return this.before;
			}
		}

		public SqlRaw After
		{
			get
			{
				return this.after;
			}
		}

		public ISqlToken Element
		{
			get
			{
				return this.element;
			}
		}

		public SqlAs As(SqlName alias)
		{
			return new SqlAs(this, alias);
		}

		public SqlCast Cast(SqlType type)
		{
			return new SqlCast(this, type);
		}
		public override string ToString()
		{
			return (ToString(Syntax.SQLite));
		}

		/// <summary>
		/// Chooses among three layouts depending on which fragments are null. Neither fragment
		/// gives only the element, a null Before gives the element then After, and otherwise
		/// Before, the element and After are joined.
		/// </summary>
		public string ToString(Syntax syntax, PolyFillMethod polyFillMethod)
		{
			if (Before.Statement == null && After.Statement == null)
			{
				if (Element is ISqlTokenWithPolyfill withPolyfill)
					return (withPolyfill.ToString(syntax, polyFillMethod));
				else
					return (Element.ToString(syntax));
			}

			if (Before.Statement == null)
			{

				if (Element is ISqlTokenWithPolyfill withPolyfill)
					return (withPolyfill.ToString(syntax, polyFillMethod) + After.ToString(syntax));
				else
					return (Element.ToString(syntax) + After.ToString(syntax));
			}

			if (Element is ISqlTokenWithPolyfill withPolyfill1)
				return (Before.ToString(syntax) + withPolyfill1.ToString(syntax, polyFillMethod) + After.ToString(syntax));
			else
				return (Before.ToString(syntax) + Element.ToString(syntax) + After.ToString(syntax));
		}

		/// <summary>
		/// Uses PolyFillMethod.Default, so a wrapped SqlMethod may still be replaced by its syntax
		/// polyfill.
		/// </summary>
		public string ToString(Syntax syntax)
		{
			return (ToString(syntax, PolyFillMethod.Default));
		}

		public static ISqlToken operator +(SqlDecorator t1, ISqlToken t2)
		{
			if (t2 is SqlList list && list.Separator == string.Empty)
			{
				return (new SqlList(string.Empty).Add(t1).AddRange(list.Parameters));
			}

			return (new SqlList(string.Empty).Add(t1).Add(t2));
		}
	}
}
