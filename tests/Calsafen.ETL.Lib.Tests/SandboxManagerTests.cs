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

        var transaction = await manager.InsertRow("T", new Dictionary<string, object> { ["A"] = 1L, ["B"] = "x" }, null);
        await manager.InsertRow("T", new Dictionary<string, object> { ["A"] = 2L, ["B"] = "y" }, transaction);
        await transaction.CommitAsync();

        var rows = await manager.SelectRows("SELECT A, B FROM T ORDER BY A");
        var read = new List<string>();
        while (await rows.ReadAsync()) read.Add($"{rows.CurrentRow!["A"]}{rows.CurrentRow["B"]}");
        Assert.Equal(["1x", "2y"], read);
    }
}
