/*
 * Tests of the definition tools: the dry run that works out each step's output columns, merging
 * two definitions, standalone rows, rows that predate a column, tree shaking by target name and
 * step validation. Each test builds its steps and tables in memory with the Sandbox helpers and
 * shares no state with the others, so a failure points at one tool.
 */
using Calsafen.ETL.Lib.Definition.Sql;
using Calsafen.ETL.Lib.Adapters.Implementation.DataTable;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps.Custom;
using Calsafen.ETL.Lib.Definition.Steps.Deduplicate;
using Calsafen.ETL.Lib.Definition.Steps.Deduplicate.Strategies;
using Calsafen.ETL.Lib.Definition.Steps.Enrich;
using Calsafen.ETL.Lib.Definition.Steps.Filtering;
using Calsafen.ETL.Lib.Definition.Steps.Group;
using Calsafen.ETL.Lib.Definition.Steps.Group.Actions;
using Calsafen.ETL.Lib.Definition.Steps.Joining;
using Calsafen.ETL.Lib.Definition.Steps.Mapping;
using Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns;
using Calsafen.ETL.Lib.Definition.Validation;
using Calsafen.ETL.Lib.Etl.DryRun;
using Calsafen.ETL.Lib.Etl.Merge;
using Calsafen.ETL.Lib.Etl.TreeShaking;
using Calsafen.ETL.Lib.Exceptions;
using static Calsafen.ETL.Lib.Tests.Sandbox;

namespace Calsafen.ETL.Lib.Tests;

public class DefinitionToolsTests
{
    /// <summary>
    /// Steps 1 and 2 have no Target, so their outputs are found by names ending in "step1" and
    /// "step2" and are flagged temporary. Steps with a Target are not temporary.
    /// </summary>
    [Fact]
    public async Task Dry_run_gives_each_steps_output_columns_through_steps_without_target()
    {
        // The join key Id appears once in the output, so step 1 gives Id, Name, Total and not two
        // Id columns.
        var join = new JoinStep(1) { JoinedTables = [new TableSource("People"), new TableSource("Orders")], JoinKeys = ["Id"] };
        var map = new MapStep { Id = 2, Sources = [new StepSource { ParentStepId = 1 }] };
        // The map keeps only its targets, in the order added: Client, Amount, Origin. Amount takes
        // its double type from the 2.5 in Orders.Total, as checked below.
        map.Columns.Add(new TransformColumnMapping { SourceName = "Name", TargetName = "Client", Transform = ColumnMapTransform.Uppercase });
        map.Columns.Add(new SimpleColumnMapping("Total", "Amount"));
        map.Columns.Add(new FixedColumnMapping("Origin", "web"));
        // The group step keeps its parent's three columns and appends the Key and Size columns
        // named in RecognizeGroupAction.
        var group = new GroupStep(3) { Source = new StepSource { ParentStepId = 2 }, Target = "Grouped", GroupColumns = ["Client"], Action = new RecognizeGroupAction("Key", "Size") };
        // The enrich step adds its Column after the source columns, giving Id, Name, Region.
        var enrich = new EnrichStep(4) { Source = new TableSource("People"), Target = "Enriched", Column = "Region" };
        enrich.Lookups.Add(new EnrichLookup(new TableSource("Regions"), new EnrichKey("Id", "Id"), "Region"));
        // Deduplication drops rows, not columns, so the output keeps Orders' Id and Total.
        var dedup = new DeduplicateStep(5) { Source = new TableSource("Orders"), Target = "Unique", GroupColumns = ["Id"], Strategy = new SimpleDeduplicationStrategy(DeduplicationStrategyType.Any) };
        var tables = new EtlDataTableCollection();
        tables.AddRange([Table("People", ["Id", "Name"], [1L, "Ann"]), Table("Orders", ["Id", "Total"], [1L, 2.5]), Table("Regions", ["Id", "Region"], [1L, "North"])]);
        var reader = new EtlDataTableDataReaderAdapter(tables);

        var dryRun = new EtlDryRun(Define(join, map, group, enrich, dedup));
        var outputs = new List<EtlDryRunDataTable>();
        // Ids 1 to 5 are requested and one output is expected per step.
        await foreach (var table in dryRun.GetTargetTables(reader, [1, 2, 3, 4, 5])) outputs.Add(table);

        Assert.Equal(5, outputs.Count);
        // Single throws if no output, or more than one output, ends with the suffix, so each
        // suffix must be unique among the outputs.
        string[] Columns(string end) => outputs.Single(o => o.TableName.EndsWith(end)).Columns.Select(c => c.ColumnName).ToArray();
        Assert.Equal(["Id", "Name", "Total"], Columns("step1"));
        Assert.Equal(typeof(double), outputs.Single(o => o.TableName.EndsWith("step2")).Columns["Amount"]!.DataType.Type);
        Assert.Equal(["Client", "Amount", "Origin"], Columns("step2"));
        Assert.Equal(["Client", "Amount", "Origin", "Key", "Size"], Columns("Grouped"));
        Assert.Equal(["Id", "Name", "Region"], Columns("Enriched"));
        Assert.Equal(["Id", "Total"], Columns("Unique"));
        Assert.True(outputs.Single(o => o.TableName.EndsWith("step1")).IsTemporary);
        Assert.False(outputs.Single(o => o.TableName.EndsWith("Grouped")).IsTemporary);
        // An id that no step has is rejected, and the message must contain the id.
        var unknown = await Assert.ThrowsAsync<ArgumentException>(() => dryRun.GetTargetTables(reader, 42));
        Assert.Contains("42", unknown.Message);
    }

    /// <summary>
    /// The two definitions both use id 1 and both define total and one. The merged result needs
    /// three distinct ids, and the map's parent link must follow its SQL step to its new id.
    /// </summary>
    [Fact]
    public void Merge_renumbers_clashing_ids_and_renames_a_clashing_macro()
    {
        var first = Define(new SqlStep(1) { Query = "SELECT @{total}(a)", Target = "A" });
        first.CustomMacroContent = "macro total(x)\n\tx + 1\nmacro one\n\t1";
        var secondMap = new MapStep { Id = 2, Sources = [new StepSource { ParentStepId = 1 }], Target = "B", MapRemaining = true };
        // Only total has a different body in the two definitions, so only that macro is renamed to
        // total_1, and the moved query's @{total} is rewritten. one has the same body and keeps
        // its name.
        var second = Define(new SqlStep(1) { Query = "SELECT @{total}(b) AS total_b, @{one} AS one", Target = "C" }, secondMap);
        second.CustomMacroContent = "macro total(x)\n\tx * 2\nmacro one\n\t1";

        var merged = new EtlMerger().Merge(first, second);

        Assert.Equal(3, merged.Steps.Select(s => s.Id).Distinct().Count());
        var movedSql = merged.Steps.OfType<SqlStep>().Single(s => s.Target!.TableName == "C");
        var movedMap = merged.Steps.OfType<MapStep>().Single();
        Assert.Equal(movedSql.Id, ((StepSource)movedMap.Sources[0]).ParentStepId);
        Assert.Equal("SELECT @{total_1}(b) AS total_b, @{one} AS one", movedSql.Query);
        Assert.Contains("macro total_1(x)", merged.CustomMacroContent);
        Assert.DoesNotContain("one_1", merged.CustomMacroContent);

        // Here both definitions already use total_1, and the second also uses total_2. Five
        // distinct names (compared ignoring case) means every rename skips each name already
        // taken.
        first = Define(new SqlStep(1) { Query = "SELECT 1", Target = "A" });
        first.CustomMacroContent = "macro total(x)\n\tx + 1\nmacro total_1\n\t1";
        second = Define(new SqlStep(1) { Query = "SELECT 2", Target = "C" });
        second.CustomMacroContent = "macro total(x)\n\tx * 2\nmacro total_1\n\t2\nmacro total_2\n\t3";
        var names = new MacroTextParser().Parse(new EtlMerger().Merge(first, second).CustomMacroContent).Select(m => m.Name).ToArray();
        Assert.Equal(5, names.Distinct(StringComparer.OrdinalIgnoreCase).Count());
    }

    /// <summary>
    /// FromEnumerable takes a name selector, a value selector and a comparer. With Ordinal
    /// comparison, "name" misses "Name" and reads as null instead of throwing.
    /// </summary>
    [Fact]
    public void A_standalone_row_is_built_from_pairs_under_the_given_name_comparison()
    {
        var row = EtlDataRow.FromEnumerable(new[] { ("Id", (object)1L), ("Name", "Ann") }, p => p.Item1, p => p.Item2, StringComparer.Ordinal);

        Assert.Equal(["Id", "Name"], row.ColumnNames);
        Assert.Equal("Ann", row["Name"]);
        Assert.Null(row["name"]);
        // The clone keeps the OrdinalIgnoreCase comparer, so "NAME" still finds the value.
        Assert.Equal("Ann", new EtlDataRow(StringComparer.OrdinalIgnoreCase) { ["Name"] = "Ann" }.Clone()["NAME"]);
    }

    /// <summary>
    /// The row is made while the table has only Id. Reading the later column gives null, and
    /// setting it works before the row is added.
    /// </summary>
    [Fact]
    public void A_row_made_before_a_column_was_added_reads_it_as_null_and_joins_its_table_once_set()
    {
        var table = Table("T", ["Id"], [1L]);
        var row = table.NewRow();
        table.Columns.Add(new EtlDataColumn("Name", typeof(string)));

        Assert.Null(row["Name"]);
        row["Id"] = 2L;
        row["Name"] = "Ann";
        table.Rows.Add(row);

        // The existing row from Table reads null for the new column, and the added row supplies
        // "Ann".
        Assert.Equal(new object?[] { null, "Ann" }, Column(table, "Name"));
    }

    /// <summary>
    /// "Out*" matches OutB only, since "Other" does not start with "Out". So b and its parent a are
    /// kept, and c and d are dropped.
    /// </summary>
    [Fact]
    public void Tree_shaking_by_a_wildcard_target_keeps_exactly_its_ancestors()
    {
        var a = new MapStep { Id = 1, Sources = [new TableSource("T")], MapRemaining = true };
        var b = new MapStep { Id = 2, Sources = [new StepSource { ParentStepId = 1 }], Target = "OutB", MapRemaining = true };
        var c = new MapStep { Id = 3, Sources = [new TableSource("T")], Target = "Other", MapRemaining = true };
        var d = new MapStep { Id = 4, Sources = [new StepSource { ParentStepId = 3 }], MapRemaining = true };

        var shaken = TreeShakerFactory.CreateFromTargetTableName(Define(d, c, b, a), "Out*").TreeShake();

        // The steps are given in reverse, yet the kept ones must come out as 1 then 2.
        Assert.Equal([1, 2], shaken.Steps.Select(s => s.Id));
    }

    /// <summary>
    /// A join with tables but no keys fails on keys. A join with neither fails on tables, so tables
    /// are checked first. The filter's exception type is left open; only a mention of its source is
    /// required.
    /// </summary>
    [Fact]
    public void Validator_refuses_invalid_steps_with_their_own_message()
    {
        var join = new JoinStep(1) { JoinedTables = [new TableSource("A"), new TableSource("B")], Target = "X" };
        var filter = new FilterStep(2) { Target = "Y" };

        var joinError = Assert.Throws<System.Data.DataException>(() => StepValidator.ThrowIfInvalid(join));
        var filterError = Assert.ThrowsAny<Exception>(() => StepValidator.ThrowIfInvalid(filter));
        var noTables = Assert.Throws<System.Data.DataException>(() => StepValidator.ThrowIfInvalid(new JoinStep(3)));

        Assert.StartsWith("Keys for joining are not defined on join step", joinError.Message);
        Assert.Contains("source", filterError.Message, StringComparison.OrdinalIgnoreCase);
        Assert.StartsWith("Joined tables are not defined on join step", noTables.Message);
    }
}
