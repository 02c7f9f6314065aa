/*
 * Keeps table and column schemas in memory, one EtlDataTable per table name, so that many threads
 * can read them while writes happen one at a time under a ReaderWriterLockSlim. Public methods
 * take the lock and pass the work to the private Internal helpers, which take no lock and so can
 * run while a write lock is already held. The lock is created without recursion, so calling a
 * public method from inside another public method would throw. A table entry is created on its
 * first column write, and copies do nothing when the source is missing.
 */
#nullable enable

using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Calsafen.ETL.Lib.Database.Schema
{
    public class MemorySchemaTracker : ISchemaTracker
    {
        /// <summary>
        /// Holds the stored table schemas, looked up by table name; a name that is not stored comes
        /// back as null.
        /// </summary>
        private readonly EtlDataTableCollection _schemas;
        /// <summary>
        /// Many readers may hold this lock at once; a writer, or a second upgradeable holder, waits
        /// until the others leave.
        /// </summary>
        private readonly ReaderWriterLockSlim _lock=new();

        public MemorySchemaTracker()
        {
            _schemas = new EtlDataTableCollection();
        }

        public EtlDataTable? GetSchema(string tableName)
        {
            _lock.EnterReadLock();
            try
            {
                return GetTableSchemaInternal(tableName);
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        public EtlDataColumn? GetSchema(string tableName, string columnName)
        {
            _lock.EnterReadLock();
            try
            {
                // This is null when the table is unknown, because the column lookup runs only for
                // a known table.
                return GetTableSchemaInternal(tableName)?.Columns[columnName];
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Replaces a whole table schema: any entry under the same name is removed first, and the
        /// Clone() result is stored instead of the caller's object.
        /// </summary>
        public void SetSchema(EtlDataTable dataTable)
        {
            _lock.EnterWriteLock();
            try
            {
                // Remove existing schema
                if (_schemas.Contains(dataTable.TableName))
                    _schemas.Remove(dataTable.TableName);

                // Add new schema
                _schemas.Add(dataTable.Clone());
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// These three overloads only build an EtlDataColumn, from a CLR type, from database type
        /// text or from a ready type, and hand it to the column overload, which takes the lock.
        /// </summary>
        public void SetSchema(string tableName, string columnName, Type type)
        {
            SetSchema(tableName, new EtlDataColumn(columnName, new EtlColumnDataType(type)));
        }

        public void SetSchema(string tableName, string columnName, string dbType)
        {
            SetSchema(tableName, new EtlDataColumn(columnName, EtlColumnDataType.FromString(dbType)));
        }

        public void SetSchema(string tableName, string columnName, EtlColumnDataType type)
        {
            SetSchema(tableName, new EtlDataColumn(columnName, type));
        }

        public void SetSchema(string tableName, EtlDataColumn dataColumn)
        {
            _lock.EnterWriteLock();
            try
            {
                // Get table schema

                var tableSchema = GetTableSchemaInternal(tableName);
                // Unlike the whole-table overload, this one keeps the table's other columns: an
                // unknown table is first added with no columns.
                if (tableSchema == null)
                {
                    // Table does not exist in schema
                    tableSchema = new EtlDataTable(tableName);
                    _schemas.Add(tableSchema);
                }

                // Get column schema

                var columnSchema = tableSchema.Columns[dataColumn.ColumnName];
                // IndexOf turns the found column into its position, so a replacement keeps the
                // column order; -1 marks a column that must be appended.
                var columnIndex = columnSchema == null ? -1 : tableSchema.Columns.IndexOf(columnSchema);

                if (columnIndex != -1)
                {
                    // Column exists, override it
                    tableSchema.Columns[columnIndex] = dataColumn.Clone();
                }
                else
                {
                    // New column
                    tableSchema.Columns.Add(dataColumn.Clone());
                }
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        public void CopySchema(string sourceTable, string targetTable)
        {
            // The upgradeable read lock lets plain readers continue while the source is looked up.
            // It is upgraded to a write lock only when there is something to copy, so a missing
            // source returns without creating the target.
            _lock.EnterUpgradeableReadLock();
            try
            {
                var sourceTableSchema = GetTableSchemaInternal(sourceTable);
                if (sourceTableSchema == null)
                {
                    return;
                }

                // Each source column is copied under its own name. For example, with source
                // columns Id and Name and target columns Name and Extra, the target ends as Name
                // (replaced in place), Extra, then Id (appended).
                _lock.EnterWriteLock();
                try
                {
                    // Copy columns

                    foreach (var columnName in sourceTableSchema.Columns.Select(c => c.ColumnName))
                    {
                        // Copy same column name to target column name

                        CopySchemaInternal(sourceTable, columnName, targetTable, columnName);
                    }
                }
                finally
                {
                    _lock.ExitWriteLock();
                }
            }
            finally
            {
                _lock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Copies one column under a new name. Nothing changes if the source table or column is
        /// missing, and a missing target table is created.
        /// </summary>
        public void CopySchema(string sourceTable, string sourceColumn, string targetTable, string targetColumn)
        {
            _lock.EnterUpgradeableReadLock();
            try
            {
                // Source table does not exist?

                if (GetTableSchemaInternal(sourceTable) == null)
                {
                    return;
                }

                // Source column does not exist?

                var sourceColumnSchema = GetColumnSchemaInternal(sourceTable, sourceColumn);
                if (sourceColumnSchema == null)
                {
                    return;
                }

                _lock.EnterWriteLock();
                try
                {
                    // Copy column

                    // Target table (if not exists) and column will be created

                    var targetColumnSchema = sourceColumnSchema.Clone(targetColumn);
                    SetSchemaInternal(targetTable, targetColumnSchema);
                }
                finally
                {
                    _lock.ExitWriteLock();
                }
            }
            finally
            {
                _lock.ExitUpgradeableReadLock();
            }
        }

        #region Private

        /// <summary>
        /// Same steps as the public column SetSchema, but without locking, so callers must already
        /// hold the write lock.
        /// </summary>
        private void SetSchemaInternal(string tableName, EtlDataColumn dataColumn)
        {
            // Get table schema

            var tableSchema = GetTableSchemaInternal(tableName);
            if (tableSchema == null)
            {
                // Table does not exist in schema
                tableSchema = new EtlDataTable(tableName);
                _schemas.Add(tableSchema);
            }

            // Get column schema

            var columnSchema = tableSchema.Columns[dataColumn.ColumnName];
            var columnIndex = columnSchema == null ? -1 : tableSchema.Columns.IndexOf(columnSchema);

            if (columnIndex != -1)
            {
                // Column exists, override it
                tableSchema.Columns[columnIndex] = dataColumn.Clone();
            }
            else
            {
                // New column
                tableSchema.Columns.Add(dataColumn.Clone());
            }
        }

        private EtlDataColumn? GetColumnSchemaInternal(string tableName, string columnName)
        {
            var tableSchema = GetTableSchemaInternal(tableName);
            return tableSchema?.Columns[columnName];
        }

        private EtlDataTable? GetTableSchemaInternal(string tableName)
        {
            return _schemas[tableName];
        }

        /// <summary>
        /// Lockless twin of the four-argument CopySchema, used by the whole-table CopySchema while
        /// it holds the write lock.
        /// </summary>
        private void CopySchemaInternal(string sourceTable, string sourceColumn, string targetTable, string targetColumn)
        {
            // Source table does not exist?

            if (GetTableSchemaInternal(sourceTable) == null)
            {
                return;
            }

            // Source column does not exist?

            var sourceColumnSchema = GetColumnSchemaInternal(sourceTable, sourceColumn);
            if (sourceColumnSchema == null)
            {
                return;
            }

            // Copy column

            // Target table (if not exists) and column will be created

            var targetColumnSchema = sourceColumnSchema.Clone(targetColumn);
            SetSchemaInternal(targetTable, targetColumnSchema);
        }

        #endregion Private
    }
}
