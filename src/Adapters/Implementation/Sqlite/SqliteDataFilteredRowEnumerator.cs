/*
 * Reads a SQLite table's rows through the base row enumerator, while caller-set predicates can
 * skip whole tables and drop columns. PreProcess consults the table predicate before any base
 * work, and EnumerateColumns filters the base column list lazily. A null predicate falls back to
 * the naming-convention defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.Sqlite;
using Calsafen.ETL.Lib.Definition.DataTable;

namespace Calsafen.ETL.Lib.Adapters.Implementation.Sqlite;

public class SqliteDataFilteredRowEnumerator : SqliteDataRowEnumerator
{
    private readonly string _tableName;
    private readonly INamingConventions _namingConventions;

    public SqliteDataFilteredRowEnumerator(string tableName, SqliteManager manager, ISchemaTracker schemaTracker,
        INamingConventions namingConventions) : base(tableName, manager, schemaTracker)
    {
        _tableName = tableName;
        _namingConventions = namingConventions;

        // Set default values
        IncludeTablePredicate = DefaultIncludeTable;
        IncludeColumnPredicate = DefaultIncludeColumn;
    }

    /// <summary>
    /// Returning false skips the table without running the base PreProcess. The predicate is read
    /// at call time, so it must be set before this runs.
    /// </summary>
    public override async Task<bool> PreProcess(CancellationToken cancellationToken = default)
    {
        // Check if the tbl should in fact be included
        if ((IncludeTablePredicate ?? DefaultIncludeTable).Invoke(_tableName) == false)
            return false;

        return await base.PreProcess(cancellationToken);
    }


    protected override IEnumerable<EtlDataColumn> EnumerateColumns()
    {
        // The predicate is captured once when enumeration starts, so replacing it partway through
        // does not change the filter already in use.
        var includeColumnPredicate = IncludeColumnPredicate ?? DefaultIncludeColumn;

        foreach (var c in base.EnumerateColumns().Where(column => includeColumnPredicate.Invoke(column.ColumnName)))
        {
            yield return c;
        }
    }

    public Predicate<string> IncludeTablePredicate { get; set; }
    public Predicate<string> IncludeColumnPredicate { get; set; }

    private bool DefaultIncludeTable(string a)
    {
        if (a?.StartsWith(_namingConventions.TempTablePrefix, StringComparison.OrdinalIgnoreCase) == true)
            return false;

        // The match includes the trailing dot, so only names shaped as prefix, dot, rest are
        // excluded, ignoring case. A null name falls through and is included.
        if (a?.StartsWith(_namingConventions.OutputPrefix + '.', StringComparison.OrdinalIgnoreCase) == true)
            return false;

        return true;
    }

    private bool DefaultIncludeColumn(string a)
    {
        if (a?.StartsWith(_namingConventions.TempColumnPrefix, StringComparison.OrdinalIgnoreCase) == true)
            return false;

        // The row id that views carry for the steps reading them never reaches a target.
        if (string.Equals(a, Constants.RowIdName, StringComparison.OrdinalIgnoreCase))
            return false;

        // This is a prefix test, so any column whose name merely begins with the identity column
        // name is dropped too.
        if (a?.StartsWith(Constants.IDENTITY_COLUMN_NAME, StringComparison.OrdinalIgnoreCase) == true)
            return false;

        return true;
    }
}
