/*
 * Tests of join, enrich and split steps run end to end. Each test builds small tables with Table,
 * runs a definition through Run and reads one target column with Column. Orders and Customers
 * share CustomerId and Note. Customer 1 has two orders, 2 appears only in Customers and 3 only in
 * Orders, so each join strategy yields a different key set.
 */
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps.Aggregation;
using Calsafen.ETL.Lib.Definition.Steps.Enrich;
using Calsafen.ETL.Lib.Definition.Steps.Joining;
using Calsafen.ETL.Lib.Definition.Steps.Splitting;
using Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns;
using static Calsafen.ETL.Lib.Tests.Sandbox;

namespace Calsafen.ETL.Lib.Tests;

public class JoinEnrichSplitTests
{
    /// <summary>
    /// Each call builds a new table, so no test sees rows changed by another.
    /// </summary>
    private static Calsafen.ETL.Lib.Definition.DataTable.EtlDataTable Orders()
        => Table("Orders", ["CustomerId", "Total", "Note"], [1L, 10L, "a"], [1L, 5L, null], [3L, 7L, "c"]);

    private static Calsafen.ETL.Lib.Definition.DataTable.EtlDataTable Customers()
        => Table("Customers", ["CustomerId", "Name", "Note"], [1L, "Ann", "vip"], [2L, "Bob", "new"]);

    /// <summary>
    /// Orders is listed first, so a Left join keeps every order.
    /// </summary>
    private static JoinStep Join(JoinStrategy strategy)
        => new(1) { JoinedTables = [new TableSource("Orders"), new TableSource("Customers")], JoinKeys = ["CustomerId"], Strategy = strategy, Target = "Out" };

    /// <summary>
    /// Left gives the orders' keys 1, 1, 3. Inner keeps only the two matched orders. Outer also
    /// adds customer 2. Keys are sorted because row order is not asserted.
    /// </summary>
    [Theory]
    [InlineData(JoinStrategy.Left, new long[] { 1, 1, 3 })]
    [InlineData(JoinStrategy.Inner, new long[] { 1, 1 })]
    [InlineData(JoinStrategy.Outer, new long[] { 1, 1, 2, 3 })]
    public async Task Join_strategy_decides_which_keys_arrive(JoinStrategy strategy, long[] keys)
    {
        var (targets, _) = await Run(Define(Join(strategy)), Orders(), Customers());

        Assert.Equal(keys, Column(targets["Out"]!, "CustomerId").Select(Convert.ToInt64).OrderBy(k => k));
    }

    /// <summary>
    /// The source names differ in case from the table names, yet both customers' rows still join.
    /// </summary>
    [Fact]
    public async Task Join_finds_its_tables_named_in_another_letter_case()
    {
        var join = new JoinStep(1) { JoinedTables = [new TableSource("orders"), new TableSource("CUSTOMERS")], JoinKeys = ["CustomerId"], Strategy = JoinStrategy.Inner, Target = "Out" };

        var (targets, _) = await Run(Define(join), Orders(), Customers());

        Assert.Equal(new object?[] { "Ann", "Ann" }, Column(targets["Out"]!, "Name"));
    }

    /// <summary>
    /// With Customers listed first, Coalesce takes "vip" over the orders' "a" and null for both
    /// customer 1 rows. Columns that are not shared, such as Name, are untouched.
    /// </summary>
    [Fact]
    public async Task Join_resolves_a_shared_column_by_its_aggregation_and_order()
    {
        var join = Join(JoinStrategy.Inner);
        join.ConflictHandling.Add("Note", new JoinResolution(new Aggregation(AggregationType.Coalesce), new TableSource("Customers"), new TableSource("Orders")));

        var (targets, _) = await Run(Define(join), Orders(), Customers());

        Assert.Equal(new object?[] { "vip", "vip" }, Column(targets["Out"]!, "Note"));
        Assert.Equal(new object?[] { "Ann", "Ann" }, Column(targets["Out"]!, "Name"));
    }

    /// <summary>
    /// All keys must match: only (1, 2) is in all three tables, so the inner join yields one row
    /// carrying a12 and b12.
    /// </summary>
    [Fact]
    public async Task Join_of_three_tables_on_two_keys_matches_all_keys_and_legacy_outer_is_refused()
    {
        var a = Table("A", ["K1", "K2", "X"], [1L, 1L, "a11"], [1L, 2L, "a12"]);
        var b = Table("B", ["K1", "K2", "Y"], [1L, 1L, "b11"], [1L, 2L, "b12"]);
        var c = Table("C", ["K1", "K2", "Z"], [1L, 2L, "c12"]);
        var join = new JoinStep(1) { JoinedTables = [new TableSource("A"), new TableSource("B"), new TableSource("C")], JoinKeys = ["K1", "K2"], Strategy = JoinStrategy.Inner, Target = "Out" };

        // An outer join may list a column that only the third table has.
        var outer = new JoinStep(2) { JoinedTables = [new TableSource("A"), new TableSource("B"), new TableSource("C")], JoinKeys = ["K1", "K2"], Strategy = JoinStrategy.Outer, Target = "Outer", Columns = ["X", "Z"] };

        // Both steps read the same three tables in one run.
        var (targets, _) = await Run(Define(join, outer), a, b, c);

        Assert.Equal(new object?[] { "a12" }, Column(targets["Out"]!, "X"));
        Assert.Equal(new object?[] { "b12" }, Column(targets["Out"]!, "Y"));
        // The outer join keeps A's rows (1, 1) and (1, 2). Only (1, 2) has a C row, so after
        // ordering by X the Z values are null then "c12".
        Assert.Equal(new object?[] { null, "c12" }, targets["Outer"]!.Rows.OrderBy(r => r["X"]).Select(r => r["Z"]));
        // LegacyOuter fails inside the run, and the step error wraps a NotSupportedException.
        join.Strategy = JoinStrategy.LegacyOuter;
        var refused = await Assert.ThrowsAsync<Calsafen.ETL.Lib.Exceptions.EtlStepException>(() => Run(Define(join), a, b, c));
        Assert.IsType<NotSupportedException>(refused.InnerException);
    }

    /// <summary>
    /// Name exists only in Customers, so the error must name Orders as the table missing a join
    /// key.
    /// </summary>
    [Fact]
    public async Task Join_on_a_key_that_a_table_lacks_is_refused()
    {
        var join = Join(JoinStrategy.Inner);
        join.JoinKeys = ["Name"];

        var error = await Assert.ThrowsAnyAsync<Exception>(() => Run(Define(join), Orders(), Customers()));
        Assert.Contains("Orders does not have all the necessary join keys", error.Message);
    }

    /// <summary>
    /// CellValueSeparator splits "1|2" into two keys, so customers 1 and 2 both get North. South's
    /// key 3 matches no customer.
    /// </summary>
    [Fact]
    public async Task Enrich_looks_up_values_by_key_including_keys_listed_in_one_cell()
    {
        var enrich = new EnrichStep(1) { Source = new TableSource("Customers"), Target = "Out", Column = "Region" };
        enrich.Lookups.Add(new EnrichLookup(new TableSource("Regions"), new EnrichKey("CustomerId", "Ids"), "Region") { CellValueSeparator = "|" });

        var (targets, _) = await Run(Define(enrich), Customers(), Table("Regions", ["Ids", "Region"], ["1|2", "North"], ["3", "South"]));

        Assert.Equal(new object?[] { "North", "North" }, Column(targets["Out"]!, "Region"));
        Assert.Equal(new object?[] { "Ann", "Bob" }, Column(targets["Out"]!, "Name"));
    }

    /// <summary>
    /// "x,y" becomes two rows, so three tags come out of two source rows. They are sorted because
    /// row order is not asserted.
    /// </summary>
    [Fact]
    public async Task Split_turns_separated_values_into_rows()
    {
        var split = new SplitStep(1) { Source = new TableSource("Tags"), Target = "Out", Column = "Tag", Options = new SplitOptions(SplitType.ByString, ",") };

        var (targets, _) = await Run(Define(split), Table("Tags", ["Id", "Tag"], [1L, "x,y"], [2L, "z"]));

        Assert.Equal(new object?[] { "x", "y", "z" }, Column(targets["Out"]!, "Tag").OrderBy(t => t));
    }

    /// <summary>
    /// With Columns set, both Inner and Left keep the join key EmpId plus the listed columns. Names
    /// are sorted before comparing.
    /// </summary>
    [Fact]
    public async Task Join_keeps_only_the_listed_columns_and_sums_or_averages_a_shared_one()
    {
        var emp = Table("Emp", ["EmpId", "Dept", "Score", "Name"], [1L, "D", 5L, "Ann"]);
        var pay = Table("Pay", ["EmpId", "Dept", "Score", "Salary"], [1L, "D", 9L, 100L]);
        JoinStep Joined(int id, string target, JoinStrategy strategy) => new(id) { JoinedTables = [new TableSource("Emp"), new TableSource("Pay")], JoinKeys = ["EmpId"], Strategy = strategy, Target = target };
        var inner = Joined(1, "Inner", JoinStrategy.Inner);
        inner.Columns = ["Name", "Salary"];
        var left = Joined(2, "Left", JoinStrategy.Left);
        left.Columns = ["Name", "Salary"];
        var sum = Joined(3, "Sum", JoinStrategy.Inner);
        // The shared Score is summed, 5 + 9 = 14, or averaged, (5 + 9) / 2 = 7.0.
        sum.ConflictHandling.Add("Score", new JoinResolution(new Aggregation(AggregationType.Sum)));
        var avg = Joined(4, "Avg", JoinStrategy.Inner);
        avg.ConflictHandling.Add("Score", new JoinResolution(new Aggregation(AggregationType.Avg)));

        var (targets, _) = await Run(Define(inner, left, sum, avg), emp, pay);

        Assert.Equal(["EmpId", "Name", "Salary"], targets["Inner"]!.Columns.Select(c => c.ColumnName).Order());
        Assert.Equal(["EmpId", "Name", "Salary"], targets["Left"]!.Columns.Select(c => c.ColumnName).Order());
        Assert.Equal(14L, Convert.ToInt64(Column(targets["Sum"]!, "Score")[0]));
        Assert.Equal(7.0, Convert.ToDouble(Column(targets["Avg"]!, "Score")[0]));
    }
}
