/*
 * Test helpers that drive definitions the way a caller would. Table builds an EtlDataTable from
 * column names and row arrays, and Define wraps steps into an EtlDefinition. Run places the given
 * tables in an in-memory source, runs extract, transform and load against an empty in-memory
 * target, and always cleans up afterwards. It returns the target tables and the step results, and
 * Column reads one column back. RecordingDebugger is an IDebugger that stores each logged message.
 */
using Calsafen.ETL.Lib.Definition;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Definition.Steps;
using Calsafen.ETL.Lib.Etl.Transform.Result;
using Calsafen.ETL.Lib.Ng;
using Calsafen.ETL.Lib.Ng.DatabaseContexts;

namespace Calsafen.ETL.Lib.Tests;

/// <summary>
/// Runs definitions through EtlFactory on in-memory tables, as a caller does.
/// </summary>
internal static class Sandbox
{
    public static EtlDataTable Table(string name, string[] columns, params object?[][] rows)
    {
        var table = new EtlDataTable(name);
        foreach (var column in columns)
        {
            // The type is taken from the column's first non-null value, falling back to string
            // when every value is null or there are no rows. For example, a Shop column holding
            // "S" and null is typed string.
            var type = rows.Select(r => r[Array.IndexOf(columns, column)]).FirstOrDefault(v => v != null)?.GetType() ?? typeof(string);
            table.Columns.Add(new EtlDataColumn(column, type));
        }

        foreach (var values in rows)
        {
            var row = table.NewRow();
            // Values are placed by position, so each row array must follow the order of the column
            // names.
            for (var i = 0; i < columns.Length; i++) row[columns[i]] = values[i];
            table.Rows.Add(row);
        }

        return table;
    }

    /// <summary>
    /// This overload starts from a new EtlContext holding only the definition.
    /// </summary>
    public static Task<(EtlDataTableCollection Targets, IList<StepResult> Results)> Run(EtlDefinition definition, params EtlDataTable[] sources)
        => Run(new EtlContext { TransformDefinition = definition }, sources);

    public static async Task<(EtlDataTableCollection Targets, IList<StepResult> Results)> Run(EtlContext context, params EtlDataTable[] sources)
    {
        var sourceTables = new EtlDataTableCollection();
        sourceTables.AddRange(sources);
        var targets = new EtlDataTableCollection();
        // Run overwrites any Source and Target already set on the passed context.
        context.Source = new EtlDataTableCollectionContext(sourceTables);
        context.Target = new EtlDataTableCollectionContext(targets);
        var etl = EtlFactory.Create(context);
        try
        {
            await etl.ExtractAsync();
            // The step results come from TransformAsync and are returned alongside the targets
            // filled by LoadAsync.
            var results = await etl.TransformAsync();
            await etl.LoadAsync();
            return (targets, results);
        }
        finally
        {
            // Cleanup runs in finally, so it also happens when a stage throws.
            await etl.CleanupAsync();
        }
    }

    /// <summary>
    /// Values are returned in row order, nulls included.
    /// </summary>
    public static object?[] Column(EtlDataTable table, string column) => table.Rows.Select(r => r[column]).ToArray();

    public static EtlDefinition Define(params IStep[] steps)
    {
        var definition = new EtlDefinition();
        // Steps are added in argument order.
        foreach (var step in steps) definition.Steps.Add(step);
        return definition;
    }
}

/// <summary>
/// A caller's debugger that keeps what it is told.
/// </summary>
internal class RecordingDebugger : Calsafen.ETL.Lib.Etl.Debugging.IDebugger
{
    public List<string> Messages { get; } = [];

    /// <summary>
    /// The importance is ignored; only the message text is kept.
    /// </summary>
    public Task Log(string message, Calsafen.ETL.Lib.Etl.Debugging.Importance importance = Calsafen.ETL.Lib.Etl.Debugging.Importance.Information)
    {
        Messages.Add(message);
        return Task.CompletedTask;
    }

    public bool Verbose { get; set; }

    public bool Debug { get; set; }

    /// <summary>
    /// Returns at once without waiting.
    /// </summary>
    public void WaitOne()
    {
    }
}
