namespace Calsafen.ETL.Lib.Database.SqlServer;

using Microsoft.Data.SqlClient;
using Calsafen.ETL.Lib.Adapters;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Definition;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Etl.Debugging;
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

public partial class SqlServerManager : IDisposable, IDatabaseManager<SqlServerSandboxTransaction, SqlCommand>, IDatabaseManager
{
#if KEPT_OUT // repeat of SqlServerDataRowEnumerator.ReadAsync; its fields exist nowhere
    private partial class EtlDataRowEnumerator : IDataRowEnumerator, IDisposable
    {
        public async ValueTask<bool> MoveNextAsync(CancellationToken cancellationToken)
        {
            var hasRow = await this.reader.ReadAsync(cancellationToken).ConfigureAwait(false);
            // Checked after the await so that no row is built from a reader disposed while the
            // read was pending.
            this.EnsureNotDisposed();
            if (!hasRow)
            {
                // Cleared so that a row from the previous read is not left as current after the
                // end.
                this.CurrentRow = null;
                return false;
            }

            // Vytvoření nového řádku
            this.CurrentRow = this.dataTable.NewRow();

            // Postupné přidávání sloupcu
            for (int i = 0; i < this.reader.FieldCount; i++)
            {
                // Values are assigned by column name, so the data table needs a column named like
                // every reader field.
                this.CurrentRow[this.reader.GetName(i)] = this.reader.GetValue(i);
            }

            return true;
        }
    }
#endif

    public async Task<SqlServerSandboxTransaction> BeginTempTransactionAsync(CancellationToken cancellationToken)
    {
        // Checked before the wait, so a second call on this manager fails at once instead of
        // blocking.
        if (this.currentTransaction != null)
        {
            throw new InvalidOperationException("Sandbox transaction has already begun!");
        }

        // Once the transaction has begun, the semaphore stays taken after return and a second
        // caller waits here. If it cannot begin, the semaphore is given back.
        await this.transactionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var transaction = await this.sqlConnection.BeginTransactionAsync(cancellationToken);
            this.currentTransaction = new SqlServerSandboxTransaction(this, transaction);
        }
        catch
        {
            this.transactionLock.Release();
            throw;
        }

        return this.currentTransaction;
    }

    public async Task RemoveTempColumnsAsync(INamingConventions context, CancellationToken cancellationToken)
    {
        var tables = await this.GetTableNames(cancellationToken).ConfigureAwait(false);
        foreach (var table in tables)
        {
            // Dočasné tabulky přeskočit
            if (table.StartsWith(context.TempTablePrefix, false, CultureInfo.InvariantCulture))
            {
                continue;
            }

            // The column list is read once per table and then filtered in memory by the temporary
            // prefix.
            var columns = await this.GetColumnNames(table, cancellationToken).ConfigureAwait(false);

            // Z nalezených sloupců vybrat dočasné sloupce
            var toRemove = columns.Where(c => c.StartsWith(context.TempColumnPrefix, false, CultureInfo.InvariantCulture)).ToArray();

            // Pokud není nic k odebrání, pokračovat
            if (!toRemove.Any())
            {
                continue;
            }

            // Nalezené sloupce odebrat
            await this.RemoveColumns(table, toRemove, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<bool> IsNullableAsync(string tableName, string columnName)
    {
        await using var command = this.CreateCommand();
        // Both names are embedded as escaped string literals. The filter has no schema, so the
        // first row returned decides the result.
        command.CommandText = $"SELECT IS_NULLABLE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_Name = {this.Syntax.GetEscapedString(tableName)} AND COLUMN_Name = {this.Syntax.GetEscapedString(columnName)}";
        if (this.attachedDebugger != null)
        {
            await this.attachedDebugger.Log("Executing\r\n" + command.CommandText.Replace("\r", "\\r"), Importance.Trace).ConfigureAwait(false);
        }

        await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);

        var hasRow = await reader.ReadAsync().ConfigureAwait(false); // Přečtení jediné očekávané hodnoty
        // No matching row means the column was not found, and that yields false. A NULL in
        // IS_NULLABLE counts as nullable, and "YES" is compared case-insensitively.
        return hasRow && (reader.IsDBNull(0) || reader.GetString(0).ToUpper(CultureInfo.InvariantCulture) == "YES");
    }
}
