/*
 * Checks whether a named user table exists by running a single-row OBJECT_ID query on a command
 * from CreateCommand and reading its result.
 */
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace Calsafen.ETL.Lib.Database.SqlServer;

public partial class SqlServerManager : IDatabaseManager<SqlServerSandboxTransaction, SqlCommand>
{
    private async Task<bool> TableExistsAsync(string tableName)
    {
        await using SqlCommand command = CreateCommand();
        // Type 'U' limits the match to user tables, and the IF/ELSE makes the query return 1 or 0
        // instead of no rows.
        command.CommandText = "IF OBJECT_ID(" + Syntax.SqlServer.GetEscapedString(tableName) + ", 'U') IS NOT NULL SELECT 1 ELSE SELECT 0";
        await using SqlDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        // An empty result makes ReadAsync return false, so the method yields false.
        return await reader.ReadAsync().ConfigureAwait(false) && reader.GetInt32(0) == 1;
    }
}
