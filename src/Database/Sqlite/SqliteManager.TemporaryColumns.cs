using Microsoft.Data.Sqlite;
using System;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using Calsafen.ETL.Lib.Adapters;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Etl.Debugging;


namespace Calsafen.ETL.Lib.Database.Sqlite {
    public partial class SqliteManager : IDisposable, IDatabaseManager<SqliteSandboxTransaction, SqliteCommand>, IDatabaseManager {
        private partial class SqliteDataRowEnumerator : IDataRowEnumerator, IDisposable {
            private EtlDataColumnCollection _Columns, _PrimaryKeys;

            public EtlDataColumnCollection Columns {
                get { return _Columns; }
                private set { _Columns = value; }
            }

            public EtlDataColumnCollection PrimaryKeys {
                get { return _PrimaryKeys; }
                private set { _PrimaryKeys = value; }
            }

#if KEPT_OUT // repeat of SqliteDataRowEnumerator.ReadAsync
            public async Task<bool> MoveNext(CancellationToken cancellationToken)
            {
                bool hasRow = await _Reader.ReadAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                // This runs whether or not a row was read, before the end of data is reported.
                EnsureColumns();
                if (!hasRow) {
                    CurrentRow = null;
                    return false;
                }
                // Each row is built from the target table, so every column the reader returns must
                // exist there under the same name.
                CurrentRow = _Table.NewRow();
                for (int i = 0; i < _Reader.FieldCount; i++) {
                    CurrentRow[_Reader.GetName(i)] = _Reader.GetValue(i);
                }
                return true;
            }
#endif
        }

#if KEPT_OUT // hidden-string repeat of BeginTransaction in SqliteManager.cs
        public async Task<SqliteSandboxTransaction> BeginTransaction(CancellationToken cancellationToken)
        {
            // Only one guarded transaction is held at a time; a new one is refused while the
            // current one is still set.
            if (_Transaction != null) {
                throw new InvalidOperationException(XxRf94X35tpXhxhKUpJ.DQRs5dXeFNl9RDb0wHw.oCKXmdpZZJ((1842477614 - 1227239057) ^ 615210251));
            }

            // The semaphore is taken before the transaction is opened, so a second caller waits
            // here until the current transaction releases it. If the wait is cancelled, no
            // transaction is created.
            await _TransactionsLock.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            DbTransaction transaction;
            try {
                transaction = await _Connection.BeginTransactionAsync(cancellationToken);
            } catch {
                _TransactionsLock.Release();
                throw;
            }
            _Transaction = new SqliteSandboxTransaction(this, transaction);
            return _Transaction;
        }
#endif

        /// <summary>
        /// Views and tables named with the temporary table prefix are skipped. Only regular tables
        /// lose their temporary columns.
        /// </summary>
        public async Task RemoveTemporaryColumns(INamingConventions context, CancellationToken cancellationToken)
        {
            string[] tableNames = await GetTableNames(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            foreach (string tableName in tableNames) {
                if (await ViewExists(tableName)) {
                    continue;
                }

                // The prefix match is case-sensitive and culture-invariant, so a name differing
                // only in letter case is kept.
                if (tableName.StartsWith(context.TempTablePrefix, ignoreCase: false, CultureInfo.InvariantCulture)) {
                    continue;
                }

                string[] columnNames = await GetColumnNames(tableName, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                string[] tempColumns = columnNames.Where(c => c.StartsWith(context.TempColumnPrefix, ignoreCase: false, CultureInfo.InvariantCulture)).ToArray();
                // Tables with no temporary column are left untouched, so no alteration is issued
                // for them.
                if (!tempColumns.Any()) {
                    continue;
                }

                await RemoveColumns(tableName, tempColumns, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

#if KEPT_OUT // hidden-string repeat of ColumnExists in SqliteManager.cs
        /// <summary>
        /// Returns true when the table has a column of this name. Only the first result row is
        /// read: a single match is enough.
        /// </summary>
        public async Task<bool> ColumnExists(string tableName, string columnName)
        {
            await using (SqliteCommand command = CreateCommand()) {
                SqlSelect sqlSelect = new SqlSelect();
                sqlSelect.SelectColumns.Add(new SqlColumn((SqlName)XxRf94X35tpXhxhKUpJ.DQRs5dXeFNl9RDb0wHw.oCKXmdpZZJ((1654610876 + -1627941908) ^ 26649194)));
                sqlSelect.From = new SqlRaw(string.Concat(XxRf94X35tpXhxhKUpJ.DQRs5dXeFNl9RDb0wHw.oCKXmdpZZJ((-(-1271831259)) ^ 1271792917), Syntax.GetEscapedString(tableName), XxRf94X35tpXhxhKUpJ.DQRs5dXeFNl9RDb0wHw.oCKXmdpZZJ((~1399105336) ^ (-1399104557))));
                sqlSelect.WithCondition(SqlOperands.Equals(new SqlColumn((SqlName)XxRf94X35tpXhxhKUpJ.DQRs5dXeFNl9RDb0wHw.oCKXmdpZZJ(915741277 ^ 915756959)), new SqlValue(columnName)));
                command.CommandText = sqlSelect.ToString(Syntax);
                if (_Debugger != null) {
                    await _Debugger.Log(string.Concat(XxRf94X35tpXhxhKUpJ.DQRs5dXeFNl9RDb0wHw.oCKXmdpZZJ(-674644269 ^ -674643779), command.CommandText.Replace(XxRf94X35tpXhxhKUpJ.DQRs5dXeFNl9RDb0wHw.oCKXmdpZZJ((1709348767 << 3) ^ 789889668), XxRf94X35tpXhxhKUpJ.DQRs5dXeFNl9RDb0wHw.oCKXmdpZZJ(1373079795 ^ 1373082037))), Importance.Trace).ConfigureAwait(continueOnCapturedContext: false);
                }

                // Disposing the reader and command here, even on an early return, leaves the
                // connection free for the next command.
                await using (SqliteDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(continueOnCapturedContext: false)) {
                    return await reader.ReadAsync().ConfigureAwait(continueOnCapturedContext: false);
                }
            }
        }
#endif
    }
}
