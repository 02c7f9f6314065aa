using System.Data;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Calsafen.ETL.Lib.Adapters.Implementation.DataTable;

/// <summary>
/// Create a table reader on basis of <see cref="System.Data.DataTable" />
/// </summary>
public class DataTableDataReaderAdapter: IDataReaderAdapter
{
    private readonly IDictionary<string, System.Data.DataTable> _mTables;
        
    /// <summary>
    /// Initialize a new Adapter on basis of <see cref="System.Data.DataTable" />
    /// </summary>
    /// <param name="dataTables"><see cref="System.Data.DataTable" />s to use</param>
    public DataTableDataReaderAdapter(params System.Data.DataTable[] dataTables)
        : this((IEnumerable<System.Data.DataTable>) dataTables)
    {
    }

    /// <summary>
    /// Initialize a new Adapter on basis of <see cref="System.Data.DataTable" />
    /// </summary>
    /// <param name="dataTables"><see cref="System.Data.DataTable" />s to use</param>
    public DataTableDataReaderAdapter(IEnumerable<System.Data.DataTable> dataTables)
    {
        // Table names are matched ignoring case, so "Orders" and "ORDERS" refer to one entry.
        _mTables = new Dictionary<string, System.Data.DataTable>(StringComparer.OrdinalIgnoreCase);

        foreach (var table in dataTables)
        {
            Insert(table);
        }
    }

    /// <summary>
    /// Insert a new <see cref="System.Data.DataTable" /> to adapter dictionary
    /// </summary>
    /// <param name="dataTable">The <see cref="System.Data.DataTable" /> to insert</param>
    public void Insert(System.Data.DataTable dataTable)
    {
        // A table whose name is already present replaces the earlier one instead of throwing.
        _mTables[dataTable.TableName] = dataTable;
    }
    public Task<string[]> GetTableNames(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(_mTables.Keys.ToArray());
    }

    public async Task<string[]> GetTableNames(string wildcard, CancellationToken cancellationToken = default)
    {
        string[] allTableNames = await GetTableNames(cancellationToken).ConfigureAwait(false);
        // Each piece between asterisks is escaped and joined with "|", so "ab*cd" becomes "ab|cd"
        // and matches any name containing "ab" or "cd" anywhere; it is not anchored and does not
        // require both pieces in order.
        var expression = string.Join("|", wildcard.Split("*", StringSplitOptions.RemoveEmptyEntries).Select(Regex.Escape));
        string[] tableNames = allTableNames
            .Where(s => Regex.IsMatch(s, expression, RegexOptions.IgnoreCase))
            .ToArray();

        return tableNames;
    }

    public Task<bool> TableExists(string tableName, CancellationToken cancellationToken = default)
    {
        // Same result as a lookup in the case-insensitive dictionary, done here by scanning the
        // keys.
        return Task.FromResult(_mTables.Keys.Any(t => t.Equals(tableName, StringComparison.OrdinalIgnoreCase)));
    }

    public Task<IDataRowEnumerator> ReadRows(
        string tableName,
        CancellationToken cancellationToken = default)
    {
        // An unknown name throws KeyNotFoundException from the dictionary.
        return Task.FromResult((IDataRowEnumerator)new DataTableRowEnumerator(_mTables[tableName]));
    }

    public Task<IDataRowEnumerator>
        ReadRows(string tableName, int maxNumberRows, CancellationToken cancellationToken = default)
    {
        // A limit of zero or below is passed through and means no limit in DataTableRowEnumerator.
        return Task.FromResult((IDataRowEnumerator)new DataTableRowEnumerator(_mTables[tableName], maxNumberRows));
    }
}
