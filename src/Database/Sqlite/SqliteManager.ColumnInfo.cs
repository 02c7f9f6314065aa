using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Etl.Debugging;


namespace Calsafen.ETL.Lib.Database.Sqlite;

public partial class SqliteManager : IDisposable, IDatabaseManager<SqliteSandboxTransaction, SqliteCommand>
{
    #region Methods
#if KEPT_OUT // repeat of ExecuteScalarAsync<T> in SqliteManager.cs
    public async Task<T?> ExecuteScalarAsync<T>(string query, CancellationToken cancellationToken = default)
    {
        await using SqliteCommand cmd = CreateCommand();
        cmd.CommandText = query;
        // ReSharper disable once PossiblyMistakenUseOfCancellationToken
        return (T?)await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
    }
#endif

    public async Task<string[]> GetTableColumns(string tableName, CancellationToken cancellationToken = new())
    {
        await using SqliteCommand command = CreateCommand();

        SqlSelect select = new();
        select.SelectColumns.Add(new SqlColumn("name"));
        select.From = new SqlRaw("pragma_table_info(" + Syntax.GetEscapedString(tableName) + ")");

        command.CommandText = select.ToString(Syntax);

        // ReSharper disable once PossiblyMistakenUseOfCancellationToken
        if (_Debugger != null) await _Debugger.Log("Going to execute: " + command.CommandText.Replace("\r\n", " "), Importance.Trace).ConfigureAwait(false);

        // ReSharper disable once PossiblyMistakenUseOfCancellationToken
        SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            HashSet<string> columns = new();
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                string name = reader.GetString(0);
                columns.Add(name);
            }

            return columns.ToArray();
        }
        finally
        {
            await reader.DisposeAsync().ConfigureAwait(false);
        }
    }

    public async Task<string[]> GetTablePrimaryKeys(string tableName, CancellationToken cancellationToken = default)
    {
        await using SqliteCommand command = CreateCommand();

        // pk holds the column's 1-based position in the primary key and 0 for others.
        SqlSelect select = new SqlSelect()
           .WithColumn("name")
           .WithFrom("pragma_table_info(" + Syntax.GetEscapedString(tableName) + ")")
           .WithCondition(new SqlOperand(new SqlColumn("pk"), ">", new SqlValue(0)));

        command.CommandText = select.ToString(Syntax);

        // ReSharper disable once PossiblyMistakenUseOfCancellationToken
        if (_Debugger != null) await _Debugger.Log("Going to execute: " + command.CommandText.Replace("\r\n", " "), Importance.Trace).ConfigureAwait(false);

        // ReSharper disable once PossiblyMistakenUseOfCancellationToken
        SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            HashSet<string> columns = new();
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) columns.Add(reader.GetString(0));

            return columns.ToArray();
        }
        finally
        {
            await reader.DisposeAsync().ConfigureAwait(false);
        }
    }

    public async Task<string?> GetColumnDefaultValue(string tableOrViewName, string columnName, CancellationToken cancellationToken = new())
    {
        await using SqliteCommand cmd = CreateCommand();
        // sqlite_master keeps the CREATE text as written, so the default is parsed from that text;
        // the name is bound as a parameter rather than concatenated.
        cmd.CommandText = "SELECT sql FROM sqlite_master WHERE (type = 'table' OR type = 'view') AND name = @table";
        cmd.Parameters.AddWithValue("@table", tableOrViewName);

        // ReSharper disable once PossiblyMistakenUseOfCancellationToken
        string? originalDefinition = (await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))?.ToString();

        // No row means no such table or view, and null is returned rather than an error.
        if (string.IsNullOrEmpty(originalDefinition))
            return null;

        // Find column definition
        string[] defs = originalDefinition.Substring(originalDefinition.IndexOf('(') + 1).Replace("\r\n", " ").Replace("\n", " ").Split(',');
        foreach (string def in defs)
        {
            string trimmedDef = def.Trim();
            // The trailing space stops a column "id" from matching "idx ..."; the name is accepted
            // bare or wrapped in Syntax.Quote, ignoring case.
            if (!trimmedDef.StartsWith(columnName + " ", StringComparison.OrdinalIgnoreCase) &&
                !trimmedDef.StartsWith(Syntax.Quote + columnName + Syntax.Quote + " ", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            int defaultIndex = trimmedDef.IndexOf("DEFAULT ", StringComparison.OrdinalIgnoreCase);
            if (defaultIndex > -1)
            {
                // The edges are trimmed, including non-breaking space (160), and the value ends
                // where it does: a quoted text, a bracketed expression or one word, so for
                // "qty INTEGER DEFAULT 0 NOT NULL" or a last column's "qty INTEGER DEFAULT 0)" this
                // returns "0".
                return Regex.Match(trimmedDef
                   .Substring(defaultIndex + "DEFAULT ".Length)
                   .Trim(',', ' ', '\r', '\n', '\t', (char)160), @"^('([^']|'')*'|\((?>[^()]|\((?<open>)|\)(?<-open>))*(?(open)(?!))\)|[^\s)]+)").Value;
            }

            // The first piece naming the column decides; with no DEFAULT the result is null.
            break;
        }

        return null;
    }

    #endregion
}
