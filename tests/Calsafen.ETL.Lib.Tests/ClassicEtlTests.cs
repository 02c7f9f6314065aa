using System.Data;
using Calsafen.ETL.Lib.Adapters.Implementation.DataTable;
using Calsafen.ETL.Lib.Definition;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps.Filtering;
using Calsafen.ETL.Lib.Definition.Steps.Filtering.Conditions;
using Calsafen.ETL.Lib.Definition.Steps.Joining;
using Calsafen.ETL.Lib.Definition.Steps.Mapping;
using Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns;
using Calsafen.ETL.Lib.Etl;
using static Calsafen.ETL.Lib.Tests.Sandbox;

namespace Calsafen.ETL.Lib.Tests;

public class ClassicEtlTests
{
    /// <summary>
    /// Step 1 maps People and uppercases Name. Step 2 inner-joins that with Orders on Id. Step 3
    /// writes the joined rows whose Total is above 5 to Big.
    /// </summary>
    private static EtlDefinition MapJoinFilter()
    {
        var map = new MapStep { Id = 1, Sources = [new TableSource("People")] };
        map.Columns.Add(new SimpleColumnMapping("Id", "Id"));
        map.Columns.Add(new TransformColumnMapping { SourceName = "Name", TargetName = "Name", Transform = ColumnMapTransform.Uppercase });
        var join = new JoinStep(2) { JoinedTables = [new StepSource { ParentStepId = 1 }, new TableSource("Orders")], JoinKeys = ["Id"], Strategy = JoinStrategy.Inner };
        var filter = new FilterStep(3) { Source = new StepSource { ParentStepId = 2 }, Target = "Big" };
        filter.Conditions.Add(new NestedCondition { Key = "Total", Object = new ComparisonCondition { Operator = ComparisonOperator.GreaterThan, Value = 5L } });
        return Define(map, join, filter);
    }

    private static DataTable Source(string name, string[] columns, params object[][] rows)
    {
        var table = new DataTable(name);
        // Each column's type comes from the first row's value, so rows must not be empty and that
        // row must hold no null.
        foreach (var column in columns) table.Columns.Add(column, rows[0][Array.IndexOf(columns, column)].GetType());
        foreach (var row in rows) table.Rows.Add(row);
        return table;
    }

    [Fact]
    public void A_definition_runs_through_the_synchronous_surface_with_events()
    {
        var etl = new Etl.Etl(MapJoinFilter());
        var started = new List<int>();
        var finished = new List<int>();
        etl.TransformationStepStarted += (_, e) => started.Add(e.Step.Id);
        etl.TransformationStepFinished += (_, e) => finished.Add(e.Step.Id);
        var writer = new DataTableDataWriterAdapter();

        etl.Extract(new DataTableDataReaderAdapter(Source("People", ["Id", "Name"], [1L, "Ann"], [2L, "Bob"]), Source("Orders", ["Id", "Total"], [1L, 9L], [2L, 3L])));
        var results = etl.Transform();
        etl.Load(writer);
        // Read before Dispose so that the test can then check that disposing deleted the temporary
        // database file.
        var path = etl.GetTempDatabasePath();
        etl.Dispose();

        // Ann's total of 9 passes the filter and Bob's 3 does not; Name arrives uppercased from
        // step 1.
        Assert.Equal(3, results.Count);
        Assert.Equal([1, 2, 3], started);
        Assert.Equal([1, 2, 3], finished);
        var big = writer.Data.Tables["Big"]!;
        Assert.Equal(["ANN"], big.Rows.Cast<DataRow>().Select(r => r["Name"]));
        // Sorted because only the set of columns is asserted, not their order.
        Assert.Equal(["Id", "Name", "Total"], big.Columns.Cast<DataColumn>().Select(c => c.ColumnName).Order());
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task A_definition_runs_through_the_asynchronous_surface()
    {
        await using var etl = new Etl.Etl(MapJoinFilter());
        var tables = new EtlDataTableCollection();
        // Bob's total is 30 here, so both rows pass the filter.
        tables.AddRange([Table("People", ["Id", "Name"], [1L, "Ann"], [2L, "Bob"]), Table("Orders", ["Id", "Total"], [1L, 9L], [2L, 30L])]);
        var writer = new Calsafen.ETL.Lib.Adapters.Implementation.DataTable.EtlDataTableDataWriterAdapter();

        await etl.ExtractAsync(new EtlDataTableDataReaderAdapter(tables));
        await etl.TransformAsync();
        // Verbose tables add each step's own table, whose name ends with the step id, e.g. step1.
        await etl.LoadAsync(writer, includeVerboseTables: true);

        Assert.Equal(new object?[] { "ANN", "BOB" }, Column(writer.Data["Big"]!, "Name"));
        Assert.Equal(2, writer.Data["People"]!.Rows.Count);
        Assert.Contains(writer.Data, t => t.TableName.EndsWith("step1"));
    }

    [Fact]
    public async Task A_second_extract_adds_rows_and_clean_up_then_dispose_removes_the_file()
    {
        var etl = new Etl.Etl(Define(new MapStep { Id = 1, Sources = [new TableSource("People")], Target = "Out", MapRemaining = true }));
        var writer = new DataTableDataWriterAdapter();

        etl.Extract(new DataTableDataReaderAdapter(Source("People", ["Id", "Name"], [1L, "Ann"])));
        // A second extract appends to People instead of replacing it, so Out holds both rows.
        etl.Extract(new DataTableDataReaderAdapter(Source("People", ["Id", "Name"], [2L, "Bob"])));
        etl.Transform();
        etl.Load(writer);
        var path = etl.GetTempDatabasePath();
        // CleanUp runs before Dispose; the file must still be gone after both.
        await etl.CleanUp();
        etl.Dispose();

        Assert.Equal(["Ann", "Bob"], writer.Data.Tables["Out"]!.Rows.Cast<DataRow>().Select(r => r["Name"]));
        Assert.False(File.Exists(path));
    }

    /// <summary>
    /// Step 2 has no target, so discarding steps without output runs only step 1; with None both
    /// run.
    /// </summary>
    [Theory]
    [InlineData(Etl.Etl.TreeShakingMode.DiscardStepsWithoutOutput, 1)]
    [InlineData(Etl.Etl.TreeShakingMode.None, 2)]
    public void Tree_shaking_mode_decides_whether_a_step_without_output_runs(Etl.Etl.TreeShakingMode mode, int steps)
    {
        var output = new MapStep { Id = 1, Sources = [new TableSource("People")], Target = "Out", MapRemaining = true };
        var dangling = new MapStep { Id = 2, Sources = [new TableSource("People")], MapRemaining = true };
        using var etl = new Etl.Etl(Define(output, dangling), mode);

        etl.Extract(new DataTableDataReaderAdapter(Source("People", ["Id"], [1L])));

        Assert.Equal(steps, etl.Transform().Count);
    }

    [Fact]
    public async Task A_dry_run_reports_the_requested_steps_and_refuses_an_unknown_one()
    {
        var debugger = new RecordingDebugger();
        await using var etl = new Etl.Etl(MapJoinFilter(), debugger);
        var reader = new DataTableDataReaderAdapter(Source("People", ["Id", "Name"], [1L, "Ann"]), Source("Orders", ["Id", "Total"], [1L, 9L]));

        // Only step 3 is reported, and the prefix is put before its target name, giving test_Big.
        await etl.DryRunAsync(reader, [3], "test_");

        Assert.Contains(debugger.Messages, m => m.Contains("Total"));
        Assert.Contains(debugger.Messages, m => m.Trim() == "test_Big");
        // No step 42 exists in the definition.
        await Assert.ThrowsAsync<ArgumentException>(() => etl.DryRunAsync(reader, [42]));
    }
}
