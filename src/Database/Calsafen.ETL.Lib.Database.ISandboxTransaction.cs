/*
 * Declares a transaction that commits and rolls back synchronously or asynchronously and is
 * disposable both ways. It also carries a static helper that renders an EtlDataTable as CREATE
 * TABLE text through a Syntax.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Calsafen.ETL.Lib.Database
{
    public interface ISandboxTransaction : IDisposable, IAsyncDisposable
    {
        public Task CommitAsync(CancellationToken cancellationToken = default);

        public Task RollbackAsync(CancellationToken cancellationToken = default);

        public void Commit();

        public void Rollback();

        /// <summary>
        /// The CREATE TABLE statement of <paramref name="table"/>'s columns and primary key.
        /// </summary>
        public static string CreateTableStatement(Syntax syntax, Definition.DataTable.EtlDataTable table)
        {
            // Each column renders as its escaped name, a space and the Syntax type for its data
            // type. NOT NULL is appended only when the column is not nullable.
            var columns = table.Columns.Select(c => syntax.GetEscapedName(c.ColumnName) + " " + syntax.GetColumnType(c.DataType) + (c.IsNullable ? "" : " NOT NULL"));
            var primaryKey = table.PrimaryKeys is { } keys
                ? new[] { "PRIMARY KEY (" + string.Join(", ", keys.Select(k => syntax.GetEscapedName(k.ColumnName))) + ")" }
                : Array.Empty<string>();
            // Column entries come first and the key clause last; a null PrimaryKeys adds no
            // clause. For example, non-nullable Id and nullable Name keyed on Id yield CREATE
            // TABLE T (Id type NOT NULL, Name type, PRIMARY KEY (Id)), with all names escaped.
            return $"CREATE TABLE {syntax.GetEscapedName(table.TableName)} ({string.Join(", ", columns.Concat(primaryKey))})";
        }
    }
}
