/*
 * Represents a SQL function call as a name plus a comma-separated SqlList of arguments, rendered
 * as Name(arg, ...). Before rendering, the Syntax may supply a replacement token through Polyfill.
 * The PolyFillMethod value decides whether that lookup happens for this call and for its
 * arguments.
 */
using System.Collections.Generic;
using System.Text;

namespace Calsafen.ETL.Lib.Database.Sql
{
	public readonly struct SqlMethod : ISqlTokenConvertibleToAs, ISqlToken, ISqlTokenConvertibleToCast, ISqlTokenWithPolyfill
	{
		private readonly string name;
		private readonly SqlList parameters;

		public SqlMethod(string name)
		{
			this.name = name;
			this.parameters = new SqlList();
		}

		public SqlMethod(string name, ISqlToken parameter)
		{
			this.name = name;
			this.parameters = new SqlList(parameter);
		}

		public SqlMethod(string name, ISqlToken parameter1, ISqlToken parameter2)
		{
			this.name = name;
			this.parameters = new SqlList(parameter1, parameter2);
		}

		public SqlMethod(string name, ISqlToken parameter1, ISqlToken parameter2, ISqlToken parameter3)
		{
			this.name = name;
			this.parameters = new SqlList(parameter1, parameter2, parameter3);
		}

		public SqlMethod(string name, ISqlToken parameter1, ISqlToken parameter2, ISqlToken parameter3, params ISqlToken[] parameters)
		{
			this.name = name;
			this.parameters = new SqlList(parameter1, parameter2, parameter3, parameters);
		}

		public SqlMethod(string name,IEnumerable<ISqlToken> parameters)
		{
			this.name = name;
			this.parameters = new SqlList(parameters);
		}

		public string Name
		{
			get
			{
				return name;
			}
		}
		public SqlList Parameters
		{
			get
			{
				return parameters;
			}
		}
		public string ToString(Syntax syntax)
		{
			return ToString(syntax, PolyFillMethod.Default);
		}
		public string ToString(Syntax syntax, PolyFillMethod polyFillMethod)
		{
			// Only the Default mode asks the syntax for a polyfill. The replacement is rendered
			// with DisableOnRoot, so a replacement that is again a call is rendered as is rather
			// than looked up a second time.
			if (polyFillMethod == PolyFillMethod.Default)
			{
				var polyfill = syntax.Polyfill(this);
				if (polyfill != null)
				{
					if (polyfill is ISqlTokenWithPolyfill withPolyfill)
						return withPolyfill.ToString(syntax, PolyFillMethod.DisableOnRoot);
					else
						return polyfill.ToString(syntax);
				}
			}

			// DisableOnRoot affects only this node, so arguments go back to Default. Disable
			// carries on to every nested argument, and any other mode gives Default.
			PolyFillMethod childrenPolyFillMethod = polyFillMethod == PolyFillMethod.DisableOnRoot ? PolyFillMethod.Default : polyFillMethod switch
			{
				PolyFillMethod.Disable => PolyFillMethod.Disable,
				_ => PolyFillMethod.Default
			};
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append(Name);
			stringBuilder.Append('(');
			// Arguments render through the list's polyfill-aware ToString. With no polyfill,
			// MAX(a, b) becomes MAX followed by the rendered a, b in parentheses.
			stringBuilder.Append(Parameters.ToString(syntax, childrenPolyFillMethod));
			stringBuilder.Append(')');
			return (stringBuilder.ToString());
		}
		public override string ToString()
		{
			return (ToString(Syntax.SQLite));
		}
		public SqlAs As(SqlName alias)
		{
			return new SqlAs(this, alias);
		}
		public SqlCast Cast(SqlType castAs)
		{
			return new SqlCast(this, castAs);
		}
		public static ISqlToken operator +(SqlMethod t1, ISqlToken t2)
		{
			if (t2 is SqlList list && list.Separator == string.Empty)
			{
				return (new SqlList(string.Empty).Add(t1).AddRange(list.Parameters));
			}

			return (new SqlList(string.Empty).Add(t1).Add(t2));
		}
	}
}
