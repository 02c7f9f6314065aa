using System;
using System.Collections.Generic;
using System.Linq;

namespace Calsafen.ETL.Lib.Database.Sql {
    /// <summary>
    /// Builder for a SELECT statement; the fluent methods mutate this instance and return it, so
    /// chained calls all act on one object and SQL text is produced only when ToString is called.
    /// </summary>
    public class SqlSelect : ISqlToken {

        /// <summary>
        /// Gets or sets if the select statement will return only unique combinations selected columns (DISTINCT)
        /// </summary>
        public bool Distinct { get; set; }
        /// <summary>
        /// Gets or sets an optional alias of the SELECT statement.
        /// </summary>
        public string Alias { get; set; }
        /// <summary>
        /// Gets or sets a datasource of the SELECT statement (FROM (...) AS xyz). 
        /// </summary>
        public ISqlToken From { get; set; }
        /// <summary>
        /// Gets a list of columns that will form the output of the SELECT statement.
        /// </summary>
        public IList<ISqlToken> SelectColumns { get; private set; }
        /// <summary>
        /// Gets a list of ORDER BY statements.
        /// </summary>
        public IList<OrderByStatement> OrderBy { get; private set; }
        /// <summary>
        /// Gets a list of additional WHERE conditions.
        /// </summary>
        public IList<ISqlToken> Conditions { get; private set; }
        /// <summary>
        /// Gets or sets a HAVING condition.
        /// </summary>
        public ISqlToken Having { get; set; }
        /// <summary>
        /// Gets or sets limit of rows that will be returned by SELECT. Set to null to specify no limit.
        /// </summary>
        public int? MaxItems { get; set; }
        /// <summary>
        /// Gets or sets a target for the select statement
        /// </summary>
        public SqlName Into { get; set; }
        /// <summary>
        /// Gets list of GROUP BY statements
        /// </summary>
        public IList<ISqlToken> GroupBy { get; private set; }

        /// <summary>
        /// Gets list of JOIN conditions associated with this SELECT.
        /// </summary>
        public IList<JoinStatement> Join { get; private set; }

        /// <summary>
        /// Creates a new empty <see cref="SqlSelect"/> object.
        /// </summary>
        public SqlSelect() {
            Conditions = new List<ISqlToken>();
            OrderBy = new List<OrderByStatement>();
            // SelectColumns is a SqlUniqueColumnCollection, so even a direct Add skips a SqlColumn
            // or SqlAs whose name or alias already exists, compared case-insensitively; other
            // tokens are always added.
            SelectColumns = new SqlUniqueColumnCollection();
            GroupBy = new List<ISqlToken>();
            Join = new List<JoinStatement>();
        }

        /// <summary>
        /// Represents one JOIN condition.
        /// </summary>
        public class JoinStatement {
            /// <summary>
            /// The join parts are readonly, so WithJoin replaces a whole JoinStatement when it
            /// merges conditions instead of editing one in place.
            /// </summary>
            private readonly ISqlToken tableStatement;
            private readonly string type;
            private readonly ISqlToken condition;
            /// <summary>
            /// Joins to table
            /// </summary>
            /// <param name="joinType">Join type</param>
            /// <param name="table">Table to join</param>
            /// <param name="leftColumn">Left column name</param>
            /// <param name="rightColumn">Right column name</param>
            public JoinStatement(string joinType, ISqlToken table, SqlColumn leftColumn, SqlColumn rightColumn) {
                this.tableStatement = table;
                // The column pair becomes an equality condition, e.g. a.Id and b.AId give a join
                // on a.Id equal to b.AId.
                this.condition = SqlOperands.Equals(leftColumn, rightColumn);
                this.type = joinType;
            }

            /// <summary>
            /// Joins to table
            /// </summary>
            /// <param name="joinType">Join type</param>
            /// <param name="table">Table to join</param>
            /// <param name="joinCondition">SQL expression containiung join condition</param>
            public JoinStatement(string joinType, ISqlToken table, ISqlToken joinCondition) {
                this.tableStatement = table;
                this.condition = joinCondition;
                this.type = joinType;
            }

            /// <summary>
            /// Gets table to join to.
            /// </summary>
            public ISqlToken Table { get { return this.tableStatement; } }
            /// <summary>
            /// Gets join type
            /// </summary>
            public string JoinType { get { return this.type; } }
            /// <summary>
            /// Gets SQL expression containing join condition.
            /// </summary>
            public ISqlToken JoinCondition { get { return this.condition; } }
        }

        /// <summary>
        /// Represents one ORDER BY statement component.
        /// </summary>
        public class OrderByStatement {

            /// <summary>
            /// Creates a new <see cref="OrderByStatement"/> that will order by column.
            /// </summary>
            /// <param name="columnName">Column to order by</param>
            /// <param name="isDescending">Indicates for descending order</param>
            public OrderByStatement(string columnName, bool isDescending = false) {
                this.ColumnName = columnName;
                this.IsDescending = isDescending;
            }

            /// <summary>
            /// Gets or sets the column that should be used for order by.
            /// </summary>
            public string ColumnName { get; set; }

            /// <summary>
            /// Gets or sets whether to order values in descending order.
            /// </summary>
            public bool IsDescending { get; set; }

            /// <summary>
            /// Always escapes with SQLite rules regardless of the syntax used for the rest of the
            /// statement.
            /// </summary>
            public override string ToString() {
                if (IsDescending)
                    return Syntax.SQLite.GetEscapedName(ColumnName) + " DESC";

                return Syntax.SQLite.GetEscapedName(ColumnName);
            }
        }

        /// <summary>
        /// Adds another JOIN statement to this SELECT.
        /// </summary>
        public SqlSelect WithJoin(JoinStatement joinStatement) {
            // Only joins whose table is a plain SqlName can be merged; subqueries and other table
            // expressions are always appended as separate joins.
            if (joinStatement.Table is SqlName joinTable) {
                // A match needs the same table name and the same join type, both compared
                // case-insensitively; joining one table as LEFT and as INNER keeps two entries.
                var originalJoin = Join.FirstOrDefault(j => j.Table is SqlName t && string.Equals(t.Value, joinTable.Value, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(j.JoinType, joinStatement.JoinType, StringComparison.OrdinalIgnoreCase));
                if (originalJoin != null) {
                    // The merged join replaces the original at the same index so the join order in
                    // the generated SQL does not change.
                    int index = Join.IndexOf(originalJoin);
                    Join.RemoveAt(index);
                    // The two conditions are combined with AND, e.g. a second INNER join to Orders
                    // adds its condition to the first one rather than joining Orders twice.
                    Join.Insert(index, new JoinStatement(originalJoin.JoinType, originalJoin.Table, SqlOperands.And(originalJoin.JoinCondition, joinStatement.JoinCondition)));
                } else {
                    Join.Add(joinStatement);
                }
            } else {
                Join.Add(joinStatement);
            }

            return this;
        }

        public SqlSelect WithJoin(string joinType, ISqlToken table, ISqlToken joinStatement) {
            return WithJoin(new JoinStatement(joinType, table, joinStatement));
        }

        public SqlSelect WithJoin(string joinType, string table, ISqlToken joinStatement) {
            return WithJoin(new JoinStatement(joinType, new SqlName(table), joinStatement));
        }

        public SqlSelect WithJoin(string joinType, ISqlToken table, SqlColumn column1, SqlColumn column2) {
            return WithJoin(new JoinStatement(joinType, table, SqlOperands.Equals(column1, column2) ));
        }

        #region Fluent

        /// <summary>
        /// Adds all given columns to the SELECT statement (if not already part of the SELECT).
        /// </summary>
        public SqlSelect WithColumns(IEnumerable<SqlColumn> columns) {
            // Adds go through the unique collection, so duplicate names are dropped without an
            // error.
            foreach (var column in columns) {
                SelectColumns.Add(column);
            }
            return this;
        }

        /// <summary>
        /// Adds all given columns to the SELECT statement (if not already part of the SELECT).
        /// </summary>
        public SqlSelect WithColumns(params ISqlToken[] columns) {
            foreach (var column in columns) {
                // Goes through WithColumn, which checks for an existing name or alias before
                // adding.
                this.WithColumn(column);
            }

            return this;
        }

        /// <summary>
        /// Adds all given columns to the SELECT statement (if not already part of the SELECT).
        /// </summary>
        public SqlSelect WithColumns(IEnumerable<ISqlToken> columns) {
            foreach (var column in columns) {
                this.SelectColumns.Add(column);
            }

            return this;
        }

        /// <summary>
        /// Adds specified column name to select statement. Select will be the same as SELECT *
        /// </summary>
        public SqlSelect WithAllColumns() {
            // Star is a SqlRaw, which the duplicate check ignores, so calling this twice adds two
            // stars.
            return this.WithColumn(SqlValues.Star());
        }

        /// <summary>
        /// Adds a column with the given name to this <see cref="SqlSelect"/>
        /// </summary>
        public SqlSelect WithColumn(string column) {
            // The string is converted to a SqlName and wrapped as a column, so it takes part in
            // the duplicate name check.
            return this.WithColumn(new SqlColumn((SqlName)column));
        }

        /// <summary>
        /// Adds raw expression as a select column.
        /// </summary>
        public SqlSelect WithColumn(SqlRaw column) {
            // A SqlRaw has no name or alias, so this check never finds a match and every raw
            // expression is added.
            if (!ContainsColumnWithNameOrAlias(SelectColumns, column)) {
                this.SelectColumns.Add(column);
            }

            return this;
        }

        /// <summary>
        /// Adds SqlColumn or SqlAs to SELECT operator.
        /// </summary>
        public SqlSelect WithColumn(ISqlToken column) {
            if (ContainsColumnWithNameOrAlias(SelectColumns, column)) {
                return this;
            }
            this.SelectColumns.Add(column);
            return this;
        }

        /// <summary>
        /// Adds all specified columns to SELECT statement. 
        /// </summary>
        public SqlSelect WithColumns(params string[] columns) {
            foreach (var column in columns) {
                this.WithColumn(column);
            }

            return this;
        }

        /// <summary>
        /// Adds all specified columns to SELECT statement. 
        /// </summary>
        public SqlSelect WithColumns(IEnumerable<string> columns) {
            foreach (var column in columns) {
                this.WithColumn(column);
            }

            return this;
        }

        /// <summary>
        /// Sets whether the SELECT statement should return only distinct combinations of columns.
        /// </summary>
        public SqlSelect WithDistinct(bool distinct = true) {
            this.Distinct = distinct;
            return this;
        }

        /// <summary>
        /// Sets an alias of the SELECT statement. Alias will be used if SELECT statement is used as a datasource for SqlInsert or SqlCreateTable.
        /// </summary>
        public SqlSelect WithAs(string alias) {
            this.Alias = alias;
            return this;
        }

        /// <summary>
        /// Sets a data source for the SELECT statement. 
        /// </summary>
        public SqlSelect WithFrom(string tableName) {
            this.From = new SqlName(tableName);
            return this;
        }

        /// <summary>
        /// Sets a data source for the SELECT statement. 
        /// </summary>
        public SqlSelect WithFrom(ISqlToken tableExpression) {
            this.From = tableExpression;
            return this;
        }

        /// <summary>
        /// Adds an ORDER BY column statement.
        /// </summary>
        public SqlSelect WithOrderBy(OrderByStatement statement) {
            this.OrderBy.Add(statement);
            return this;
        }

        /// <summary>
        /// Adds an ORDER BY statement.
        /// </summary>
        public SqlSelect WithOrderBy(string column, bool desc = false) {
            return this.WithOrderBy(new OrderByStatement(column, desc));
        }

        /// <summary>
        /// Appends a WHERE condition to this SELECT.
        /// </summary>
        public SqlSelect WithCondition(ISqlToken condition) {
            // Conditions are only collected here; how several are joined together is decided by
            // the syntax that renders the statement.
            this.Conditions.Add(condition);
            return this;
        }

        /// <summary>
        /// Adds a HAVING condition to this SELECT.
        /// </summary>
        public SqlSelect WithHaving(ISqlToken token) {
            // Repeated calls are combined with AND rather than replacing the earlier HAVING
            // condition.
            if (this.Having != null) {
                this.Having = SqlOperands.And(this.Having, token);
            } else {
                this.Having = token;
            }

            return this;
        }

        /// <summary>
        /// Limits number of rows produced with this SELECT to a specified value.
        /// </summary>
        public SqlSelect WithLimit(int maxRows) {
            // No range check is made here; zero or negative values are passed on to the syntax as
            // given.
            this.MaxItems = maxRows;
            return this;
        }

        /// <summary>
        /// Specifies target to which results of the SELECT statement should be inserted
        /// </summary>
        public SqlSelect WithInto(string targetName) {
            this.Into = (SqlName)targetName;
            return this;
        }

        /// <summary>
        /// Adds column to GROUP BY statement
        /// </summary>
        public SqlSelect WithGroup(ISqlToken column) {
            // GROUP BY items are not checked for duplicates, unlike the select columns.
            GroupBy.Add(column);
            return this;
        }

        /// <summary>
        /// Adds column to GROUP BY statemetn
        /// </summary>
        public SqlSelect WithGroup(string column) {
            GroupBy.Add(new SqlColumn((SqlName)column));
            return this;
        }

        /// <summary>
        /// Adds columns to GROUP BY statement
        /// </summary>
        public SqlSelect WithGroup(IEnumerable<ISqlToken> columns) {
            foreach (var column in columns) {
                GroupBy.Add(column);
            }
            return this;
        }

        /// <summary>
        /// Adds columns to GROUP BY statement
        /// </summary>
        public SqlSelect WithGroup(IEnumerable<string> columns) {
            foreach (var column in columns) {
                GroupBy.Add(new SqlColumn((SqlName)column));
            }
            return this;
        }

        #endregion

        /// <summary>
        /// Generates the SQL using specified <see cref="Syntax"/>.
        /// </summary>
        /// <param name="syntax">Syntax to use</param>
        /// <returns>Generated SQL.</returns>
        public string ToString(Syntax syntax) {
            // Rendering is delegated wholly to the syntax, which reads the public properties of
            // this object.
            return syntax.GetSelect(this);
        }

        /// <summary>
        /// Generates the SQL using SQLite.
        /// </summary>
        /// <returns>Generated SQL.</returns>
        public override string ToString() {
            // SQLite is the default dialect whenever no syntax is passed.
            return this.ToString(Syntax.SQLite);
        }

        #region Operators
        /// <summary>
        /// Joins two tokens together
        /// </summary>
        public static ISqlToken operator +(SqlSelect t1, ISqlToken t2) {
            if (t2 is SqlSelect t) {
                // Two selects are joined by an operand with a whitespace separator instead of
                // being put in a list.
                return new SqlOperand(t1, SR.empty_WhiteSpace, t);
            }
            // A list with an empty separator is flattened into the new list, so chained + calls
            // give one flat list instead of nested ones.
            if (t2 is SqlList l && l.Separator == string.Empty) {
                return new SqlList(string.Empty).Add(t1).AddRange(l.Parameters);
            }
            return new SqlList(string.Empty).Add(t1).Add(t2);
        }

        /// <summary>
        /// Joins two tokens together
        /// </summary>
        public static ISqlToken operator +(ISqlToken t1, SqlSelect t2) {
            if (t1 is SqlSelect t) {
                return new SqlOperand(t, SR.empty_WhiteSpace, t2);
            }
            if (t1 is SqlList l && l.Separator == string.Empty) {
                return new SqlList(string.Empty).AddRange(l.Parameters).Add(t2);
            }
            return new SqlList(string.Empty).Add(t1).Add(t2);
        }
        #endregion

        /// <summary>
        /// Checks whether a column with the same name or alias is already present.
        /// </summary>
        private static bool ContainsColumnWithNameOrAlias(IEnumerable<ISqlToken> columns, ISqlToken column) {
            // Only SqlAs (by alias) and SqlColumn (by column name) can count as duplicates; any
            // other token returns false and may be added again.
            string alias;
            if (column is SqlAs columnAs) {
                alias = columnAs.As.Value;
            } else if (column is SqlColumn sqlColumn) {
                alias = sqlColumn.ColumnName.Value;
            } else {
                return false;
            }

            foreach (var token in columns) {
                string otherAlias;
                if (token is SqlAs tokenAs) {
                    otherAlias = tokenAs.As.Value;
                } else if (token is SqlColumn tokenColumn) {
                    otherAlias = tokenColumn.ColumnName.Value;
                } else {
                    continue;
                }

                // Names are compared ignoring case, so Name and NAME are treated as the same
                // column.
                if (string.Equals(otherAlias, alias, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }

            return false;
        }
    }
}
