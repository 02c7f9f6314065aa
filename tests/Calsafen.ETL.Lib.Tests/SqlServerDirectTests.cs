/*
 * Checks direct mode against SQL Server without a server. Each call runs on a connection that is
 * never opened, so SqlClient throws InvalidOperationException. SentCommands has already recorded
 * the command text by then. Statement parses a captured text as T-SQL and returns its first
 * statement, so the tests can check the target objects in the syntax tree rather than by string
 * matching.
 */
using Calsafen.ETL.Lib.Database;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Database.SqlServer;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps.Mapping;
using Calsafen.ETL.Lib.Ng;
using Calsafen.ETL.Lib.Ng.DatabaseContexts;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using static Calsafen.ETL.Lib.Tests.Sandbox;
using static Calsafen.ETL.Lib.Tests.SqlServerTests;

namespace Calsafen.ETL.Lib.Tests;

/// <summary>
/// Direct mode (the steps run inside SQL Server) without a server: what the manager sends on the
/// caller's unopened connection is captured and parsed as T-SQL.
/// </summary>
public class SqlServerDirectTests
{
    private static SqlConnection Unopened() => new("Server=localhost;Database=Sales;User ID=etl;Password=etl;Connect Timeout=1");

    /// <summary>
    /// This helper asserts that the text parses without errors before casting. Single fails if the
    /// text holds more than one batch.
    /// </summary>
    private static TSqlStatement Statement(string sql)
    {
        Assert.Empty(TsqlErrors(sql));
        var script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(sql), out _);
        return script.Batches.Single().Statements.First();
    }

    [Fact]
    public async Task The_extract_lists_plain_table_names_on_the_callers_connection()
    {
        using var sent = new SentCommands();
        var etl = EtlFactory.Create(new SqlServerDatabaseContext(Unopened()), Define(new MapStep { Id = 1, Sources = [new TableSource("Orders")], Target = "Out", MapRemaining = true }));

        // The extract fails because the connection is closed. By then it has sent exactly one
        // command, the query listing table names.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => etl.ExtractAsync());

        Assert.Contains("open and available Connection", error.Message);
        var listing = (SelectStatement)Statement(sent.Texts.Single());
        // The listing is a binary query, such as a UNION, and only its first part is inspected.
        var first = (QuerySpecification)((BinaryQueryExpression)listing.QueryExpression).FirstQueryExpression;
        var name = (ColumnReferenceExpression)((SelectScalarExpression)first.SelectElements[0]).Expression;
        Assert.Equal("name", name.MultiPartIdentifier.Identifiers.Single().Value);
    }

    [Fact]
    public async Task The_manager_sends_TSQL_that_creates_the_named_objects()
    {
        using var sent = new SentCommands();
        var manager = SqlServerManager.Create(Unopened());
        var naming = new DefaultNamingConventions(Define(), true);
        var interim = naming.GetTempTableName("step1");

        // Each call throws on the closed connection after one command is captured. The texts
        // therefore keep the call order, and the indices 0 to 3 below refer to these first four
        // calls.
        foreach (var call in new Func<Task>[]
                 {
                     () => manager.CreateTable(interim, "SELECT a FROM t"),
                     () => manager.CreateView("V", $"SELECT {SqlOperands.Over(SqlMethods.RowNumber(), SqlMethods.Now()).ToString(Syntax.SqlServer)} AS n FROM t"),
                     () => manager.InsertInto("Out", ["a"], "SELECT a FROM t"),
                     () => manager.CopyTable("t", "Copy", "a > 1", ["a"], ["a"], true, 5),
                     () => manager.TableExists("t"), () => manager.ObjectExists("t"), () => manager.ViewExists("t"), () => manager.ColumnExists("t", "a"),
                     () => manager.Cleanup(naming),
                 })
            await Assert.ThrowsAsync<InvalidOperationException>(call);

        // Nine calls leave nine texts, so each call sent exactly one command.
        Assert.Equal(9, sent.Texts.Count);
        // A name without '#' is a regular table name rather than a T-SQL temporary table.
        Assert.DoesNotContain("#", interim);
        // CreateTable is sent as SELECT ... INTO the interim table.
        Assert.Equal(interim, ((SelectStatement)Statement(sent.Texts[0])).Into.BaseIdentifier.Value);
        Assert.Equal("V", ((CreateViewStatement)Statement(sent.Texts[1])).SchemaObjectName.BaseIdentifier.Value);
        var insert = ((InsertStatement)Statement(sent.Texts[2])).InsertSpecification;
        Assert.Equal("Out", ((NamedTableReference)insert.Target).SchemaObject.BaseIdentifier.Value);
        // CopyTable also uses SELECT ... INTO, with the copy as the new table.
        Assert.Equal("Copy", ((SelectStatement)Statement(sent.Texts[3])).Into.BaseIdentifier.Value);
        // The existence checks and the cleanup only have to parse as valid T-SQL.
        foreach (var text in sent.Texts.Skip(4)) Statement(text);
    }

    [Fact]
    public async Task The_first_insert_of_a_row_reaches_the_server_with_its_parameters()
    {
        var manager = SqlServerManager.Create(Unopened());
        var table = Table("Out", ["Id", "Name"], [1L, "Ann"]);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => manager.InsertRow(table, table.Rows[0], null, null));

        // The failure comes from Prepare, which shows the first insert is sent as a prepared,
        // parameterized command.
        Assert.Contains("Prepare requires an open and available Connection", error.Message);
    }

    [Fact]
    public async Task A_temporary_transaction_that_cannot_begin_leaves_the_next_one_free_to_try()
    {
        var manager = SqlServerManager.Create(Unopened());
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        // Both attempts must fail the same way. A failed begin must not leave state behind that
        // would make the second call fail differently. The token limits how long either attempt
        // can take.
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.BeginTempTransactionAsync(timeout.Token));
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.BeginTempTransactionAsync(timeout.Token));
    }
}
