using System;
using System.Collections.Generic;

namespace Calsafen.ETL.Lib.Database.Sql {
    /// <summary>
    /// Literal value token; its SQL form, including quoting and NULL, is decided by the syntax in
    /// GetObject.
    /// </summary>
    public readonly struct SqlValue : ISqlTokenConvertibleToAs, ISqlToken, ISqlTokenConvertibleToCast {
        public object Value { get; }

        /// <summary>
        /// Makes SQL value from object
        /// </summary>
        public  SqlValue(object value) {
            this.Value = value;
        }

        public static explicit operator string(SqlValue name) {
            // A null Value converts to a null string.
            if (name.Value is string s) {
                return s;
            }

            return name.Value?.ToString();
        }

        /// <summary>
        /// Converts object to literal value
        /// </summary>
        public static implicit operator SqlValue(string value) {
            return new SqlValue(value);
        }

        /// <summary>
        /// Converts object to literal value
        /// </summary>
        public static implicit operator SqlValue(int value) {
            return new SqlValue(value);
        }

        /// <summary>
        /// Converts object to literal value
        /// </summary>
        public static implicit operator SqlValue(bool value) {
            return new SqlValue(value);
        }

        /// <summary>
        /// Converts object to literal value
        /// </summary>
        public static implicit operator SqlValue(Guid value) {
            return new SqlValue(value);
        }

        /// <summary>
        /// Converts object to literal value
        /// </summary>
        public static implicit operator SqlValue(DateTime value) {
            return new SqlValue(value);
        }

        /// <summary>
        /// Generates the SQL using specified <see cref="Syntax"/>.
        /// </summary>
        /// <param name="syntax">Syntax to use</param>
        /// <returns>Generated SQL.</returns>
        public string ToString(Syntax syntax) {
            return syntax.GetObject(this.Value);
        }

        /// <summary>
        /// Generates the SQL using SQLite.
        /// </summary>
        /// <returns>Generated SQL.</returns>
        public override string ToString() {
            return this.ToString(Syntax.SQLite);
        }

        /// <summary>
        /// Makes SqlAs
        /// </summary>
        public SqlAs As(SqlName alias) {
            return new SqlAs(this, alias);
        }

        /// <summary>
        /// Makes SqlCast
        /// </summary>
        public SqlCast Cast(SqlType type) {
            return new SqlCast(this, type);
        }

        /// <summary>
        /// Concatenates two sql values with no separator.
        /// </summary>
        public static ISqlToken operator +(SqlValue t1, ISqlToken t2) {
            // Two string literals are merged into one literal, e.g. "ab" + "cd" gives the value
            // "abcd"; any other pairing becomes a list with an empty separator.
            if (t2 is SqlValue v &&
                        t1.Value is string s1 &&
                        v.Value is string s2) {
                return new SqlValue(s1 + s2);
            }

            // A list with an empty separator is flattened so repeated + calls do not nest lists.
            if (t2 is SqlList l && l.Separator == string.Empty) {
                return new SqlList(string.Empty).Add(t1).AddRange(l.Parameters);
            }
            return new SqlList(string.Empty).Add(t1).Add(t2);
        }
    }

    public static class SqlValues {
        /// <summary>
        /// Represents SQL NULL
        /// </summary>
        public static SqlValue Null() {
            // A value holding null, which the syntax renders as its NULL literal.
            return new SqlValue(null);
        }

        /// <summary>
        /// Makes *
        /// </summary>
        public static SqlRaw Star() {
            // Raw token, so the duplicate column checks skip it.
            return new SqlRaw("*");
        }
    }
}
