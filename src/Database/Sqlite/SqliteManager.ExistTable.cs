/*
 * Reports whether a table with the given name exists by counting sqlite_master rows whose type is
 * table and whose tbl_name equals the name, then reading that count back.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Calsafen.ETL.Lib.Database.Sql;

namespace Calsafen.ETL.Lib.Database.Sqlite;

public partial class SqliteManager : IDisposable, IDatabaseManager<SqliteSandboxTransaction, SqliteCommand>, IDatabaseManager
{
    public async Task<bool> ExistTableAsync(string tableName)
    {
        await using var cmd = CreateCommand();

        var queryBuilder =  new SqlSelect();
        queryBuilder.SelectColumns.Add(SqlMethods.Count().As("CNT"));
        queryBuilder.From = new SqlRaw("sqlite_master");
        queryBuilder.Conditions.Add(SqlOperands.Equals("type", "table"));
        queryBuilder.Conditions.Add(SqlOperands.Equals("tbl_name", tableName));
        cmd.CommandText = queryBuilder.ToString(Syntax);

        await using SqliteDataReader rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        // If no row is read the result is false; otherwise a count of 1 for a present table gives
        // true and a count of 0 gives false.
        return await rdr.ReadAsync().ConfigureAwait(false) && rdr.GetInt32("CNT") != 0;
    }
}
