/*
 * Tests the group and deduplicate steps. Each test runs a one- or two-step definition through
 * Sandbox.Run on a small in-memory table and reads the "Out" target back. In Sales, shop A has two
 * rows (amounts 5 and 7, one with an empty Item) and shop B has one. That split lets each
 * assertion tell whether rows were tagged, merged, picked or kept. Group steps either tag every
 * row with a key and a size, or collapse each group by per-column aggregations. Deduplicate steps
 * pick rows by a strategy.
 */
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps.Aggregation;
using Calsafen.ETL.Lib.Definition.Steps.Deduplicate;
using Calsafen.ETL.Lib.Definition.Steps.Deduplicate.Strategies;
using Calsafen.ETL.Lib.Definition.Steps.Group;
using Calsafen.ETL.Lib.Definition.Steps.Group.Actions;
using static Calsafen.ETL.Lib.Tests.Sandbox;

namespace Calsafen.ETL.Lib.Tests;

public class GroupDeduplicateTests
{
    /// <summary>
    /// Sandbox.Table takes each column's type from its first non-null value, so Amount is long and
    /// Item is string. The empty Item in A's first row is the value the Concat and FirstNonEmpty
    /// tests hinge on.
    /// </summary>
    private static Calsafen.ETL.Lib.Definition.DataTable.EtlDataTable Sales()
        => Table("Sales", ["Shop", "Item", "Amount"], ["A", "", 5L], ["A", "pen", 7L], ["B", "ink", 2L]);

    [Fact]
    public async Task Group_recognize_gives_each_row_its_group_key_and_count()
    {
        var group = new GroupStep(1) { Source = new TableSource("Sales"), Target = "Out", GroupColumns = ["Shop"], Action = new RecognizeGroupAction("Key", "Size") };

        var (targets, _) = await Run(Define(group), Sales());

        var output = targets["Out"]!;
        // Shop A has two rows and B has one, so the sizes in row order are 2, 2, 1.
        // Convert.ToInt64 keeps the check independent of the numeric type the step writes.
        Assert.Equal(new long[] { 2, 2, 1 }, Column(output, "Size").Select(Convert.ToInt64));
        var keys = Column(output, "Key");
        // Only key equality within a group and inequality across groups is asserted, never the
        // key's value.
        Assert.Equal(keys[0], keys[1]);
        Assert.NotEqual(keys[0], keys[2]);
    }

    [Fact]
    public async Task Group_deduplicate_resolves_columns_by_their_aggregations()
    {
        var action = new DeduplicateGroupAction("Size")
        {
            DefaultAggregation = new Aggregation(AggregationType.Sum),
            ColumnResolution = new() { ["Item"] = new Aggregation(AggregationType.Concat, "+") },
        };
        var group = new GroupStep(1) { Source = new TableSource("Sales"), Target = "Out", GroupColumns = ["Shop"], Action = action };

        var (targets, _) = await Run(Define(group), Sales());

        var output = targets["Out"]!;
        // One row comes out per group, in the order A, B.
        Assert.Equal(new object?[] { "A", "B" }, Column(output, "Shop"));
        // Amount falls back to the default Sum: A is 5 + 7 = 12 and B is 2.
        Assert.Equal(new long[] { 12, 2 }, Column(output, "Amount").Select(Convert.ToInt64));
        // Concat with "+" joins A's items "" and "pen" into "+pen", so the empty value takes part
        // in the join instead of being skipped.
        Assert.Equal(new object?[] { "+pen", "ink" }, Column(output, "Item"));
    }

    [Fact]
    public async Task Group_deduplicate_takes_the_minimum_and_the_first_non_empty_value()
    {
        // Unlike the test above, no size column name is passed here.
        var action = new DeduplicateGroupAction
        {
            DefaultAggregation = new Aggregation(AggregationType.Min),
            ColumnResolution = new() { ["Item"] = new Aggregation(AggregationType.FirstNonEmpty) },
        };
        var group = new GroupStep(1) { Source = new TableSource("Sales"), Target = "Out", GroupColumns = ["Shop"], Action = action };

        var (targets, _) = await Run(Define(group), Sales());

        // Min gives A the amount 5. FirstNonEmpty skips A's empty Item and takes "pen".
        Assert.Equal(new long[] { 5, 2 }, Column(targets["Out"]!, "Amount").Select(Convert.ToInt64));
        Assert.Equal(new object?[] { "pen", "ink" }, Column(targets["Out"]!, "Item"));
    }

    [Theory]
    [InlineData(DeduplicationStrategyType.MaxValue, new long[] { 7, 2 })]
    [InlineData(DeduplicationStrategyType.MinValue, new long[] { 5, 2 })]
    public async Task Deduplicate_keeps_the_row_with_the_extreme_value(DeduplicationStrategyType type, long[] amounts)
    {
        var step = new DeduplicateStep(1) { Source = new TableSource("Sales"), Target = "Out", GroupColumns = ["Shop"], Strategy = new ColumnDeduplicationStrategy(type, "Amount") };

        var (targets, _) = await Run(Define(step), Sales());

        // Sorting with OrderByDescending(a > 4) then ThenBy puts values above 4 first, making the
        // check independent of output row order. For MaxValue, {2, 7} becomes 7, 2. For MinValue,
        // {2, 5} becomes 5, 2.
        Assert.Equal(amounts, Column(targets["Out"]!, "Amount").Select(Convert.ToInt64).OrderByDescending(a => a > 4).ThenBy(a => a));
    }

    [Fact]
    public async Task Deduplicate_with_all_keeps_every_row()
    {
        var step = new DeduplicateStep(1) { Source = new TableSource("Sales"), Target = "Out", GroupColumns = ["Shop"], Strategy = new SimpleDeduplicationStrategy(DeduplicationStrategyType.All) };

        var (targets, _) = await Run(Define(step), Sales());

        // The All strategy keeps all three rows even though A has two.
        Assert.Equal(3, targets["Out"]!.Rows.Count);
    }

    [Fact]
    public async Task Group_recognize_counts_a_null_group_and_first_non_empty_takes_a_number()
    {
        // Qty is typed double from 3.0. The third row has a null Shop.
        var rows = Table("Rows", ["Shop", "Qty"], ["S", 3.0], ["S", 2.5], [null, 1.0], ["T", 4.0]);
        var recognize = new GroupStep(1) { Source = new TableSource("Rows"), Target = "Recognized", GroupColumns = ["Shop"], Action = new RecognizeGroupAction("Key", "Size") };
        var first = new GroupStep(2)
        {
            Source = new TableSource("Rows"), Target = "First", GroupColumns = ["Shop"],
            Action = new DeduplicateGroupAction { ColumnResolution = new() { ["Qty"] = new Aggregation(AggregationType.FirstNonEmpty) } },
        };

        // Both steps read the same "Rows" source table independently and write separate targets.
        var (targets, _) = await Run(Define(recognize, first), rows);

        // The null-Shop row and T each form a group of one, and S forms a group of two. Sorted,
        // the sizes are 1, 1, 2, 2, so the null row is counted as its own group rather than
        // dropped.
        Assert.Equal(new long[] { 1, 1, 2, 2 }, Column(targets["Recognized"]!, "Size").Select(Convert.ToInt64).Order());
        var s = targets["First"]!.Rows.Single(r => (string?)r["Shop"] == "S");
        // FirstNonEmpty on a double column takes S's first value, 3.0, not 2.5.
        Assert.Equal(3.0, Convert.ToDouble(s["Qty"]));
    }

    [Theory]
    [InlineData(DeduplicationStrategyType.Any)]
    [InlineData(DeduplicationStrategyType.Random)]
    public async Task Deduplicate_any_or_random_keeps_one_row_of_each_group(DeduplicationStrategyType type)
    {
        var step = new DeduplicateStep(1) { Source = new TableSource("Sales"), Target = "Out", GroupColumns = ["Shop"], Strategy = new SimpleDeduplicationStrategy(type) };

        var (targets, _) = await Run(Define(step), Sales());

        var output = targets["Out"]!;
        // The shops are sorted so the check does not rely on the order in which Any or Random
        // emits the rows.
        Assert.Equal(new object?[] { "A", "B" }, Column(output, "Shop").Order());
        // Either of A's rows may be kept, so only membership in {5, 7} is asserted.
        Assert.Contains(Convert.ToInt64(output.Rows.Single(r => (string?)r["Shop"] == "A")["Amount"]), new long[] { 5, 7 });
    }
}
