/*
 * Declares the database contract the ETL works through. It covers raw scalar and non-query SQL,
 * creation of tables and views, and copying, renaming and column removal. It also covers row
 * insertion, counting and existence checks, with ISandboxTransaction as the transaction type. The
 * generic variant re-declares the command- and transaction-bearing members with TTransaction and
 * TCommand in place of the base types. An implementation can then expose its provider's own
 * classes to typed callers while still serving callers of the base interface.
 */
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Calsafen.ETL.Lib.Adapters;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Definition.Sql;
using Calsafen.ETL.Lib.Definition.Steps;

namespace Calsafen.ETL.Lib.Database
{
    public interface IDatabaseManager
    {
        public Syntax Syntax { get; }

        public Task InsertInto(string tableName, IReadOnlyList<string> columns, string sqlStatement);

        public Task<T> ExecuteScalarAsync<T>(string query, CancellationToken cancellationToken = default);

        public Task ExecuteNonQueryAsync(string query, CancellationToken cancellationToken = default);

        public Task Cleanup(INamingConventions context, CancellationToken cancellationToken = default);

        public Task EnsureRowId(string tableName);

        public Task<ISandboxTransaction> BeginTransaction(CancellationToken cancellationToken = default);

        public Task RemoveObject(string tableOrViewName, CancellationToken cancellationToken = default);

        public Task RenameTable(string tableName, string newName, CancellationToken cancellationToken = default);

        public Task<string[]> GetPrimaryKeys(string tableName, CancellationToken cancellationToken = default);

        public Task<string[]> GetColumnNames(string tableName, CancellationToken cancellationToken = default);

        public Task<string[]> GetTableNames(CancellationToken cancellationToken = default);

        public Task<string[]> GetTableNames(string wildcard, CancellationToken cancellationToken = default);

        /// <summary>
        /// Every argument after the target name is optional: whereFilter, columns and orderBy
        /// default to null, orderDescending to false and take to -1. A call naming only source and
        /// target leaves all of them at these values.
        /// </summary>
        public Task CopyTable(
            string sourceTable,
            string to,
            string whereFilter = null,
            string[] columns = null,
            string[] orderBy = null,
            bool orderDescending = false,
            int take = -1,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// The command and the transaction passed in come back in the result tuple, so a loop over
        /// rows can hand the returned pair to the next call.
        /// </summary>
        public Task<(IDbCommand Command, ISandboxTransaction Transaction)> InsertRow(
            EtlDataTable table,
            EtlDataRow data,
            IDbCommand command,
            ISandboxTransaction transaction,
            CancellationToken cancellationToken = default);

        public Task<ISandboxTransaction> InsertRow(
            string targetTableName,
            IReadOnlyDictionary<string, object> row,
            ISandboxTransaction transaction,
            CancellationToken cancellationToken = default);

        public Task<EtlDataTable> CreateTable(string tableName,
            IDataRowEnumerator rowEnumerator,
            CancellationToken cancellationToken = default);

        public Task CreateTable(string tableName,
            string sqlStatement);

        public Task CreateView(string viewName,
            string sqlStatement);

        public Task CreateTable(EtlDataTable dataTable,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// The transaction parameter defaults to null, and the result is an ISandboxTransaction
        /// whether or not one was passed in.
        /// </summary>
        public Task<ISandboxTransaction> CreateTable(EtlDataTable dataTable,
            ISandboxTransaction transaction = default,
            CancellationToken cancellationToken = default);

        public IDbCommand CreateCommand();

        public Task RemoveColumns(string tableName,
            IEnumerable<string> removedColumns,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// The interface does not inherit IDisposable or IAsyncDisposable; both disposal methods
        /// are declared as its own members.
        /// </summary>
        public void Dispose();

        public ValueTask DisposeAsync();

        public Task<IDataRowEnumerator> SelectRows(string query, CancellationToken cancellationToken = default);

        public Task<long> CountRows(string tableName);

        /// <summary>
        /// Unlike the one-argument overload, this overload lets the caller state through
        /// throwIfMissing how an absent table is treated.
        /// </summary>
        public Task<long> CountRows(string tableName, bool throwIfMissing);

        public Task<bool> ObjectExists(string tableName);

        public Task<bool> TableExists(string tableName);

        public Task<bool> ColumnExists(string tableName, string columnName);

        public Task<bool> ViewExists(string tableName);
    }

    public interface IDatabaseManager<TTransaction, TCommand> : IDatabaseManager
        where TTransaction : ISandboxTransaction
        where TCommand : IDbCommand
    {
        /// <summary>
        /// This method differs from the base BeginTransaction only in return type, and C# allows no
        /// two class methods to differ only by return type. An implementing class must therefore
        /// implement at least one of the two explicitly; the same holds for CreateCommand.
        /// </summary>
        public new Task<TTransaction> BeginTransaction(CancellationToken cancellationToken = default);

        public new Task<(TCommand Command, TTransaction Transaction)> InsertRow(EtlDataTable table,
            EtlDataRow data,
            TCommand command,
            TTransaction transaction,
            CancellationToken cancellationToken = default);

        public new Task<TTransaction> InsertRow(
            string targetTableName,
            IReadOnlyDictionary<string, object> row,
            TTransaction transaction,
            CancellationToken cancellationToken = default);

        public new Task<TTransaction> CreateTable(
            EtlDataTable dataTable,
            TTransaction transaction = default,
            CancellationToken cancellationToken = default);

        public new TCommand CreateCommand();
    }
}
