/*
 * Models a SQL CASE expression as an optional operand, an ordered list of SqlWhen branches and an
 * optional fallback value, which the chosen Syntax turns into text through GetCaseStatement.
 * Branches can be given through the constructor overloads or appended later with the fluent Add
 * and AddDefault calls, which change and return the same instance. As and Cast wrap the case in
 * alias and cast tokens, and the + operator joins it with another token into an empty-separator
 * SqlList.
 */
using System.Collections.Generic;

namespace Calsafen.ETL.Lib.Database.Sql
{
	public class SqlCase : ISqlTokenConvertibleToAs, ISqlToken, ISqlTokenConvertibleToCast
	{
		private ISqlToken expression;
		/// <summary>
		/// The field is read-only, and every constructor fills it with a List&lt;SqlWhen&gt;. The
		/// casts to List in the constructors and in Add rely on that to append in place.
		/// </summary>
		private readonly IReadOnlyCollection<SqlWhen> when;
		private ISqlToken defaultValue;

		public SqlCase()
		{
			this.when = new List<SqlWhen>();
		}

		/// <summary>
		/// A null whenCases makes AddRange throw, and the branches keep the order in which they are
		/// enumerated.
		/// </summary>
		public SqlCase(ISqlToken expression, IEnumerable<SqlWhen> whenCases, ISqlToken defaultValue = null)
		{
			this.when = new List<SqlWhen>();
			this.Expression = expression;
			this.DefaultValue = defaultValue;
			((List<SqlWhen>)(this.WhenCases)).AddRange((IEnumerable<SqlWhen>)whenCases);
		}

		public SqlCase(ISqlToken expression, SqlWhen whenCase, ISqlToken defaultValue = null)
		{
			this.when = new List<SqlWhen>();
			this.Expression = expression;
			this.DefaultValue = defaultValue;
			((List<SqlWhen>)(this.WhenCases)).Add(whenCase);
		}

		public SqlCase(ISqlToken expression, SqlWhen whenCase1, SqlWhen whenCase2, ISqlToken defaultValue = null)
		{
			this.when = new List<SqlWhen>();
			this.Expression = expression;
			this.DefaultValue = defaultValue;
			((List<SqlWhen>)(this.WhenCases)).Add(whenCase1);
			((List<SqlWhen>)(this.WhenCases)).Add(whenCase2);
		}

		public SqlCase(ISqlToken expression, SqlWhen whenCase1, SqlWhen whenCase2, SqlWhen whenCase3, ISqlToken defaultValue = null)
		{
			this.when = new List<SqlWhen>();
			this.Expression = expression;
			this.DefaultValue = defaultValue;
			((List<SqlWhen>)(this.WhenCases)).Add(whenCase1);
			((List<SqlWhen>)(this.WhenCases)).Add(whenCase2);
			((List<SqlWhen>)(this.WhenCases)).Add(whenCase3);
		}

		/// <summary>
		/// Overloads without an operand leave Expression null, and GetCaseStatement receives it as
		/// null.
		/// </summary>
		public SqlCase(SqlWhen whenCase, ISqlToken defaultValue = null)
		{
			this.when = new List<SqlWhen>();
			this.DefaultValue = defaultValue;
			((List<SqlWhen>)(this.WhenCases)).Add(whenCase);
		}

		public SqlCase(SqlWhen whenCase1, SqlWhen whenCase2, ISqlToken defaultValue = null)
		{
			this.when = new List<SqlWhen>();
			this.DefaultValue = defaultValue;
			((List<SqlWhen>)(this.WhenCases)).Add(whenCase1);
			((List<SqlWhen>)(this.WhenCases)).Add(whenCase2);
		}

		public SqlCase(SqlWhen whenCase1, SqlWhen whenCase2, SqlWhen whenCase3, ISqlToken defaultValue = null)
		{
			this.when = new List<SqlWhen>();
			this.DefaultValue = defaultValue;
			((List<SqlWhen>)(this.WhenCases)).Add(whenCase1);
			((List<SqlWhen>)(this.WhenCases)).Add(whenCase2);
			((List<SqlWhen>)(this.WhenCases)).Add(whenCase3);
		}

		public SqlCase(IEnumerable<SqlWhen> whenCases, ISqlToken defaultValue = null)
		{
			this.when = new List<SqlWhen>();
			this.DefaultValue = defaultValue;
			((List<SqlWhen>)(this.WhenCases)).AddRange((IEnumerable<SqlWhen>)whenCases);
		}

		public ISqlToken Expression
		{
			get
			{
				return this.expression;
			}
			set
			{
				this.expression = value;
			}
		}

		public IReadOnlyCollection<SqlWhen> WhenCases
		{
			get
			{
				return when;
			}
		}

		public SqlCase Add(SqlWhen when)
		{
			((List<SqlWhen>)(this.WhenCases)).Add(when);
			return this;
		}

		/// <summary>
		/// Replaces any earlier fallback, so calling it twice keeps only the second value.
		/// </summary>
		public SqlCase AddDefault(ISqlToken fallBackValue)
		{
			DefaultValue = fallBackValue;
			return this;
		}

		public ISqlToken DefaultValue
		{
			get
			{
				return this.defaultValue;
			}
			private set
			{
				this.defaultValue = value;
			}
		}

		public string ToString(Syntax syntax)
		{
			return (syntax.GetCaseStatement(Expression, WhenCases, DefaultValue));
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

		/// <summary>
		/// When the right side is already an empty-separator list, its items are copied after this
		/// case into one new flat list, so a + (b + c) gives [a, b, c] with no nesting. Any other
		/// token becomes the second item of a fresh two-item list, rendered with nothing between
		/// the two items.
		/// </summary>
		public static ISqlToken operator +(SqlCase t1, ISqlToken t2)
		{
			if (t2 is SqlList list && list.Separator == string.Empty)
			{
				return (new SqlList(string.Empty).Add(t1).AddRange(list.Parameters));
			}

			return (new SqlList(string.Empty).Add(t1).Add(t2));
		}
	}
}
