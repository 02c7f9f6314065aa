/*
 * Tests the JSON serializer for ETL definitions. A definition built in code with map, filter,
 * join, group, deduplicate, enrich, split and SQL steps must come out the same after a serialize,
 * deserialize, serialize round trip. A hand-written JSON definition in short forms must
 * deserialize and run on in-memory tables through Sandbox.Run. Step JSON with an unknown property,
 * a missing id or a repeated id must throw an EtlSerializationException whose message names the
 * problem.
 */
using Calsafen.ETL.Lib.Definition.Serialization;
using Calsafen.ETL.Lib.Definition.Serialization.Exceptions;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps.Aggregation;
using Calsafen.ETL.Lib.Definition.Steps.Custom;
using Calsafen.ETL.Lib.Definition.Steps.Deduplicate;
using Calsafen.ETL.Lib.Definition.Steps.Deduplicate.Strategies;
using Calsafen.ETL.Lib.Definition.Steps.Enrich;
using Calsafen.ETL.Lib.Definition.Steps.Filtering;
using Calsafen.ETL.Lib.Definition.Steps.Filtering.Conditions;
using Calsafen.ETL.Lib.Definition.Steps.Group;
using Calsafen.ETL.Lib.Definition.Steps.Group.Actions;
using Calsafen.ETL.Lib.Definition.Steps.Joining;
using Calsafen.ETL.Lib.Definition.Steps.Mapping;
using Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns;
using Calsafen.ETL.Lib.Definition.Steps.Splitting;
using static Calsafen.ETL.Lib.Tests.Sandbox;

namespace Calsafen.ETL.Lib.Tests;

public class JsonTests
{
    [Fact]
    public void A_definition_with_every_step_kind_reads_back_as_written()
    {
        // The map reads a named table plus a TablesSource with the pattern "Extra*". Its columns
        // cover simple, transform, fixed, SQL, auto-number and complex mappings.
        var map = new MapStep { Id = 1, Sources = [new TableSource("People"), new TablesSource("Extra*")], Target = "Mapped" };
        map.Columns.Add(new SimpleColumnMapping("Id", "Id"));
        map.Columns.Add(new TransformColumnMapping { SourceName = "Name", TargetName = "Upper", Transform = ColumnMapTransform.Uppercase });
        map.Columns.Add(new FixedColumnMapping("Country", "NO"));
        map.Columns.Add(new SqlColumnMapping("Twice", "Age * 2") { CompactValue = true });
        map.Columns.Add(new AutoColumnMapping("Row", AutoColumnMappingKind.Number));
        map.Columns.Add(new ComplexColumnMapping { SourceNames = ["Name", "City"], TargetName = "Label", Aggregation = new Aggregation(AggregationType.Concat, "-") });
        // StepSource with ParentStepId 1 feeds this filter from the map. The ids 1 to 9 stay
        // distinct, since a repeated id is refused on reading.
        var filter = new FilterStep(2) { Source = new StepSource { ParentStepId = 1 }, Target = "Filtered", OrderBy = ["Id"], OrderMode = OrderMode.Descending, TakeRows = 5 };
        // The conditions nest an OR of a comparison and a value match, followed by a NOT around a
        // raw SQL condition.
        var or = new OrCondition();
        or.Objects.Add(new NestedCondition { Key = "Age", Object = new ComparisonCondition { Operator = ComparisonOperator.GreaterThan, Value = 40L } });
        or.Objects.Add(new ValueCondition { Key = "City", Value = "Oslo" });
        filter.Conditions.Add(or);
        filter.Conditions.Add(new NotCondition { Object = new SqlCondition("Name = 'Bob'") });
        // The join combines the filter's output with the Orders table on Id. A Note conflict is
        // resolved by Coalesce, with Orders named in the resolution.
        var join = new JoinStep(3) { JoinedTables = [new StepSource { ParentStepId = 2 }, new TableSource("Orders")], JoinKeys = ["Id"], Strategy = JoinStrategy.Inner, Target = "Joined" };
        join.ConflictHandling.Add("Note", new JoinResolution(new Aggregation(AggregationType.Coalesce), new TableSource("Orders")));
        var group = new GroupStep(4) { Source = new StepSource { ParentStepId = 3 }, Target = "Grouped", GroupColumns = ["City"], Action = new DeduplicateGroupAction("Size") { DefaultAggregation = new Aggregation(AggregationType.Sum) } };
        var dedup = new DeduplicateStep(5) { Source = new TableSource("People"), Target = "Unique", GroupColumns = ["City"], Strategy = new ColumnDeduplicationStrategy(DeduplicationStrategyType.MaxValue, "Age") };
        var enrich = new EnrichStep(6) { Source = new TableSource("People"), Target = "Enriched", Column = "Region" };
        enrich.Lookups.Add(new EnrichLookup(new TableSource("Regions"), new EnrichKey("CustomerId", "Ids"), "Region") { CellValueSeparator = "|" });
        var split = new SplitStep(7) { Source = new TableSource("Tags"), Target = "Split", Column = "Tag", Options = new SplitOptions(SplitType.ByString, ",") };
        // The query calls the @{adult} macro, whose body is supplied through CustomMacroContent
        // below.
        var sql = new SqlStep(8) { Sources = [new TableSource("People")], Query = "SELECT @{adult}(Age) AS A FROM People" };
        var recognize = new GroupStep(9) { Source = new TableSource("People"), Target = "Recognized", GroupColumns = ["City"], Action = new RecognizeGroupAction() };
        var definition = Define(map, filter, join, group, dedup, enrich, split, sql, recognize);
        // The macro text holds a newline and a tab, which must survive JSON escaping for the round
        // trip to match.
        definition.CustomMacroContent = "macro adult(x)\n\tCASE WHEN x >= 18 THEN 1 ELSE 0 END";

        var serializer = new EtlSerializer();
        var json = serializer.Serialize(definition);
        // Comparing two serialized strings needs no equality on definition objects. Any property
        // lost or altered on reading shows up as a text difference.
        var again = serializer.Serialize(serializer.Deserialize(new StringReader(json)));

        Assert.Equal(json, again);
        // These checks pin spellings in the output: the operator as "$gt", the strategy type in
        // lower case, and the compactValue property name.
        Assert.Contains("\"$gt\"", json);
        Assert.Contains("maxvalue", json);
        Assert.Contains("compactValue", json);
    }

    [Fact]
    public async Task A_hand_written_definition_runs_on_in_memory_tables()
    {
        // The short forms used here are "src" or "source", a source given as a table name or a
        // parent step number, a condition written as {"Age": {"$ge": 18}}, and a mapping written
        // as "Name:uppercase".
        const string json = """
            {"Steps": [
              {"id": 1, "type": "filter", "src": "People", "conditions": [{"Age": {"$ge": 18}}]},
              {"id": 2, "type": "map", "source": 1, "target": "Adults", "columns": {"Who": "Name:uppercase", "Age": "Age"}}
            ]}
            """;
        var definition = new EtlSerializer().Deserialize(new StringReader(json));

        var (targets, _) = await Run(definition, Table("People", ["Name", "Age"], ["Ann", 31L], ["Bob", 17L]));

        // The 17-year-old row fails the filter, and the remaining Name is uppercased into Who.
        Assert.Equal(new object?[] { "ANN" }, Column(targets["Adults"]!, "Who"));
    }

    /// <summary>
    /// The three cases are an unknown "colour" property, a step with no id, and two steps sharing
    /// id 1. The expected text must appear in the exception message.
    /// </summary>
    [Theory]
    [InlineData("""{"Steps": [{"id": 1, "type": "map", "source": "T", "mapRemaining": true, "colour": 1}]}""", "colour")]
    [InlineData("""{"Steps": [{"type": "map", "source": "T", "mapRemaining": true}]}""", "id")]
    [InlineData("""{"Steps": [{"id": 1, "type": "map", "source": "T", "mapRemaining": true}, {"id": 1, "type": "map", "source": "U", "mapRemaining": true}]}""", "Duplicate Id: 1")]
    public void A_step_with_an_unknown_or_missing_property_is_refused_by_name(string json, string property)
    {
        // ThrowsAny also accepts exceptions derived from EtlSerializationException.
        var error = Assert.ThrowsAny<EtlSerializationException>(() => new EtlSerializer().Deserialize(new StringReader(json)));

        Assert.Contains(property, error.Message);
    }
}
