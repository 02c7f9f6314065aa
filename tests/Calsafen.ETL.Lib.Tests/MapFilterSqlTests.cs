using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps.Mapping;
using Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns;
using static Calsafen.ETL.Lib.Tests.Sandbox;

namespace Calsafen.ETL.Lib.Tests;

public class MapFilterSqlTests
{
    [Fact]
    public async Task Map_copies_and_renames_columns_into_the_target()
    {
        var people = Table("People", ["Id", "Name"], [1L, "Ann"], [2L, "Bob"]);
        var map = new MapStep { Id = 1, Sources = [new TableSource("People")], Target = "Out" };
        map.Columns.Add(new SimpleColumnMapping("Id", "Key"));
        map.Columns.Add(new SimpleColumnMapping("Name", "FullName"));

        var (targets, _) = await Run(Define(map), people);

        var output = targets["Out"]!;
        Assert.Equal(new object?[] { "Ann", "Bob" }, Column(output, "FullName"));
        Assert.Equal(new object?[] { 1L, 2L }, Column(output, "Key"));
    }
}
