/*
 * Renders a step's target table from the temporary SQLite store as a fixed-width text preview. The
 * table name comes from NamingConventions. A missing name or missing table yields null. Otherwise
 * a row-limited SELECT fills a padded header, a dash rule and truncated rows. A separate COUNT
 * query, and the source and target counts of an optional StepResult, are appended after the rows.
 * Both queries go through _tmpSqliteManager and are traced to Debugger when one is set. The type
 * of Debugger also picks which line filter and formatter shape the returned text.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using Newtonsoft.Json;
using Calsafen.ETL.Lib.Adapters;
using Calsafen.ETL.Lib.Adapters.Implementation.Sqlite;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Definition;
using Calsafen.ETL.Lib.Definition.Steps;
using Calsafen.ETL.Lib.Etl.Debugging;
using Calsafen.ETL.Lib.Etl.Transform.Result;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Calsafen.ETL.Lib.Etl
{
    public partial class Etl : IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// Builds a readable preview of the target table of a step.
        /// </summary>
        /// <param name="targetStep">Step whose target table is shown.</param>
        /// <param name="rows">Maximum number of rows to show.</param>
        /// <param name="result">Optional step result with source and target row counts.</param>
        /// <returns>The preview text, or null when there is no target table.</returns>
        private async Task<string> DumpTargetTableAsync(IStep targetStep, int rows, StepResult result)
        {
            // A null or empty name means the step has no target table, so null is returned and the
            // caller gets no preview.
            string tableName = NamingConventions.GetTargetTableName(targetStep);
            if (string.IsNullOrEmpty(tableName))
                return null;

            // Null is also returned when the table was never created in the temporary store, so
            // the SELECT below never runs against a missing table.
            if (!await _tmpSqliteManager.TableExists(tableName))
                return null;

            await using (SqliteCommand command = _tmpSqliteManager.CreateCommand())
            {
                // Builds SELECT * capped at rows through MaxItems and rendered in the temporary
                // store's SQL dialect.
                SqlSelect select = new SqlSelect();
                select.SelectColumns.Add(SqlValues.Star());
                select.From = new SqlName(tableName);
                select.MaxItems = rows;
                command.CommandText = select.ToString(_tmpSqliteManager.Syntax);
                // Debugger is optional, and newlines are flattened so each statement logs as one
                // line.
                if (Debugger != null)
                    await Debugger.Log("SQL: " + command.CommandText.Replace("\n", " "), Importance.Trace).ConfigureAwait(false);

                await using (SqliteDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    // Column names are read from the manager by table name rather than from the
                    // reader, and the row loop fetches values by these same names.
                    string[] columns = await _tmpSqliteManager.GetColumnNames(tableName, default).ConfigureAwait(false);
                    StringBuilder sb = new StringBuilder();
                    sb.Append("Table: " + tableName);
                    sb.AppendLine();

                    // width adds up the printed header length so the dash rule matches it. For
                    // example, columns "id" and "customer_name_full" give 10 + 3 + 18 = 31 dashes.
                    int width = 0;
                    for (int i = 0; i < columns.Length; i++)
                    {
                        string column = columns[i];
                        sb.Append(column);
                        // Names longer than 10 characters keep their own length, and shorter ones
                        // are padded to 10, so every column is at least 10 wide.
                        if (column.Length > 10)
                        {
                            width += column.Length;
                        }
                        else
                        {
                            sb.Append(new string(' ', 10 - column.Length));
                            width += 10;
                        }
                        // The separator goes only between columns, and its length counts toward
                        // the dash rule.
                        if (i + 1 < columns.Length)
                        {
                            sb.Append(" | ");
                            width += " | ".Length;
                        }
                    }
                    sb.AppendLine();
                    sb.Append(new string('-', width));

                    while (await reader.ReadAsync().ConfigureAwait(false))
                    {
                        sb.AppendLine();
                        for (int i = 0; i < columns.Length; i++)
                        {
                            string column = columns[i];
                            string value = reader.GetValue(column).ToString() ?? "NULL";
                            // This applies the same width rule as the header, so each value lines
                            // up under its column name.
                            int columnWidth = Math.Max(10, column.Length);
                            // An overlong value is cut to the column width and ends in "...".
                            // Under "id" (width 10), "abcdefghijkl" prints as "abcdefg...", which
                            // is still 10 characters.
                            if (value.Length > columnWidth)
                            {
                                sb.Append(value.Substring(0, columnWidth - 3) + "...");
                            }
                            else
                            {
                                sb.Append(value);
                                sb.Append(new string(' ', columnWidth - value.Length));
                            }
                            if (i + 1 < columns.Length)
                                sb.Append(" | ");
                        }
                    }

                    // The COUNT query covers the whole table, because the preview reader above
                    // only sees rows up to the limit.
                    await using (SqliteCommand countCommand = _tmpSqliteManager.CreateCommand())
                    {
                        SqlSelect countSelect = new SqlSelect();
                        countSelect.SelectColumns.Add(SqlMethods.Count());
                        countSelect.From = new SqlName(tableName);
                        countCommand.CommandText = countSelect.ToString(_tmpSqliteManager.Syntax);
                        if (Debugger != null)
                            await Debugger.Log("SQL: " + countCommand.CommandText.Replace("\n", " "), Importance.Trace).ConfigureAwait(false);

                        await using (SqliteDataReader countReader = await countCommand.ExecuteReaderAsync().ConfigureAwait(false))
                        {
                            if (await countReader.ReadAsync().ConfigureAwait(false))
                            {
                                int count = countReader.GetInt32(0);
                                if (count > 3)
                                {
                                    sb.AppendLine();
                                    sb.Append("... " + (count - 3).ToString() + " more rows");
                                }
                            }
                        }
                    }

                    // The summary is added only when a step result is passed. An empty source or
                    // target list prints " none" on its heading line.
                    if (result != null)
                    {
                        sb.AppendLine();
                        sb.Append("Sources:");
                        if (!result.Sources.Any())
                        {
                            sb.Append(" none");
                        }
                        else
                        {
                            foreach (StepResultTable source in result.Sources)
                            {
                                sb.AppendLine();
                                sb.AppendFormat("  {0}: {1} rows", source.Name, source.Rows);
                            }
                        }

                        sb.AppendLine();
                        sb.Append("Targets:");
                        if (!result.Target.Any())
                        {
                            sb.Append(" none");
                        }
                        else
                        {
                            foreach (TargetResultTable target in result.Target)
                            {
                                sb.AppendLine();
                                // Temporary targets are marked so they can be told apart from
                                // persisted target tables with the same layout.
                                if (target.IsTemporary)
                                    sb.AppendFormat("  {0} (temporary): {1} rows", target.Name, target.Rows);
                                else
                                    sb.AppendFormat("  {0}: {1} rows", target.Name, target.Rows);
                            }
                        }
                    }

                    // Splitting on Environment.NewLine works because StringBuilder.AppendLine
                    // writes that same separator. When Debugger is an IConsoleDebugger, the lines
                    // are filtered and formatted by the console variants. Otherwise, including
                    // when Debugger is null, the log variants are used.
                    if (Debugger is IConsoleDebugger consoleDebugger)
                    {
                        return string.Join(Environment.NewLine,
                            sb.ToString().Split(Environment.NewLine, StringSplitOptions.None)
                                .Where(IsConsoleLine)
                                .Select(line => FormatConsoleLine(consoleDebugger, line)));
                    }
                    else
                    {
                        return string.Join(Environment.NewLine,
                            sb.ToString().Split(Environment.NewLine, StringSplitOptions.None)
                                .Where(IsLogLine)
                                .Select(FormatLogLine));
                    }
                }
            }
        }
    }
}
