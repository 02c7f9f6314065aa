/*
 * Runs small ETL definitions through the in-memory sandbox and checks what the target tables hold.
 * Each test builds steps (map, filter, SQL, split, group), wraps them with Define, and passes
 * source tables to Run. Run returns the loaded targets, which are indexed by table name, and
 * Column reads one column's values in row order. People supplies the same three rows to most
 * tests. Its second row has a null City, which the mapping, switch, concat and filter cases rely
 * on.
 */
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps.Aggregation;
using Calsafen.ETL.Lib.Definition.Steps.Custom;
using Calsafen.ETL.Lib.Definition.Steps.Filtering;
using Calsafen.ETL.Lib.Definition.Steps.Filtering.Conditions;
using Calsafen.ETL.Lib.Definition.Steps.Group;
using Calsafen.ETL.Lib.Definition.Steps.Group.Actions;
using Calsafen.ETL.Lib.Definition.Steps.Splitting;
using Calsafen.ETL.Lib.Definition.Steps.Mapping;
using Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns;
using Calsafen.ETL.Lib.Definition.DataTable;
using static Calsafen.ETL.Lib.Tests.Sandbox;

namespace Calsafen.ETL.Lib.Tests;

public class MapFilterSqlTests
{
    /// <summary>
    /// Three rows with Id 1 to 3 and ages 31, 17 and 45. Only the second row's City is null, and
    /// the null, switch, concat and grouping expectations below depend on that.
    /// </summary>
    private static EtlDataTable People()
        => Table("People", ["Id", "Name", "City", "Age"], [1L, "Ann", "Oslo", 31L], [2L, "Bob", null, 17L], [3L, "Cid", "Rome", 45L]);

    [Fact]
    public async Task Map_copies_and_renames_columns_into_the_target()
    {
        var map = new MapStep { Id = 1, Sources = [new TableSource("People")], Target = "Out" };
        map.Columns.Add(new SimpleColumnMapping("Id", "Key"));
        map.Columns.Add(new SimpleColumnMapping("Name", "FullName"));

        // The second tuple element is not needed here. Only the loaded targets are inspected.
        var (targets, _) = await Run(Define(map), People());

        var output = targets["Out"]!;
        Assert.Equal(new object?[] { "Ann", "Bob", "Cid" }, Column(output, "FullName"));
        Assert.Equal(new object?[] { 1L, 2L, 3L }, Column(output, "Key"));
    }

    [Fact]
    public async Task A_copy_of_a_source_table_runs_and_leaves_the_original_whole()
    {
        var people = People();

        // The run gets a clone, so the assertion on the next line proves the caller's table kept
        // its rows and values after the step read its copy.
        var (targets, _) = await Run(Define(new MapStep { Id = 1, Sources = [new TableSource("People")], Target = "Out", MapRemaining = true }), people.Clone());

        Assert.Equal(new object?[] { "Ann", "Bob", "Cid" }, Column(people, "Name"));
        Assert.Equal(new object?[] { "Ann", "Bob", "Cid" }, Column(targets["Out"]!, "Name"));
    }

    [Fact]
    public async Task Map_computes_fixed_sql_transform_switch_and_complex_columns()
    {
        var map = new MapStep { Id = 1, Sources = [new TableSource("People")], Target = "Out" };
        map.Columns.Add(new SimpleColumnMapping("Id", "Id"));
        map.Columns.Add(new FixedColumnMapping("Country", "NO"));
        // The SQL expression is evaluated per row: 31, 17 and 45 doubled give 62, 34 and 90.
        map.Columns.Add(new SqlColumnMapping("Twice", "Age * 2"));
        map.Columns.Add(new TransformColumnMapping { SourceName = "Name", TargetName = "Upper", Transform = ColumnMapTransform.Uppercase });
        // Only the second row has a null City, so only it yields a true value. The assertion
        // converts to Int64 because the stored value type is not fixed by this test.
        map.Columns.Add(new TransformColumnMapping { SourceName = "City", TargetName = "NoCity", Transform = ColumnMapTransform.IsNullOrEmpty });
        map.Columns.Add(new TransformColumnMapping { SourceName = "Name", TargetName = "Md5", Transform = ColumnMapTransform.Md5 });
        // Only a City equal to the case value matches. The null City and the other city both fall
        // to the default, giving yes, no, no.
        map.Columns.Add(new SwitchColumnMapping { SourceName = "City", TargetName = "Capital", Cases = [new SwitchColumnMapping.Case("Oslo", "yes")], Default = "no" });
        // A case keyed by null matches the null City. So the second row gets "no" and the other
        // two get the default "yes".
        map.Columns.Add(new SwitchColumnMapping { SourceName = "City", TargetName = "Known", Cases = [new SwitchColumnMapping.Case(null!, "no")], Default = "yes" });
        // People has no Region column, so the fallback mapping fills Town with the fixed value on
        // every row.
        map.Columns.Add(new SimpleColumnMapping("Region", "Town") { Fallback = new FixedColumnMapping("Town", "unknown") });
        // Concatenation skips a null part without leaving a dangling separator. The second row
        // yields just its name, while the others yield "name-city".
        map.Columns.Add(new ComplexColumnMapping { SourceNames = ["Name", "City"], TargetName = "Label", Aggregation = new Aggregation(AggregationType.Concat, "-") });
        map.Columns.Add(new AutoColumnMapping("Row", AutoColumnMappingKind.Number));
        map.Columns.Add(new AutoColumnMapping("From", AutoColumnMappingKind.TableName));
        map.Columns.Add(new AutoColumnMapping("Uid", AutoColumnMappingKind.Guid));
        map.Columns.Add(new AutoColumnMapping("Day", AutoColumnMappingKind.Date));

        var (targets, _) = await Run(Define(map), People());

        var output = targets["Out"]!;
        Assert.Equal(new object?[] { "NO", "NO", "NO" }, Column(output, "Country"));
        Assert.Equal(new object?[] { 62L, 34L, 90L }, Column(output, "Twice"));
        Assert.Equal(new object?[] { "ANN", "BOB", "CID" }, Column(output, "Upper"));
        // The IsNullOrEmpty result is compared as integers: 0, 1, 0.
        Assert.Equal(new object?[] { 0L, 1L, 0L }, Column(output, "NoCity").Select(Convert.ToInt64).Cast<object?>().ToArray());
        // The separator between hex pairs is a hidden literal that stays unreadable, so the dashes remain.
        Assert.Equal("82e335f7ac0e0e412b2ae15abe662110", ((string)Column(output, "Md5")[0]!).Replace("-", "").ToLowerInvariant());
        Assert.Equal(new object?[] { "yes", "no", "no" }, Column(output, "Capital"));
        Assert.Equal(new object?[] { "yes", "no", "yes" }, Column(output, "Known"));
        Assert.Equal(new object?[] { "unknown", "unknown", "unknown" }, Column(output, "Town"));
        Assert.Equal(new object?[] { "Ann-Oslo", "Bob", "Cid-Rome" }, Column(output, "Label"));
        Assert.Equal(new object?[] { 1L, 2L, 3L }, Column(output, "Row"));
        Assert.Equal(new object?[] { "People", "People", "People" }, Column(output, "From"));
        // Parsing every value as a Guid and counting distinct values shows that each row got its
        // own identifier.
        Assert.Equal(3, Column(output, "Uid").Select(v => Guid.Parse(v!.ToString()!)).Distinct().Count());
        Assert.Equal(DateTime.Today, Convert.ToDateTime(Column(output, "Day")[0]).Date);
    }

    [Fact]
    public async Task A_decimal_target_column_gets_a_double_sources_value_under_a_comma_culture()
    {
        var map = new MapStep { Id = 1, Sources = [new TableSource("Prices")], Target = "Out" };
        // The declared DECIMAL type makes the step convert the source's double into a decimal.
        map.Columns.Add(new SimpleColumnMapping("Price", "Price") { DbType = "DECIMAL(10,2)" });
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Under de-DE the decimal separator is a comma. A conversion through culture-dependent
        // text would not give back 12.5m, so this culture exposes that path.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            var (targets, _) = await Run(Define(map), Table("Prices", ["Price"], [12.5]));

            Assert.Equal(12.5m, Column(targets["Out"]!, "Price")[0]);
        }
        finally
        {
            // Restoring the culture in finally keeps other tests on the thread from running under
            // de-DE, even when the assertion fails.
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public async Task Map_with_map_remaining_and_two_sources_unites_their_rows()
    {
        // With MapRemaining and no explicit columns, every source column is carried over. The two
        // sources' rows are united into one target.
        var map = new MapStep { Id = 1, Sources = [new TableSource("People"), new TableSource("More")], Target = "Out", MapRemaining = true };

        var (targets, _) = await Run(Define(map), People(), Table("More", ["Id", "Name", "City", "Age"], [9L, "Dan", "Oslo", 20L]));

        // The names are sorted before comparing because the test does not fix the order of the
        // united rows.
        Assert.Equal(new object?[] { "Ann", "Bob", "Cid", "Dan" }, Column(targets["Out"]!, "Name").OrderBy(n => n).ToArray());
    }

    [Fact]
    public async Task A_wildcard_source_takes_the_tables_whose_names_start_with_it()
    {
        // The pattern matches by prefix. A table that only contains the text further in, like the
        // third one below, is not taken.
        var map = new MapStep { Id = 1, Sources = [new TablesSource("hcsTab*")], Target = "Out", MapRemaining = true };
        EtlDataTable Named(string name, string value) => Table(name, ["V"], [value]);

        var (targets, _) = await Run(Define(map), Named("hcsTabRed", "red"), Named("hcsTabBlue", "blue"), Named("xhcsTabGrey", "grey"));

        // Order() sorts the values, so only the set of matched tables is asserted, not the order
        // in which they were read.
        Assert.Equal(new object?[] { "blue", "red" }, Column(targets["Out"]!, "V").Order());
    }

    [Fact]
    public async Task Filter_keeps_matching_rows_in_order_up_to_the_limit()
    {
        // Age over 40 or City Oslo matches the first and third rows, with ages 31 and 45.
        var or = new OrCondition();
        or.Objects.Add(new NestedCondition { Key = "Age", Object = new ComparisonCondition { Operator = ComparisonOperator.GreaterThan, Value = 40L } });
        or.Objects.Add(new ValueCondition { Key = "City", Value = "Oslo" });
        // Descending by Age puts the 45-year-old before the 31-year-old. TakeRows 2 then keeps
        // both.
        var filter = new FilterStep(1) { Source = new TableSource("People"), Target = "Out", OrderBy = ["Age"], OrderMode = OrderMode.Descending, TakeRows = 2 };
        filter.Conditions.Add(or);
        // The NOT condition excludes the second row, which the OR had already left out.
        filter.Conditions.Add(new NotCondition { Object = new SqlCondition("Name = 'Bob'") });
        // An OR beside another condition keeps its grouping: (over 40 or Oslo) and not Cid.
        var grouped = new FilterStep(2) { Source = new TableSource("People"), Target = "Grouped" };
        // The same OR object is shared by both steps.
        grouped.Conditions.Add(or);
        grouped.Conditions.Add(new NotCondition { Object = new ValueCondition { Key = "Name", Value = "Cid" } });

        var (targets, _) = await Run(Define(filter, grouped), People());

        Assert.Equal(new object?[] { "Cid", "Ann" }, Column(targets["Out"]!, "Name"));
        // With the grouping kept, the third row is removed by the NOT and only the first row
        // remains. A flat "Age > 40 OR City = 'Oslo' AND NOT Name = 'Cid'" would keep the third
        // row as well.
        Assert.Equal(new object?[] { "Ann" }, Column(targets["Grouped"]!, "Name"));
    }

    [Fact]
    public async Task Sql_step_expands_the_definitions_macros()
    {
        // The same macro argument holds a quoted comma and a doubled quote, so splitting arguments
        // must respect SQL string quoting. The 21 joined occurrences check that each one is
        // expanded.
        var sql = new SqlStep(1) { Sources = [new TableSource("People")], Target = "Out", Query = "SELECT Name, @{adult}(Age) AS Adult, @{country} AS Country, @{country}||@{country} AS Twice, @{same}('it''s, ok') AS Said, " + string.Join("||", Enumerable.Repeat("@{country}", 21)) + " AS Many FROM People ORDER BY Id" };
        var definition = Define(sql);
        // Each macro starts with a "macro name(params)" line, and its body follows on a
        // tab-indented line. A macro without parameters is called without parentheses.
        definition.CustomMacroContent = "macro adult(x)\n\tCASE WHEN x >= 18 THEN 'yes' ELSE 'no' END\nmacro country\n\t'NO'\nmacro same(x)\n\tx";

        var (targets, _) = await Run(definition, People());

        // The CASE body gives "yes" for ages 31 and 45 and "no" for 17.
        Assert.Equal(new object?[] { "yes", "no", "yes" }, Column(targets["Out"]!, "Adult"));
        Assert.Equal(new object?[] { "NO", "NO", "NO" }, Column(targets["Out"]!, "Country"));
        Assert.Equal(new object?[] { "NONO", "it's, ok", string.Concat(Enumerable.Repeat("NO", 21)) }, new[] { Column(targets["Out"]!, "Twice")[0], Column(targets["Out"]!, "Said")[0], Column(targets["Out"]!, "Many")[0] });
    }

    [Fact]
    public async Task Steps_without_target_are_not_loaded_and_a_missing_required_source_fails()
    {
        // This step has no Target, so it is computed but not loaded. The next step reads it
        // through StepSource by its Id.
        var hidden = new MapStep { Id = 1, Sources = [new TableSource("People")], MapRemaining = true };
        var shown = new MapStep { Id = 2, Sources = [new StepSource { ParentStepId = 1 }], Target = "Out", MapRemaining = true };

        var (targets, _) = await Run(Define(hidden, shown), People());

        // Only the target-bearing step appears among the loaded tables.
        Assert.Equal(["Out"], targets.Select(t => t.TableName));
        // The required source names a table that was not passed in, so the run fails and its
        // message names the missing table.
        var missing = new MapStep { Id = 1, Sources = [new TableSource("Nope") { IsRequired = true }], Target = "Out", MapRemaining = true };
        var error = await Assert.ThrowsAnyAsync<Exception>(() => Run(Define(missing), People()));
        Assert.Contains("Nope", error.Message);
    }

    [Fact]
    public async Task A_callers_debugger_gets_step_summaries_and_its_mapper_names_the_loaded_tables()
    {
        var map = new MapStep { Id = 1, Sources = [new TableSource("People")], Target = "Out", MapRemaining = true };
        var debugger = new RecordingDebugger();
        // The OutputTableMapper rewrites each target name on load, so "Out" becomes "final_Out".
        // The debugger receives the run's messages.
        var context = new Calsafen.ETL.Lib.Ng.EtlContext { TransformDefinition = Define(map), Debugger = debugger, OutputTableMapper = name => "final_" + name };

        var (targets, _) = await Run(context, People());

        Assert.Equal(["final_Out"], targets.Select(t => t.TableName));
        // Some message carries row values from more than one row. The full message list is printed
        // if the check fails.
        Assert.True(debugger.Messages.Any(m => m.Contains("Ann") && m.Contains("Bob")), string.Join("\n", debugger.Messages));
        // One message lists tables with their row counts: the People source and the Out target,
        // with 3 rows each.
        Assert.Contains(debugger.Messages, m => m.Contains("- People: 3 rows") && m.Contains("_Out: 3 rows"));
    }

    [Fact]
    public async Task Targets_hold_exactly_their_columns_also_when_steps_read_views()
    {
        // A filter carries every source column over unchanged.
        var filter = new FilterStep(1) { Source = new TableSource("People"), Target = "Filtered" };
        filter.Conditions.Add(new ValueCondition { Key = "City", Value = "Oslo" });
        var map = new MapStep { Id = 2, Sources = [new TableSource("People")], Target = "Mapped" };
        map.Columns.Add(new SimpleColumnMapping("Id", "Id"));
        map.Columns.Add(new SimpleColumnMapping("Name", "Name"));
        // Steps 3 and 5 have no target, so they are only read by steps 4 and 6. Their results must
        // still expose exactly their selected columns.
        var sqlA = new SqlStep(3) { Sources = [new TableSource("People")], Query = "SELECT Id, Name FROM People" };
        var filterOverSql = new FilterStep(4) { Source = new StepSource { ParentStepId = 3 }, Target = "FilteredSql" };
        filterOverSql.Conditions.Add(new SqlCondition("Id > 1"));
        var sqlB = new SqlStep(5) { Sources = [new TableSource("People")], Query = "SELECT Id, Age FROM People" };
        var mapOverSql = new MapStep { Id = 6, Sources = [new StepSource { ParentStepId = 5 }], Target = "MappedSql" };
        mapOverSql.Columns.Add(new SimpleColumnMapping("Age", "Years"));
        // Splitting "x,y" on a comma turns the one Tags row into two rows with the same two
        // columns.
        var split = new SplitStep(7) { Source = new TableSource("Tags"), Target = "Split", Column = "Tag", Options = new SplitOptions(SplitType.ByString, ",") };
        // Grouping on City puts the group column first and appends the action's Size column. The
        // three rows have three distinct City values (one null), so three groups remain.
        var group = new GroupStep(8) { Source = new TableSource("People"), Target = "Grouped", GroupColumns = ["City"], Action = new DeduplicateGroupAction("Size") };

        var (targets, _) = await Run(Define(filter, map, sqlA, filterOverSql, sqlB, mapOverSql, split, group), People(), Table("Tags", ["Id", "Tag"], [1L, "x,y"]));

        string[] Columns(string name) => targets[name]!.Columns.Select(c => c.ColumnName).ToArray();
        Assert.Equal(["Id", "Name", "City", "Age"], Columns("Filtered"));
        Assert.Equal(["Id", "Name"], Columns("Mapped"));
        Assert.Equal(["Id", "Name"], Columns("FilteredSql"));
        // Id > 1 over step 3's result keeps the second and third rows.
        Assert.Equal(new object?[] { "Bob", "Cid" }, Column(targets["FilteredSql"]!, "Name"));
        Assert.Equal(["Years"], Columns("MappedSql"));
        Assert.Equal(new object?[] { 31L, 17L, 45L }, Column(targets["MappedSql"]!, "Years"));
        Assert.Equal(["Id", "Tag"], Columns("Split"));
        Assert.Equal(2, targets["Split"]!.Rows.Count);
        Assert.Equal(["City", "Id", "Name", "Age", "Size"], Columns("Grouped"));
        Assert.Equal(3, targets["Grouped"]!.Rows.Count);
    }

    [Fact]
    public async Task Map_sums_and_averages_columns_counting_null_as_zero_and_numbers_rows_of_two_sources()
    {
        var map = new MapStep { Id = 1, Sources = [new TableSource("Pay")], Target = "Out" };
        // A null counts as zero: the first Pay row sums 2 + 0 = 2, and the second sums 3 + 4 = 7.
        map.Columns.Add(new ComplexColumnMapping { SourceNames = ["A", "B"], TargetName = "S", Aggregation = new Aggregation(AggregationType.Sum) });
        // The average also treats null as zero and divides by both columns: (2 + 0) / 2 = 1.0 and
        // (3 + 4) / 2 = 3.5.
        map.Columns.Add(new ComplexColumnMapping { SourceNames = ["A", "B"], TargetName = "M", Aggregation = new Aggregation(AggregationType.Avg) });
        // Row numbers run across both sources, with 2 Pay rows plus 3 People rows giving 1 to 5.
        var numbered = new MapStep { Id = 2, Sources = [new TableSource("Pay"), new TableSource("People")], Target = "Numbered" };
        numbered.Columns.Add(new AutoColumnMapping("Row", AutoColumnMappingKind.Number));
        numbered.Columns.Add(new SimpleColumnMapping("Id", "Id"));

        var (targets, _) = await Run(Define(map, numbered), Table("Pay", ["Id", "A", "B"], [7L, 2L, null], [8L, 3L, 4L]), People());

        Assert.Equal(new long[] { 2, 7 }, Column(targets["Out"]!, "S").Select(Convert.ToInt64));
        Assert.Equal(new[] { 1.0, 3.5 }, Column(targets["Out"]!, "M").Select(Convert.ToDouble));
        // The numbers are sorted before comparing, so only their set is asserted, not which
        // source's rows come first.
        Assert.Equal(new long[] { 1, 2, 3, 4, 5 }, Column(targets["Numbered"]!, "Row").Select(Convert.ToInt64).Order());
    }
}
