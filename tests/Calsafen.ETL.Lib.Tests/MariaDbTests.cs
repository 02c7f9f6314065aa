/*
 * Integration tests against a MariaDB server, reached through the ETL_TEST_MARIADB environment
 * variable or a local default connection string. Open runs setup SQL on a new connection, and Rows
 * reads a query's results into arrays with SQL NULL as null. The tests move data between the
 * server and an in-memory EtlDataTableCollection in two ways: through EtlFactory pipelines, driven
 * in the order extract, transform, load, cleanup, or directly through reader and writer adapters.
 * They check filtering, value types, writing modes, long and precise values, table-name matching,
 * primary keys and that the connection stays open. Most tests drop their tables before creating
 * them, so earlier runs leave no rows behind.
 */
using Calsafen.ETL.Lib.Adapters.Implementation;
using Calsafen.ETL.Lib.Adapters.Implementation.DataTable;
using Calsafen.ETL.Lib.Adapters.Implementation.MariaDb;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps.Filtering;
using Calsafen.ETL.Lib.Definition.Steps.Filtering.Conditions;
using Calsafen.ETL.Lib.Definition.Steps.Mapping;
using Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns;
using Calsafen.ETL.Lib.Ng;
using Calsafen.ETL.Lib.Ng.DatabaseContexts;
using MySqlConnector;
using static Calsafen.ETL.Lib.Tests.Sandbox;

namespace Calsafen.ETL.Lib.Tests;

/// <summary>
/// Runs against the MariaDB server that tests/run.sh starts on this machine.
/// </summary>
public class MariaDbTests
{
    /// <summary>
    /// AllowUserVariables=true is a MySqlConnector option that lets SQL text contain @ variables
    /// without a parameter error.
    /// </summary>
    private static readonly string ConnectionString = Environment.GetEnvironmentVariable("ETL_TEST_MARIADB")
        ?? "Server=127.0.0.1;Port=3306;Database=etl_test;User ID=etl;Password=etl;AllowUserVariables=true";

    /// <summary>
    /// The connection is returned open, and the caller owns and disposes it. Statements run in the
    /// given order, each in its own command.
    /// </summary>
    private static async Task<MySqlConnection> Open(params string[] sql)
    {
        var connection = new MySqlConnection(ConnectionString);
        await connection.OpenAsync();
        foreach (var statement in sql)
        {
            await using var command = new MySqlCommand(statement, connection);
            await command.ExecuteNonQueryAsync();
        }

        return connection;
    }

    private static async Task<List<object?[]>> Rows(MySqlConnection connection, string sql)
    {
        await using var command = new MySqlCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync();
        var rows = new List<object?[]>();
        while (await reader.ReadAsync())
        {
            var row = new object?[reader.FieldCount];
            // IsDBNull turns SQL NULL into null instead of DBNull.Value, so assertions can compare
            // against null directly.
            for (var i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// The filter keeps rows with Age &gt;= 18. The map reads the filter's output through
    /// ParentStepId 1 and copies Name and Age into the given target.
    /// </summary>
    private static Calsafen.ETL.Lib.Definition.EtlDefinition MapAndFilter(string source, string target)
    {
        var filter = new FilterStep(1) { Source = new TableSource(source) };
        filter.Conditions.Add(new NestedCondition { Key = "Age", Object = new ComparisonCondition { Operator = ComparisonOperator.GreaterThanOrEqual, Value = 18L } });
        var map = new MapStep { Id = 2, Sources = [new StepSource { ParentStepId = 1 }], Target = target };
        map.Columns.Add(new SimpleColumnMapping("Name", "Name"));
        map.Columns.Add(new SimpleColumnMapping("Age", "Age"));
        return Define(filter, map);
    }

    [Fact]
    public async Task A_definition_runs_from_MariaDB_into_memory_and_back()
    {
        await using var connection = await Open(
            "DROP TABLE IF EXISTS people", "DROP TABLE IF EXISTS adults",
            "CREATE TABLE people (Id INT PRIMARY KEY, Name VARCHAR(50), Age INT)",
            "INSERT INTO people VALUES (1, 'Ann', 31), (2, 'Bob', 17), (3, 'Cid', 45)");
        var memory = new EtlDataTableCollection();

        // The first pipeline reads the people table from the server into memory. The second runs
        // the other way over the same connection, writing adults2 from the in-memory adults table.
        var toMemory = EtlFactory.Create(new MariaDbDatabaseContext(connection), new EtlDataTableCollectionContext(memory), MapAndFilter("people", "adults"));
        await toMemory.ExtractAsync();
        await toMemory.TransformAsync();
        await toMemory.LoadAsync();
        await toMemory.CleanupAsync();

        // Of the ages 31, 17 and 45, only 17 fails the filter.
        Assert.Equal(new object?[] { "Ann", "Cid" }, Column(memory["adults"]!, "Name"));
        // Age arrives as int, matching the INT column, rather than being widened to long.
        Assert.Equal(typeof(int), memory["adults"]!.Rows[0]["Age"]!.GetType());

        var toMariaDb = EtlFactory.Create(new EtlDataTableCollectionContext(memory), new MariaDbDatabaseContext(connection), MapAndFilter("adults", "adults2"));
        await toMariaDb.ExtractAsync();
        await toMariaDb.TransformAsync();
        await toMariaDb.LoadAsync();
        await toMariaDb.CleanupAsync();

        var rows = await Rows(connection, "SELECT Name, Age FROM adults2 ORDER BY Age");
        Assert.Equal(["Ann", "Cid"], rows.Select(r => r[0]));
        // Ordered by Age, the second row holds 45. Convert is used because the column's server
        // type decides the CLR type.
        Assert.Equal(45L, Convert.ToInt64(rows[1][1]));
    }

    [Theory]
    [InlineData(WritingMode.DropExistingTables, 2)]
    [InlineData(WritingMode.AppendToExistingTables, 4)]
    public async Task Writing_twice_keeps_or_replaces_rows_by_writing_mode(WritingMode mode, int expected)
    {
        await using var connection = await Open("DROP TABLE IF EXISTS twice");
        var table = Table("twice", ["Id", "Name"], [1L, "a"], [2L, "b"]);
        await using var writer = new MariaDbDataWriterAdapter(connection, mode, false);

        // Each pass builds a new collection and reader, because the rows reader is disposed at the
        // end of every iteration while the writer lives across both passes.
        for (var i = 0; i < 2; i++)
        {
            var tables = new EtlDataTableCollection { table };
            using var rows = await new EtlDataTableDataReaderAdapter(tables).ReadRows("twice");
            await writer.Write("twice", rows);
        }

        // DropExistingTables leaves only the second pass's 2 rows. AppendToExistingTables adds 2 +
        // 2 = 4.
        Assert.Equal(expected, Convert.ToInt32((await Rows(connection, "SELECT COUNT(*) FROM twice"))[0][0]));
    }

    [Fact]
    public async Task The_writer_keeps_long_text_and_the_digits_of_doubles()
    {
        await using var connection = await Open("DROP TABLE IF EXISTS wide");
        // The table holds a 1500-character string and a double with twelve decimal digits, which
        // the created columns must keep unchanged.
        var text = new string('x', 1500);
        var tables = new EtlDataTableCollection { Table("wide", ["Note", "Ratio"], [text, 0.123456789012]) };
        await using var writer = new MariaDbDataWriterAdapter(connection, WritingMode.DropExistingTables, false);
        using var rows = await new EtlDataTableDataReaderAdapter(tables).ReadRows("wide");
        await writer.Write("wide", rows);

        var row = (await Rows(connection, "SELECT Note, Ratio FROM wide")).Single();
        Assert.Equal(text, row[0]);
        Assert.Equal(0.123456789012, Convert.ToDouble(row[1]));
    }

    [Fact]
    public async Task A_table_copied_from_MariaDB_keeps_its_values()
    {
        await using var connection = await Open(
            "DROP TABLE IF EXISTS kinds",
            "CREATE TABLE kinds (Id INT, Price DECIMAL(10,2), Name VARCHAR(20), At DATETIME, Note VARCHAR(5) NULL)",
            "INSERT INTO kinds VALUES (7, 12.50, 'Þórður Ærø', '2024-05-06 07:08:09', NULL)");
        var tables = new EtlDataTableCollection();
        var reader = new MariaDbDataReaderAdapter(connection, false);
        // The pattern "kin%" is matched on the server and yields only "kinds".
        Assert.Equal(["kinds"], await reader.GetTableNames("kin%"));
        // Reading a table that does not exist fails inside ReadRows with the server's
        // MySqlException, whose message names the table.
        var missing = await Assert.ThrowsAsync<MySqlException>(() => reader.ReadRows("no_such_table"));
        Assert.Contains("no_such_table", missing.Message);

        // The rows go straight from the MariaDB reader into the in-memory writer, with no pipeline
        // in between.
        using var rows = await reader.ReadRows("kinds");
        await new EtlDataTableDataWriterAdapter(tables).Write("kinds", rows);

        var row = tables["kinds"]!.Rows.Single();
        Assert.Equal(7, Convert.ToInt32(row["Id"]));
        Assert.Equal(12.50m, Convert.ToDecimal(row["Price"]));
        Assert.Equal("Þórður Ærø", row["Name"]);
        // DATETIME comes back as DateTime, the NULL Note as null, and the non-ASCII Name
        // unchanged.
        Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), row["At"]);
        Assert.Null(row["Note"]);
    }

    [Fact]
    public async Task A_filter_target_appends_into_an_existing_table_of_its_columns()
    {
        await using var connection = await Open(
            "DROP TABLE IF EXISTS paid",
            "CREATE TABLE paid (Id INT, Status VARCHAR(10), Amount INT)",
            "INSERT INTO paid VALUES (9, 'paid', 1)");
        var memory = new EtlDataTableCollection { Table("Orders", ["Id", "Status", "Amount"], [1L, "paid", 5L], [2L, "open", 7L]) };
        var filter = new FilterStep(1) { Source = new TableSource("Orders"), Target = "paid" };
        filter.Conditions.Add(new ValueCondition { Key = "Status", Value = "paid" });

        // The filter's target "paid" matches an existing table with the same columns. In append
        // mode, the one matching order (Id 1) is added beside the existing row 9.
        var etl = EtlFactory.Create(new EtlDataTableCollectionContext(memory), new MariaDbDatabaseContext(connection), Define(filter), WritingMode.AppendToExistingTables);
        await etl.ExtractAsync();
        await etl.TransformAsync();
        await etl.LoadAsync();
        await etl.CleanupAsync();

        // Ordered by Id, the table holds 1 then 9.
        Assert.Equal([1, 9], (await Rows(connection, "SELECT Id FROM paid ORDER BY Id")).Select(r => Convert.ToInt32(r[0])));
    }

    [Fact]
    public async Task Reader_adapters_match_table_names_exactly_or_from_the_wildcards_start_and_read_keys()
    {
        // The in-memory DataTable reader treats "*" as matching from the name's start, so only
        // "hcaCrow" is returned.
        Assert.Equal(["hcaCrow"], await new DataTableDataReaderAdapter(new System.Data.DataTable("hcaCrow"), new System.Data.DataTable("hcaDove")).GetTableNames("hcaCr*"));
        await using var connection = await Open("DROP TABLE IF EXISTS hcaKeyed", "CREATE TABLE hcaKeyed (Id INT PRIMARY KEY, Name VARCHAR(9))");

        using (var reader = new MariaDbDataReaderAdapter(connection, false))
        {
            // In SQL LIKE, "_" would match any one character. A false result shows TableExists
            // compares names exactly, not as a pattern.
            Assert.False(await reader.TableExists("hcaKeye_"));
            Assert.True(await reader.TableExists("hcaKeyed"));
            using var rows = await reader.ReadRows("hcaKeyed");
            // PrimaryKeys on the rows reader lists the table's Id key.
            Assert.Equal(["Id"], rows.PrimaryKeys.Select(c => c.ColumnName));
        }

        // Disposing the reader leaves the caller's connection open.
        Assert.Equal(System.Data.ConnectionState.Open, connection.State);
    }
}
