using Microsoft.Data.Sqlite;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Etl.Debugging;
using System.Data;
using System.Text;

namespace Calsafen.ETL.Lib.Database.Sqlite;

public partial class SqliteManager : IDisposable, IDatabaseManager<SqliteSandboxTransaction, SqliteCommand>
{
#if KEPT_OUT // repeat of InsertRow in SqliteManager.cs, written against keyword holders that exist nowhere
    public async Task<(SqliteCommand Command, SqliteSandboxTransaction Transaction)> CreateInsertQuery(SqliteCommand? command, EtlDataTable table, EtlDataRow data, SqliteSandboxTransaction? transaction, CancellationToken cancellationToken)
    {
        var sbQuery = new StringBuilder();

        // A null command marks the first row: only then are SQL text built, transaction checked
        // and the statement prepared. Later rows reuse the prepared command and only rebind
        // parameters.
        bool first = command is null;

        if (command is null)
            command = CreateCommand();
        else
            command.Parameters.Clear();

        for (int i = 0; i < table.Columns.Count; i++)
        {
            var column = table.Columns[i];
            var val = data[column.ColumnName];

            if (first)
            {
                if (i > 0)
                    sbQuery.Append(Keywords.Comma);
                // Parameter names are the lowercased prefix plus the column index, so three
                // columns give names ending in 0, 1 and 2; they must match the Add calls below.
                sbQuery.Append(SqlKeywords.Parameter.ToLower() + i);
            }

            if (val is null)
            {
                // Null values are sent as DBNull so the provider binds SQL NULL.
                command.Parameters.Add(SqlKeywords.Parameter.ToLower() + i, global::Calsafen.ETL.Lib.Database.Syntax.SQLite.GetRealColumnType(column.DataType)).Value = DBNull.Value;
                continue;
            }

            command.Parameters.Add(SqlKeywords.Parameter.ToLower() + i, global::Calsafen.ETL.Lib.Database.Syntax.SQLite.GetRealColumnType(column.DataType)).Value = val;
        }
        if (first)
        {
            sbQuery.Append(Keywords.ParenthesisClose);

            // The INSERT head is prepended after the loop because the value list is built first in
            // the same builder.
            sbQuery.Insert(0, SqlKeywords.InsertInto + Keywords.Space + Syntax.GetEscapedName(table.TableName) + Keywords.Space + Keywords.ParenthesisOpen + new SqlList(table.Columns.Select(column => new SqlColumn(column))).ToString(Syntax) + Keywords.ParenthesisClose + Keywords.Space + SqlKeywords.Values + Keywords.ParenthesisOpen);
        }

        // An explicit transaction always replaces the command's; otherwise a reused command keeps
        // the one it already has, so only a fresh command with no transaction opens a new one.
        if (transaction is not null)
            command.Transaction = transaction.AsSqliteTransaction();
        else if (command.Transaction is null)
        {
            transaction = await BeginTransaction(cancellationToken).ConfigureAwait(false);
            command.Transaction = transaction.AsSqliteTransaction();
        }

        if (first)
            command.CommandText = sbQuery.ToString();

        // The log swaps parameter prefixes for the parameterized marker; bound values are not
        // logged.
        if (Logger is not null)
            await Logger.Log(Strings.Debug_SqlStatement + command.CommandText.Replace(SqlKeywords.Parameter.ToLower(), SqlKeywords.Parameterized), Importance.Trace).ConfigureAwait(false);

        if (first)
            await command.PrepareAsync(cancellationToken).ConfigureAwait(false);

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

        // The returned transaction is null when the caller passed none and the reused command
        // already had one; callers must keep the transaction they got from the first call.
        return (command, transaction);
    }
#endif

#if KEPT_OUT // repeat of InsertRow/TableExists in SqliteManager.cs, written against keyword holders that exist nowhere
    public async Task<SqliteSandboxTransaction> WriteToTable(string targetTableName, IReadOnlyDictionary<string, object?> row, SqliteSandboxTransaction? transaction, CancellationToken cancellationToken)
    {
        // Column order and value order both follow the dictionary's enumeration, so they line up
        // only because the same enumeration is used twice.
        var sbQuery = new StringBuilder(SqlKeywords.InsertInto + Keywords.Space + Syntax.GetEscapedName(targetTableName) + Keywords.Space + Keywords.ParenthesisOpen + new SqlList(row.Select(val => new SqlColumn(val.Key))).ToString(Syntax) + Keywords.ParenthesisClose + Keywords.Space + SqlKeywords.Values + Keywords.ParenthesisOpen);

        var first = true;

        foreach (var val in row)
        {
            if (!first)
                sbQuery.Append(Keywords.Comma);

            var current = val.Value;

            if (current is null)
                sbQuery.Append(Syntax.GetObject(null));
            else
                sbQuery.Append(Syntax.GetObject(current));

            first = false;
        }

        sbQuery.Append(Keywords.ParenthesisClose);

        // A transaction opened here is returned so the caller can commit or reuse it.
        if (transaction is null)
            transaction = await BeginTransaction(cancellationToken).ConfigureAwait(false);

        await using (SqliteCommand command = CreateCommand())
        {
            command.Transaction = transaction.AsSqliteTransaction();
            command.CommandText = sbQuery.ToString();

            if (Logger is not null)
                await Logger.Log(Strings.Debug_SqlStatement + command.CommandText.Replace(SqlKeywords.Parameter.ToLower(), SqlKeywords.Parameterized), Importance.Trace).ConfigureAwait(false);

            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

            return transaction;
        }
    }
#endif

#if KEPT_OUT // repeat of InsertRow/TableExists in SqliteManager.cs, written against keyword holders that exist nowhere
    public async Task<bool> DoesTableExists(string tableName)
    {
        await using SqliteCommand command = CreateCommand();

        SqlSelect query = new SqlSelect().WithColumns(SqlMethods.Count().As("count")).WithFrom(SqlKeywords.InformationSchemaTables).WithCondition(SqlOperands.Or(SqlOperands.Equals("TABLE_SCHEMA", "SCHEMA_NAME()"), SqlOperands.Equals("TABLE_CATALOG", "Catalog()"))).WithCondition(SqlOperands.Equals("TABLE_NAME", tableName));

        command.CommandText = query.ToString(Syntax);

        await using SqliteDataReader result = await command.ExecuteReaderAsync(CancellationToken.None).ConfigureAwait(false);

        // An empty result counts as the table not existing.
        if (await result.ReadAsync().ConfigureAwait(false))
            return result.GetInt32("count") != 0;

        return false;
    }
#endif
}
