/*
 * Wraps a DbCommand and its DbDataReader as a row enumerator. The constructor settles one column
 * per distinct result name, preferring the provider's schema type over the CLR field type, and
 * ReadAsync then fills a new row per record, converting each value to its column's type. Dispose
 * disposes the reader and then the command.
 */
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Types;

namespace Calsafen.ETL.Lib.Adapters.Implementation.Generic;

/// <summary>
///     Row enumerator for <see cref="DbDataReader" />.
/// </summary>
public class DatabaseRowReaderEnumerator : IDataRowEnumerator, IDisposable
{
    /// <summary>
    /// Starts signalled so the first ReadAsync passes, and lets only one ReadAsync at a time
    /// advance the reader and fill CurrentRow.
    /// </summary>
    private readonly AutoResetEvent _mLockSyncObject;
    private readonly DbCommand     _mCommand;
    private readonly DbDataReader  _mReader;
    private readonly EtlDataTable  _mDataTable;

    public DatabaseRowReaderEnumerator(DbCommand command, DbDataReader reader)
    {
        _mLockSyncObject = new AutoResetEvent(true);
        _mCommand        = command;
        _mReader         = reader;

        // Schema entries below are grouped by name ignoring case, keeping the first of each; when
        // ColumnSize is present the size is appended to the type text, so nvarchar with size 50
        // gives nvarchar(50).
        _mDataTable =
            new EtlDataTable($"Query of ", 
                StringComparison.OrdinalIgnoreCase);

        // according the documentation, the Metadata may not return the
        // ColumnSize or DataTypeName (such as nvarhar, varchar, datetime etc,
        // depending on the provider used maybe also returning nothing

        var columnFromMeta = reader.GetColumnSchema()
            .GroupBy(d => d.ColumnName, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToDictionary(d => d.ColumnName,
                d => d.ColumnSize.HasValue
                    ? new EtlDataColumn(d.ColumnName,
                        EtlColumnDataType.FromString(d.DataTypeName + $"({d.ColumnSize.Value}{")"}"))
                    : new EtlDataColumn(d.ColumnName, EtlColumnDataType.FromString(d.DataTypeName)),
                StringComparer.OrdinalIgnoreCase);

        // Each field starts with its CLR type, takes the schema type when one exists for its name,
        // and is added only once, so the first of two same-named fields fixes the column.
        for (int i = 0; i < reader.FieldCount; i++)
        {
            var column = new EtlDataColumn(reader.GetName(i), new EtlColumnDataType(reader.GetFieldType(i)));
            if (columnFromMeta.ContainsKey(column.ColumnName))
                column.DataType = columnFromMeta[column.ColumnName].DataType;
            if (!_mDataTable.Columns.Contains(column.ColumnName))
                _mDataTable.Columns.Add(column);
        }

        Columns = _mDataTable.Columns;
        PrimaryKeys = new EtlDataColumnCollection(_mDataTable);

        PrimaryKeys.AddRange(from c in _mDataTable.Columns
            where c.IsPrimaryKey == true
            select c);
    }

    public EtlDataColumnCollection PrimaryKeys { get; private set; }

    public async Task<bool> ReadAsync(CancellationToken cancellationToken = default)
    {
        // WaitOne without a timeout blocks the calling thread, not just the task, until the
        // previous call sets the event in finally.
        bool mustRelease = _mLockSyncObject.WaitOne();
        try
        {
            bool returnValue = await _mReader.ReadAsync(cancellationToken).ConfigureAwait(false);

            if (returnValue)
            {
                CurrentRow = _mDataTable.NewRow();

                for (int i = 0; i < _mReader.FieldCount; i++)
                {
                    string columnName  = _mReader.GetName(i);
                    object itemContent = _mReader.GetValue(i);

                    // DBNull becomes null before conversion to the column type.
                    if (itemContent == DBNull.Value) itemContent = null;

                    // Columns are looked up by name, so same-named fields all convert to the type
                    // of the single column kept for that name.
                    CurrentRow[columnName] = EtlTypeConverter.ChangeType(itemContent, Columns[columnName].DataType);
                }
            }
            else
            {
                CurrentRow = null;
            }

            return returnValue;
        }
        finally
        {
            if (mustRelease) _mLockSyncObject.Set();
        }
    }

    public EtlDataColumnCollection Columns { get; private set; }

    public EtlDataRow CurrentRow { get; private set; }

    public void Dispose()
    {
        _mReader.Dispose();
        _mCommand.Dispose();
    }
}
