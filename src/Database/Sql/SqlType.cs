using System;
using System.Collections.Generic;
using Calsafen.ETL.Lib.Types;

namespace Calsafen.ETL.Lib.Database.Sql {
    /// <summary>
    /// Represents a SQL type that can be expressed during generation.
    /// </summary>
    public readonly struct SqlType : ISqlToken {
        public EtlColumnDataType DbType { get; }

        public SqlType(EtlColumnDataType dbType) {
            this.DbType = dbType;
        }

        /// <summary>
        /// A null or empty string gives the default data type instead of being parsed.
        /// </summary>
        public SqlType(String dbType) {
            if(string.IsNullOrEmpty(dbType)) {
                this.DbType = default(EtlColumnDataType);
                return;
            }
            this.DbType = EtlColumnDataType.FromString(dbType);
        }

        /// <summary>
        /// Converts SQL syntax into SqlType.
        /// </summary>
        public static implicit operator SqlType(string type) {
            return new SqlType(type);
        }

        public static implicit operator SqlType(EtlColumnDataType type) {
            return new SqlType(type);
        }

        /// <summary>
        /// Generates the SQL using specified <see cref="Syntax"/>.
        /// </summary>
        /// <param name="syntax">Syntax to use</param>
        /// <returns>Generated SQL.</returns>
        public string ToString(Syntax syntax) {
            // The type text depends on the dialect, so the same DbType may render differently for
            // each syntax.
            return syntax.GetColumnType(this.DbType);
        }

        /// <summary>
        /// Generates the SQL using SQLite.
        /// </summary>
        /// <returns>Generated SQL.</returns>
        public override string ToString() {
            return this.ToString(Syntax.SQLite);
        }

        /// <summary>
        /// Joins two tokens together
        /// </summary>
        public static ISqlToken operator +(SqlType t1, ISqlToken t2) {
            // A list with an empty separator is flattened, so chained + calls stay one flat list.
            if (t2 is SqlList l && l.Separator == "") {
                return new SqlList("").Add(t1).AddRange(l.Parameters);
            }
            return new SqlList("").Add(t1).Add(t2);
        }
    }
}
