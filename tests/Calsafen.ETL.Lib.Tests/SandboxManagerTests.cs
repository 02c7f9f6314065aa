/*
 * Exercises SqliteManager on an in-memory SQLite connection opened by the test. The first test
 * inserts dictionary rows through a transaction that the first insert returns and the second
 * reuses, then reads them back row by row. The second test checks that column defaults come back
 * in their written form and that table names match a prefix wildcard. It also checks that primary
 * keys are known once a read has begun, and that CreateTable builds SQLite DDL from a reader
 * describing columns.
 */
using Calsafen.ETL.Lib.Database.Sqlite;
using Microsoft.Data.Sqlite;

namespace Calsafen.ETL.Lib.Tests;

/// <summary>
/// The SQLite sandbox manager, on an in-memory database.
/// </summary>
public class SandboxManagerTests
{
    [Fact]
    public async Task A_dictionary_row_is_inserted_as_one_row()
    {
        await using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        var manager = SqliteManager.From(connection);
        await manager.ExecuteNonQueryAsync("CREATE TABLE T (A, B)");

        // Passing a null transaction makes InsertRow start one and return it. The second insert
        // joins it, and nothing is read until the commit.
        var transaction = await manager.InsertRow("T", new Dictionary<string, object> { ["A"] = 1L, ["B"] = "x" }, null);
        await manager.InsertRow("T", new Dictionary<string, object> { ["A"] = 2L, ["B"] = "y" }, transaction);
        await transaction.CommitAsync();

        var rows = await manager.SelectRows("SELECT A, B FROM T ORDER BY A");
        var read = new List<string>();
        while (await rows.ReadAsync()) read.Add($"{rows.CurrentRow!["A"]}{rows.CurrentRow["B"]}");
        Assert.Equal(["1x", "2y"], read);
    }

    [Fact]
    public async Task The_schema_is_read_and_copied_as_written()
    {
        await using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        var manager = SqliteManager.From(connection);
        await manager.ExecuteNonQueryAsync("CREATE TABLE Orders (Id INTEGER PRIMARY KEY, Qty INT DEFAULT 5 NOT NULL, At TEXT DEFAULT (datetime('now')), Note TEXT DEFAULT 'a b'); CREATE TABLE OrderLines (x); CREATE TABLE Other (x)");
        await manager.ExecuteNonQueryAsync("INSERT INTO Orders (Id) VALUES (1)");

        // Defaults come back as written in the CREATE TABLE text, keeping the parentheses around
        // the expression and the quotes around the string.
        Assert.Equal(new[] { "5", "(datetime('now'))", "'a b'" }, new[] { await manager.GetColumnDefaultValue("Orders", "Qty"), await manager.GetColumnDefaultValue("Orders", "At"), await manager.GetColumnDefaultValue("Orders", "Note") });
        // Only tables starting with "Order" match, so Other is left out. The expected order puts
        // OrderLines before Orders.
        Assert.Equal(["OrderLines", "Orders"], await manager.GetTableNames("Order*"));
        var rows = await manager.SelectRows("SELECT Id, Qty FROM Orders");
        Assert.True(await rows.ReadAsync());
        // The primary key columns are read from the result after the first row is read.
        Assert.Equal(["Id"], rows.PrimaryKeys!.Select(c => c.ColumnName));
        rows.Dispose();

        await using (var info = connection.CreateCommand())
        {
            // Each row describes one column by ordinal, name, source type and a flag. The expected
            // DDL shows bigint becoming INTEGER, nvarchar(10) becoming TEXT, and the flag of 1
            // adding NOT NULL.
            info.CommandText = "SELECT 0, 'Id', 'bigint', 1 UNION ALL SELECT 1, 'Name', 'nvarchar(10)', 0";
            await using var columns = await info.ExecuteReaderAsync();
            await manager.CreateTable("Copy", columns);
        }

        // sqlite_master holds the CREATE statement as SQLite stored it, so quoting and spacing are
        // part of the check.
        Assert.Equal("CREATE TABLE \"Copy\" (\"Id\" INTEGER NOT NULL, \"Name\" TEXT)", await manager.ExecuteScalarAsync<string>("SELECT sql FROM sqlite_master WHERE name = 'Copy'"));
    }
}
