/*
 * Keeps a list of SQL column tokens in which no two named columns share a name, compared
 * case-insensitively. Collection<T> sends Add, Insert and indexer writes through InsertItem and
 * SetItem, so both overrides apply the same check. A SqlAs is matched by its alias and a SqlColumn
 * by its column name; any other token is always accepted.
 */
using System;
using System.Collections.ObjectModel;

namespace Calsafen.ETL.Lib.Database.Sql {
    /// <summary>
    /// <see cref="ISqlToken"/> container holding tokens for both <see cref="SqlSelect"/> and <see cref="SqlInsert"/> statements 
    /// and ensuring each column is present only once (as per SQL standards).
    /// </summary>
    public class SqlUniqueColumnCollection : Collection<ISqlToken> {
        protected override void InsertItem(int index, ISqlToken item) {
            // A duplicate is dropped without an error, so Add cannot tell the caller whether the
            // item was stored.
            if(this.ContainsColumnWithNameOrAlias(item)) {
                return;
            }
            base.InsertItem(index, item);
        }
        protected override void SetItem(int index, ISqlToken item) {
            // The scan also covers the slot being overwritten, so replacing an item with one of
            // the same name, even itself, leaves the old item in place.
            if (this.ContainsColumnWithNameOrAlias(item)) {
                return;
            }
            base.SetItem(index, item);
        }

        private bool ContainsColumnWithNameOrAlias(ISqlToken s) { 
            string alias;
            if(s is SqlAs) {
                var x = (SqlAs)s;
                alias = x.As.Value;
            } else if(s is SqlColumn) {
                var x = (SqlColumn)s;
                alias = x.ColumnName.Value;
            } else {
                return false;
            }

            foreach(var t in this) {
                string other_alias;

                if(t is SqlAs) {
                    other_alias = ((SqlAs)t).As.Value;
                } else {
                    if(!(t is SqlColumn)) {
                        continue;
                    }

                    other_alias = ((SqlColumn)t).ColumnName.Value;
                }

                // For example, an existing column "Id" makes a new SqlAs aliased "ID" a duplicate.
                if(string.Equals(other_alias, alias, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }

            return false;
        }
    }
}
