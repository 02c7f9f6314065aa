using Calsafen.ETL.Lib.Database;
using Calsafen.ETL.Lib.Database.Macros;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Sql;
using Calsafen.ETL.Lib.Definition.Steps.Mapping;
using Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns;
using Calsafen.ETL.Lib.Ng;
using Calsafen.ETL.Lib.Ng.DatabaseContexts;
using Calsafen.ETL.Lib.Ng.Executors;
using Microsoft.Data.SqlClient;
using static Calsafen.ETL.Lib.Tests.Sandbox;

namespace Calsafen.ETL.Lib.Tests;

/// <summary>
/// SQL Server is not on these machines: these tests construct connections without opening them.
/// </summary>
public class SqlServerTests
{
    private static SqlServerDatabaseContext Context(string connectionString) => new(new SqlConnection(connectionString));

    private static MapStep Map() => new() { Id = 1, Sources = [new TableSource("T")], Target = "Out", MapRemaining = true };

    [Fact]
    public void The_factory_runs_inside_SQL_Server_only_for_one_database_with_direct_mode_and_no_regexp()
    {
        var one = Context("Server=sql.local;Database=Sales;Integrated Security=true");
        var sameWrittenOtherwise = Context("Database=Sales; Server=sql.local;Integrated Security=True");
        var other = Context("Server=sql.local;Database=Stock;Integrated Security=true");
        var withRegexp = Map();
        withRegexp.Columns.Add(new RegexpColumnMapping { SourceName = "A", TargetName = "B", RegularExpression = "x" });

        Assert.IsType<EtlSqlServerDirect>(EtlFactory.Create(one, Define(Map())));
        Assert.IsType<EtlSqlServerDirect>(EtlFactory.Create(one, sameWrittenOtherwise, Define(Map())));
        Assert.IsType<EtlIndirect>(EtlFactory.Create(one, other, Define(Map())));
        Assert.IsType<EtlIndirect>(EtlFactory.Create(one, Define(Map()), enableDirectMode: false));
        Assert.IsType<EtlIndirect>(EtlFactory.Create(one, Define(withRegexp)));
    }

    [Theory]
    [InlineData("SELECT ifnull(a, b) FROM t", "SELECT ISNULL(b,a) FROM t")]
    [InlineData("SELECT upper(a || '-' || b) FROM t", "SELECT upper(concat(a,'-',b)) FROM t")]
    [InlineData("SELECT ifnull(ifnull(a, b), c) FROM t", "SELECT ISNULL(c,ISNULL(b,a)) FROM t")]
    public void SQLite_text_becomes_TSQL(string sqlite, string tsql)
    {
        Assert.Equal(tsql, Syntax.SqlServer.Polyfill(sqlite));
    }

    [Fact]
    public void The_SQL_Server_macro_processor_expands_then_translates()
    {
        var processor = new SqlServerSqlMacroProcessor();
        foreach (var macro in new MacroTextParser().Parse("macro label(x)\n\tifnull(x, 'none') || '!'")) processor.AddMacro(macro);

        Assert.Equal("SELECT  concat(ISNULL('none',Name),'!')  FROM t", processor.GetExpression("SELECT @{label}(Name) FROM t"));
    }
}
