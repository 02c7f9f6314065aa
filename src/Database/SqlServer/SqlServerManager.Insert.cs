/*
 * Writes rows into SQL Server tables using the manager's command factory and its BeginTransaction
 * helper. CreateTable runs one DDL statement. PrepareInsert builds a parameterized INSERT on its
 * first call and returns the command, so later calls with that command only rebind values and
 * execute. Insert builds a one-off statement with the values written into the SQL text. Both
 * insert paths open a transaction when none is given and return it for later calls, and an
 * attached debugger receives the command text at trace level before execution.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Definition;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Etl.Debugging;

namespace Calsafen.ETL.Lib.Database.SqlServer
{
    public partial class SqlServerManager : IDisposable, IDatabaseManager<SqlServerSandboxTransaction, SqlCommand>, IDatabaseManager
    {
        public async Task CreateTable(
            string tableName,
            IReadOnlyList<string> columns,
            string sqlStatement)
        {
            await using var command = CreateCommand();
            command.CommandText = $"CREATE TABLE {Calsafen.ETL.Lib.Database.Syntax.SqlServer.GetEscapedName(tableName)}";
            // With an empty column list the table body comes only from sqlStatement, which is
            // appended directly with no separating space.
            if (columns.Any())
            {
                command.CommandText += $" ({new SqlList(columns.Select(t => new SqlColumn(t)).Cast<ISqlToken>()).ToString(Syntax)})";
            }

            command.CommandText += sqlStatement;
            await command.ExecuteNonQueryAsync()
                .ConfigureAwait(false);
        }

        public async Task<(SqlCommand, SqlServerSandboxTransaction transaction)> PrepareInsert(
            SqlCommand? command,
            EtlDataTable table,
            EtlDataRow data,
            SqlServerSandboxTransaction? transaction,
            CancellationToken cancellationToken)
        {
            var sb = new StringBuilder();
            // firstRun decides whether SQL text is built and prepared; on a reused command the
            // earlier text stays, so the table's column order must match the first call.
            var firstRun = command == null;
            if (command == null)
            {
                command = CreateCommand();
            }
            else
            {
                // Clearing keeps exactly one parameter per column instead of piling up parameters
                // from earlier rows.
                command.Parameters.Clear();
            }

            for (var index = 0; index < table.Columns.Count; index++)
            {
                var column = table.Columns[index];
                // The value is found by column name, but the placeholder comes from the column's
                // position: the third column binds to @param2.
                var value = data[column.ColumnName];

                if (firstRun)
                {
                    if (index > 0) sb.Append(", ");

                    sb.Append($"@param{index}");
                }

                // A null Value on a SqlParameter means no value was supplied, so a missing value
                // becomes DBNull.Value to send SQL NULL.
                if (value == null)
                {
                    command.Parameters
                        .Add($"@param{index}", Calsafen.ETL.Lib.Database.Syntax.SqlServer.GetRealColumnType(column.DataType))
                        .Value = DBNull.Value;
                }
                else
                {
                    command.Parameters
                        .Add(
                            $"@param{index}",
                            Calsafen.ETL.Lib.Database.Syntax.SqlServer.GetRealColumnType(column.DataType))
                        .Value = value;
                }
            }

            if (firstRun)
            {
                sb.Append(")");
                // The prefix is inserted ahead of the placeholders after the loop, so columns A
                // and B give INSERT INTO <table> (<A>, <B>) VALUES (@param0, @param1).
                sb.Insert(0,
                    $"INSERT INTO {Calsafen.ETL.Lib.Database.Syntax.SqlServer.GetEscapedName(table.TableName)} ({new SqlList(table.Columns.Select(t => new SqlColumn(t.ColumnName)).Cast<ISqlToken>()).ToString(Syntax)}) VALUES (");
            }

            // A supplied transaction always replaces the command's own; without one, a reused
            // command keeps its earlier transaction and only a command without one gets a new one.
            if (transaction != null)
            {
                command.Transaction = transaction.AsSqlServerTransaction();
            }
            else if (command.Transaction == null)
            {
                transaction = await BeginTransaction(cancellationToken)
                    .ConfigureAwait(false);
                command.Transaction = transaction.AsSqlServerTransaction();
            }

            if (firstRun)
            {
                command.CommandText = sb.ToString();
            }

            if (attachedDebugger != null)
            {
                await attachedDebugger.Log("Command text:\n" + command.CommandText.Replace("\n", " "), Importance.Trace)
                    .ConfigureAwait(false);
            }

            if (firstRun)
            {
                // Preparing happens once, after the typed parameters exist, since SqlClient needs
                // their types to prepare the statement.
                await command.PrepareAsync(cancellationToken)
                    .ConfigureAwait(false);
            }

            await command.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false);
            return (command, transaction);
        }

        public async Task<SqlServerSandboxTransaction> Insert(
            string targetTableName,
            IReadOnlyDictionary<string, object?> row,
            SqlServerSandboxTransaction? transaction,
            CancellationToken cancellationToken)
        {
            // Column names and values both follow the dictionary's enumeration order, so each
            // value lines up with its column.
            var sb = new StringBuilder(
                $"insert into {Calsafen.ETL.Lib.Database.Syntax.SqlServer.GetEscapedName(targetTableName)} ({new SqlList(row.Select(t => new SqlColumn(t.Key)).Cast<ISqlToken>()).ToString(Syntax)}) values (");

            var firstRun = true;
            foreach (var columnValue in row)
            {
                if (!firstRun) sb.Append(", ");

                var value = columnValue.Value;
                if (value == null)
                {
                    sb.Append(Calsafen.ETL.Lib.Database.Syntax.SqlServer.GetObject(null));
                }
                else
                {
                    sb.Append(Calsafen.ETL.Lib.Database.Syntax.SqlServer.GetObject(value));
                }

                firstRun = false;
            }

            sb.Append(")");
            // The new transaction is returned so the caller can pass it to later inserts.
            if (transaction == null)
            {
                transaction = await BeginTransaction(cancellationToken).ConfigureAwait(false);
            }

            // Unlike PrepareInsert's command, this one is disposed once the statement runs.
            await using var insertCommand = CreateCommand();
            insertCommand.Transaction = transaction.AsSqlServerTransaction();
            insertCommand.CommandText = sb.ToString();
            if (attachedDebugger != null)
            {
                await attachedDebugger.Log("Command text:\n" + insertCommand.CommandText.Replace("\n", " "), Importance.Trace)
                    .ConfigureAwait(false);
            }

            await insertCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

            return transaction;
        }
    }
}
