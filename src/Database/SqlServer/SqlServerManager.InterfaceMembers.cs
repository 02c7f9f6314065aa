/*
 * Adapts SqlServerManager to the non-generic IDatabaseManager interface by casting abstract
 * transactions and commands to their SQL Server types and forwarding to the typed overloads. It
 * also removes columns and checks table existence with SQL text built here. Callers must pass
 * objects created by this manager, since the casts throw InvalidCastException otherwise.
 */
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Etl.Debugging;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Data.Common;
using System.Diagnostics;
using System.Dynamic;
using Calsafen.ETL.Lib.Definition.DataTable;

namespace Calsafen.ETL.Lib.Database.SqlServer
{
    public partial class SqlServerManager : IDisposable, IDatabaseManager<SqlServerSandboxTransaction, SqlCommand>, IDatabaseManager
    {
        /// <summary>
        /// Both explicit BeginTransaction implementations forward to the class's own
        /// BeginTransaction, so either interface yields the same kind of transaction.
        /// </summary>
        async Task<ISandboxTransaction> IDatabaseManager.BeginTransaction(CancellationToken cancellationToken)
        {
            return await BeginTransaction(cancellationToken).ConfigureAwait(false);
        }

        async Task<SqlServerSandboxTransaction> IDatabaseManager<SqlServerSandboxTransaction, SqlCommand>.BeginTransaction(CancellationToken cancellationToken)
        {
            return await BeginTransaction(cancellationToken).ConfigureAwait(false);
        }

        public async Task<ISandboxTransaction> CreateTable(EtlDataTable dataTable, ISandboxTransaction transaction, CancellationToken cancellationToken)
        {
            return await CreateTable(dataTable, (SqlServerSandboxTransaction)transaction, cancellationToken);
        }

        public async Task<(IDbCommand, ISandboxTransaction)> InsertRow(EtlDataTable table, EtlDataRow data, IDbCommand command, ISandboxTransaction transaction, CancellationToken cancellationToken)
        {
            // The typed pair is deconstructed and returned as the interface-typed pair.
            var (sqlCommand, sqlTransaction) = await InsertRow(table, data, (SqlCommand)command, (SqlServerSandboxTransaction)transaction, cancellationToken).ConfigureAwait(false);
            return (sqlCommand, sqlTransaction);
        }

        public async Task<ISandboxTransaction> InsertRow(string targetTableName, IReadOnlyDictionary<string, object> row, ISandboxTransaction transaction, CancellationToken cancellationToken)
        {
            return await InsertRow(targetTableName, row, (SqlServerSandboxTransaction)transaction, cancellationToken).ConfigureAwait(false);
        }

        public async Task RemoveColumns(string tableName, IEnumerable<string> removedColumns, CancellationToken cancellationToken)
        {
            // Each column gets its own command, run before the next is built. An empty sequence
            // runs nothing. Columns already removed stay removed here if a later one fails.
            foreach (string column in removedColumns)
            {
                await using SqlCommand command = CreateCommand();
                // Table and column names use identifier escaping rather than being spliced in raw.
                command.CommandText = MSSQL.REMOVE_COLUMN_HEAD_STATEMENT + Syntax.SqlServer.GetEscapedName((SqlName)tableName) + MSSQL.REMOVE_COLUMN_TAIL_STATEMENT + Syntax.SqlServer.GetEscapedName((SqlName)column);
                if (debugLogger != null)
                {
                    // Only the logged copy has the replacement applied; the executed text is
                    // unchanged.
                    await debugLogger.Log(MSSQL.LOG_STATEMENT_PREFIX + command.CommandText.Replace(MSSQL.LOG_REPLACE_FROM, MSSQL.LOG_REPLACE_TO), Importance.Trace).ConfigureAwait(false);
                }
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                // A cancellation stops the loop before the next column is removed.
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        public async Task<bool> TableExists(string tableName)
        {
            await using SqlCommand command = CreateCommand();
            // The table name is escaped as a string literal, not as an identifier.
            command.CommandText = MSSQL.TABLE_EXISTS_HEAD_STATEMENT + Syntax.SqlServer.GetEscapedString(tableName) + MSSQL.TABLE_EXISTS_TAIL_STATEMENT;
            await using SqlDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            // With no result row the table counts as missing. Otherwise only a first-column value
            // of exactly 1 gives true, so 0 or 2 give false.
            if (!await reader.ReadAsync().ConfigureAwait(false))
            {
                return false;
            }
            return reader.GetInt32(0) == 1;
        }
    }
}
