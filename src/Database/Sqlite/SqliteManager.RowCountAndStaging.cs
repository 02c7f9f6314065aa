using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Calsafen.ETL.Lib.Adapters;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Etl.Debugging;
using Calsafen.ETL.Lib.Database.Sql;
using static Calsafen.ETL.Lib.Database.Sql.SqlMethods;

namespace Calsafen.ETL.Lib.Database.Sqlite
{
    #nullable enable
    public partial class SqliteManager : IDisposable, IDatabaseManager<SqliteSandboxTransaction, SqliteCommand>
    {
        private static string ProtectedText(int id) => XxRf94X35tpXhxhKUpJ.DQRs5dXeFNl9RDb0wHw.oCKXmdpZZJ(id);

        public async Task<long> GetRowCountAsync(string tableName, bool throwIfMissing = false)
        {
            if (!throwIfMissing)
            {
                // With throwIfMissing false a missing table counts as empty, giving 0 instead of a
                // query error; with true the existence check is skipped and the query itself
                // fails.
                var exists = await ObjectExists(tableName).ConfigureAwait(false);
                if (!exists)
                {
                    return 0;
                }
            }

            await using var command = CreateCommand();

            var sel = new SqlSelect();
            // The count column is read back below by the same ProtectedText value, so both ids
            // must keep producing the same alias.
            sel.SelectColumns.Add(Count().As(ProtectedText(470816228 - -1341906876 ^ 1812685418)));
            sel.From = new SqlName(tableName);
            command.CommandText = sel.ToString(Syntax);

            if (_Debugger != null)
            {
                // The command text is rewritten only for the log message; the executed command
                // keeps its original text.
                await _Debugger.Log(ProtectedText(279158210 ^ 279176108) + command.CommandText.Replace(ProtectedText(-2108098012 ^ -2108128168), ProtectedText(-289851962 ^ -289854336)), Importance.Trace).ConfigureAwait(false);
            }

            await using var dataReader = await command.ExecuteReaderAsync(CancellationToken.None).ConfigureAwait(false);

            // An aggregate count normally returns one row; the 0 fallback covers a reader that
            // yields none.
            if (await dataReader.ReadAsync().ConfigureAwait(false))
                return dataReader.GetInt64(ProtectedText(-(-2079876523) ^ 2079912545));

            return 0;
        }

        public async Task TruncateTableAsync(string tableName, string sqlStatement)
        {
            if (_Debugger != null)
            {
                await _Debugger.Log(ProtectedText(-1979938247 >> 3 ^ -247517111) + tableName, Importance.Trace);
                await _Debugger.Log(ProtectedText(349027197 >> 3 ^ 43632897) + sqlStatement, Importance.Trace).ConfigureAwait(false);
            }

            await using var command = CreateCommand();

            // The table name is escaped through Syntax, but sqlStatement is appended as given, so
            // callers must pass a complete, valid clause.
            command.CommandText = ProtectedText(1850709137 - -16472641 ^ 1867155902)
                + Syntax.GetEscapedName(tableName) + ProtectedText(-1426029419 - -1889565326 ^ 463497209) + sqlStatement;
            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        public async Task<EtlDataTable> CreateStagingTableAsync(string tableName, IDataRowEnumerator rowEnumerator, CancellationToken cancellationToken = default)
        {
            var dtStaging = new EtlDataTable(tableName, StringComparison.OrdinalIgnoreCase, null);
            dtStaging.Columns.AddRange(rowEnumerator.Columns);

            await CreateTable(dtStaging, cancellationToken).ConfigureAwait(false);

            return dtStaging;
        }

#if KEPT_OUT // hidden strings, and written against column helpers that exist nowhere
        public async Task SqliteBulkCopyAsync(EtlDataTable dataTable, CancellationToken cancellationToken = default)
        {
            await using var command = CreateCommand();

            var sb = new StringBuilder();
            sb.Append(ProtectedText(-1621065087 ^ -1621039635) + Syntax.GetEscapedName(dataTable.TableName) + ProtectedText(-1426029419 - -1889565326 ^ 463496979));
            sb.Append(string.Join(ProtectedText(733134467 << 2 ^ -1362468304), dataTable.Columns.Select(SelectColumnSql)));
            // Only updatable columns get assignments; if none qualify, the assignment block is
            // left out and the statement ends right after the column list.
            var insertColumns = dataTable.Columns.Where(IsUpdatableColumn).Select(GetColumnName).ToArray();

            if (insertColumns.Any())
            {
                sb.Append(ProtectedText(-186174819 ^ -186149971));
                // Each column name is turned into an assignment against the same dataTable, so the
                // order matches the filtered column list.
                sb.Append(string.Join(ProtectedText(-186174819 ^ -186172295), insertColumns.Select(name => GetUpdateAssignment(dataTable, name))));
                sb.Append(ProtectedText(~666489255 ^ -666454474));
            }

            // Closes the clause opened with the table name; it is appended whether or not
            // assignments were added.
            sb.Append(')');
            command.CommandText = sb.ToString();

            // Cancellation is checked once after the statement is built; a token cancelled earlier
            // still stops the work before anything runs.
            cancellationToken.ThrowIfCancellationRequested();
            if (_Debugger != null)
            {
                await _Debugger.Log(ProtectedText(1484840564 ^ 1484816250) + dataTable.TableName + ProtectedText(-1815179961 << 3 ^ -1636557174), Importance.Trace);
                await _Debugger.Log(ProtectedText(1405465338 ^ 1405471892) + command.CommandText, Importance.Trace).ConfigureAwait(false);
            }

            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
#endif
    }
}
