/*
 * Works out a .NET type for each custom SQL column mapping by selecting every mapping's
 * macro-expanded expression, aliased to its target name, from the source table and reading the
 * field types of returned rows. The query is rendered in the manager's SQL syntax and logged when
 * a debugger is present. Rows are scanned until every column is typed or the row cap is reached,
 * and untyped columns default to string.
 */
using System.Data;
using System.Data.Common;
using Calsafen.ETL.Lib.Database;
using Calsafen.ETL.Lib.Database.Macros;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns;
using Calsafen.ETL.Lib.Etl.Debugging;

namespace Calsafen.ETL.Lib.Etl.Transform.Mapping;

public class CustomSqlTypeResolver
{
    private readonly IDatabaseManager _manager;
    private readonly ISqlMacroProcessor _macroProcessor;
    private readonly IDebugger? _debugger;

    public CustomSqlTypeResolver(IDatabaseManager manager, ISqlMacroProcessor macroProcessor,
        IDebugger? debugger = null)
    {
        _manager = manager;
        _macroProcessor = macroProcessor;
        _debugger = debugger;
    }

    public async Task<IDictionary<SqlColumnMapping, Type>> Resolve(string sourceTable,
        IEnumerable<SqlColumnMapping> columns,
        int maxRuns = 50)
    {
        var columnArr = columns.ToArray();
        using var cmd = _manager.CreateCommand();

        var select = new SqlSelect();
        foreach (var column in columnArr)
            select.SelectColumns.Add(
                new SqlRaw(_macroProcessor.GetExpression(column.SqlExpression)).As(column.TargetName));

        select.From = new SqlName(sourceTable);

        cmd.CommandText = select.ToString(_manager.Syntax);

        // Case-insensitive, so column names reported by the reader still match the mapping target
        // names if their casing differs.
        var resolver = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        if (_debugger != null)
            await _debugger.Log(Strings.Evaluating_custom_SQL_type + cmd.CommandText.Replace("\r", "\\r"),
                Importance.Trace).ConfigureAwait(false);

        using var reader = cmd.ExecuteReader();
        var runs = 0;
        while (reader.Read())
        {
            runs += 1;

            // The counter rises before this check, so with maxRuns 50 only 49 rows are inspected,
            // and with maxRuns 1 none are.
            if (runs >= maxRuns) break;

            for (var i = 0; i < reader.FieldCount; i++)
            {
                // The first row giving a usable value fixes a column's type, and later rows are
                // ignored for it.
                if (resolver.ContainsKey(reader.GetName(i))) continue;

                var val = reader.GetValue(i);
                // Null values and byte arrays leave a column untyped, so unless a later row types
                // it, it ends up as string.
                if (val != DBNull.Value && val != null && reader.GetFieldType(i) != typeof(byte[]))
                    resolver[reader.GetName(i)] = reader.GetFieldType(i);
            }

            if (resolver.Count == columnArr.Length) break;
        }

        var mapping = new Dictionary<SqlColumnMapping, Type>();

        foreach (var column in columnArr)
        {
            if (!resolver.TryGetValue(column.TargetName, out var sqlType)) sqlType = typeof(string);

            mapping[column] = sqlType;
        }

        return mapping;
    }
}
