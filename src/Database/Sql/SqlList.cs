/*
 * Holds an ordered sequence of tokens joined by a fixed separator: a comma for argument and column
 * lists, or the empty string for plain concatenation. Add and AddRange change the list in place.
 * The + operator builds a new list, either merging two lists that share a separator or nesting its
 * operands in an empty-separator list. Rendering passes the polyfill mode down to every item that
 * supports it.
 */
using System.Collections.Generic;
using System.Text;

namespace Calsafen.ETL.Lib.Database.Sql
{
	public class SqlList : ISqlToken, ISqlTokenWithPolyfill
	{
		private readonly string separator;
		/// <summary>
		/// Always created as a List&lt;ISqlToken&gt;, which the casts in the constructors, Add,
		/// AddRange and ToString depend on.
		/// </summary>
		private readonly IReadOnlyCollection<ISqlToken> parameters;

		/// <summary>
		/// A comma-separated list, as used for method parameters and column lists.
		/// </summary>
		public SqlList() : this(", ")
		{
		}

		public SqlList(string separator)
		{
			this.parameters = new List<ISqlToken>();
			this.separator = separator;
		}

		/// <summary>
		/// Single and multi-token constructors use a comma separator, as method parameters, IN
		/// lists and GROUP BY lists need; a concatenation passes an empty separator explicitly.
		/// </summary>
		public SqlList(ISqlToken parameter)
		{
			this.parameters = new List<ISqlToken>();
			this.separator = ", ";
			((List<ISqlToken>)(this.Parameters)).Add(parameter);
		}

		public SqlList(IEnumerable<ISqlToken> parameters)
		{
			this.parameters = new List<ISqlToken>();
			this.separator = ", ";
			((List<ISqlToken>)(this.Parameters)).AddRange((IEnumerable<ISqlToken>)parameters);
		}

		public SqlList(ISqlToken parameter1, ISqlToken parameter2)
		{
			this.parameters = new List<ISqlToken>();
			this.separator = ", ";
			((List<ISqlToken>)(this.Parameters)).Add(parameter1);
			((List<ISqlToken>)(this.Parameters)).Add(parameter2);
		}

		public SqlList(ISqlToken parameter1, ISqlToken parameter2, ISqlToken parameter3)
		{
			this.parameters = new List<ISqlToken>();
			this.separator = ", ";
			((List<ISqlToken>)(this.Parameters)).Add(parameter1);
			((List<ISqlToken>)(this.Parameters)).Add(parameter2);
			((List<ISqlToken>)(this.Parameters)).Add(parameter3);
		}

		/// <summary>
		/// The params array is appended after the three fixed tokens, and an explicitly null array
		/// makes AddRange throw.
		/// </summary>
		public SqlList(ISqlToken parameter1, ISqlToken parameter2, ISqlToken parameter3, params ISqlToken[] parameters)
		{
			this.parameters = new List<ISqlToken>();
			this.separator = ", ";
			((List<ISqlToken>)(this.Parameters)).Add(parameter1);
			((List<ISqlToken>)(this.Parameters)).Add(parameter2);
			((List<ISqlToken>)(this.Parameters)).Add(parameter3);
			((List<ISqlToken>)(this.Parameters)).AddRange((IEnumerable<ISqlToken>)parameters);
		}

		public string Separator
		{
			get
			{
				return this.separator;
			}
		}
		public IReadOnlyCollection<ISqlToken> Parameters
		{
			get
			{
				return this.parameters;
			}
		}

		public override string ToString()
		{
			return (ToString(Syntax.SQLite));
		}

		public string ToString(Syntax syntax, PolyFillMethod polyFillMethod)
		{
			StringBuilder stringBuilder = new StringBuilder();
			List<ISqlToken> list = ((List<ISqlToken>)(Parameters));
			for (int i = 0; i < list.Count; i++)
			{
				ISqlToken value = list[i];
				if (value is ISqlTokenWithPolyfill render)
				{
					stringBuilder.Append(render.ToString(syntax, polyFillMethod));
				}
				else
				{
					stringBuilder.Append(value.ToString(syntax));
				}

				// A separator goes only between items, so three items get two. [a, b, c] with ", "
				// renders as a, b, c, and an empty list renders an empty string.
				if (i + 1 < list.Count)
					stringBuilder.Append(Separator);
			}

			return (stringBuilder.ToString());
		}

		public string ToString(Syntax syntax)
		{
			return (ToString(syntax, PolyFillMethod.Default));
		}

		/// <summary>
		/// Changes this instance, so a SqlMethod holding this list sees the added token too.
		/// </summary>
		public SqlList Add(ISqlToken token)
		{
			((List<ISqlToken>)(this.Parameters)).Add(token);
			return this;
		}

		public SqlList AddRange(IEnumerable<ISqlToken> tokens)
		{
			((List<ISqlToken>)(this.Parameters)).AddRange(tokens);
			return this;
		}

		public static ISqlToken operator +(SqlList t1, ISqlToken t2)
		{
			// Equal separators merge both lists' items into a new list and leave the operands
			// unchanged. Otherwise t1 and t2 become two items of a new concatenation, so a comma
			// list plus a column renders the list text directly followed by the column.
			if (t2 is SqlList other && other.Separator == t1.Separator)
			{
				return (new SqlList(t1.Separator).AddRange(t1.Parameters).AddRange(other.Parameters));
			}

			return (new SqlList(string.Empty).Add(t1).Add(t2));
		}
	}
}
