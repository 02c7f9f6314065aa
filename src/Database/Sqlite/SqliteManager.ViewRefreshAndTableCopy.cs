/*
 * Re-creates an existing SQLite view from its own stored definition, and creates a new table from
 * a generated select over another table. RefreshView reads the view's SQL text from sqlite_master,
 * calls RemoveObject on the view, then runs the saved text with a fresh command.
 * CreateTableFromColumns builds a SqlSelect, renders it with Syntax, and runs it as CREATE TABLE
 * ... AS. Both methods catch an exception into a local and dispose the reader or command in
 * finally. Only then do they rethrow it through ExceptionDispatchInfo, which keeps the original
 * stack trace.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Etl.Debugging;

namespace Calsafen.ETL.Lib.Database.Sqlite
{
    public partial class SqliteManager : IDisposable, IDatabaseManager<SqliteSandboxTransaction, SqliteCommand>, IDatabaseManager
    {
        /// <summary>
        /// Returns true only after the view has been re-created; every failure, including a missing
        /// view, surfaces as a thrown exception rather than false.
        /// </summary>
        public async Task<bool> RefreshView(string viewName, CancellationToken cancellationToken = default)
        {
            var checkExists = await ViewExists(viewName).ConfigureAwait(false);

            if (!checkExists)
                throw new ArgumentException(CONST.BASE_ARGUMENT_EXCEPTION + "View " + viewName + " does not exists.");

            var checkCommand = CreateCommand();

            // Filled inside the first try and read after it, so the definition outlives the reader
            // and command that fetched it.
            string viewCommand = null;

            Exception throw_exception = null;

            try
            {
                // The name is escaped as a string literal because it is compared against the name
                // column, not used as an identifier.
                checkCommand.CommandText = @"SELECT sql FROM sqlite_master WHERE type = 'view' AND name = " + Syntax.GetEscapedString(viewName);

                var reader = await checkCommand.ExecuteReaderAsync(cancellationToken);
                Exception throw_exception_ = null;

                try
                {
                    // If no row comes back, the ArgumentException is caught below and the reader
                    // is disposed. It is then rethrown, caught again by the outer handler, and
                    // rethrown once more after the command is disposed.
                    if (!await reader.ReadAsync(cancellationToken))
                        throw new ArgumentException(CONST.BASE_ARGUMENT_EXCEPTION + "View " + viewName + " could not be found.");

                    // Line breaks and tabs are replaced with a space, so tokens split only by a
                    // newline or tab stay separate.
                    viewCommand = global::System.Text.RegularExpressions.Regex.Replace(reader.GetString(0), @"(\r\n)|\r|\n|\t", " ");

                    // The definition has already been copied out of the reader here, so the text
                    // run afterwards does not depend on sqlite_master after the removal.
                    await RemoveObject(viewName, cancellationToken).ConfigureAwait(false);
                }
                catch (System.Exception exception)
                {
                    throw_exception_ = exception;
                }
                finally
                {
                    if (reader != null)
                    {
                        await reader.DisposeAsync();
                    }
                }

                if (throw_exception_ != null)
                {
                    ExceptionDispatchInfo.Capture(throw_exception_).Throw();
                }
            }
            catch (System.Exception exception)
            {
                throw_exception = exception;
            }
            finally
            {
                if (checkCommand != null)
                {
                    await checkCommand.DisposeAsync();
                }
            }

            if (throw_exception != null)
            {
                ExceptionDispatchInfo.Capture(throw_exception).Throw();
            }

            var command = CreateCommand();

            // Reset so that a stale exception from the read phase cannot be rethrown after the
            // restore.
            throw_exception = null;

            try
            {
                // restore view
                command.CommandText = viewCommand;

                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (System.Exception exception)
            {
                throw_exception = exception;
            }
            finally
            {
                if (command != null)
                {
                    await command.DisposeAsync();
                }
            }

            if (throw_exception != null)
            {
                ExceptionDispatchInfo.Capture(throw_exception).Throw();
            }

            return true;
        }

        public async Task CreateTableFromColumns(string[] columns, string sourceTable, string to, string whereFilter, string[] orderBy, bool orderDescending, int take, CancellationToken cancellationToken = default)
        {
            // A null array means all columns, which GetColumnNames supplies from sourceTable.
            if (columns == null)
                columns = await GetColumnNames(sourceTable, cancellationToken).ConfigureAwait(false);

            var command = CreateCommand();

            Exception throw_exception = null;

            // Create the new table as a select statement of the given columns
            try
            {
                var sql = new Calsafen.ETL.Lib.Database.Sql.SqlSelect();

                foreach (var column in columns)
                    sql.SelectColumns.Add(new Calsafen.ETL.Lib.Database.Sql.SqlColumn(column));

                sql.From = new Calsafen.ETL.Lib.Database.Sql.SqlName(sourceTable);

                // whereFilter is added as raw SQL without escaping; null or empty adds no
                // condition.
                if (!string.IsNullOrEmpty(whereFilter))
                    sql.Conditions.Add(new Calsafen.ETL.Lib.Database.Sql.SqlRaw(whereFilter));

                if (orderBy?.Any() == true)
                {
                    // orderDescending applies to every ordering column alike, e.g. orderBy
                    // ["A","B"] with true sorts on both A and B descending.
                    foreach (var orderCell in orderBy)
                        sql.OrderBy.Add(new Calsafen.ETL.Lib.Database.Sql.SqlSelect.OrderByStatement(orderCell, orderDescending));
                }

                // Zero or a negative take leaves MaxItems unset, so all matching rows are copied;
                // take 10 caps the new table at the first ten rows of the select.
                if (take > 0)
                    sql.MaxItems = take;

                command.CommandText = @"CREATE TABLE " + Syntax.GetEscapedName(to) + @" AS " + sql.ToString(Syntax);

                if (_Debugger != null)
                {
                    // Carriage returns are written as the two characters \r, so they show in the
                    // logged SQL as text.
                    await _Debugger.Log(@"[INFO] Needed SQL is """ + command.CommandText.Replace("\r", "\\r"), Importance.Trace).ConfigureAwait(false);
                }

                // Create table
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (System.Exception exception)
            {
                throw_exception = exception;
            }
            finally
            {
                if (command != null)
                {
                    await command.DisposeAsync();
                }
            }

            if (throw_exception != null)
            {
                ExceptionDispatchInfo.Capture(throw_exception).Throw();
            }
        }
    }
}
