/*
 * Copies every column of a source into a newly created table, replacing NULLs in a chosen set of
 * columns with type-dependent placeholder values, and later removes that table again.
 * InitializeAsync must run first: it reads the column names, builds a SELECT that wraps each
 * guarded column in a CASE, creates the table and only then sets Name. RestoreAsync runs one
 * statement per guarded column and then drops the table if it still exists. Both dispose paths
 * drop the table too, ignoring errors from the removal.
 */
using Calsafen.ETL.Lib.Database;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Database.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Calsafen.ETL.Lib.SingleSteps;

class TemporaryViewWrapper : IDisposable, IAsyncDisposable
{
    readonly IDatabaseManager db;
    readonly string originalCte;
    readonly string columnSource;
    readonly ICollection<string> columnsToGuard;
    readonly ISchemaTracker schemaTracker;
    readonly Func<string, ISqlToken>? nullValueAlternative;

    public TemporaryViewWrapper(IDatabaseManager db, string cte, string columnSource, ICollection<string> columnsToGuard, ISchemaTracker schemaTracker, Func<string, ISqlToken>? nullValueAlternative = null)
    {
        this.db = db;
        this.originalCte = cte;
        this.columnSource = columnSource;
        this.columnsToGuard = columnsToGuard;
        this.schemaTracker = schemaTracker;
        this.nullValueAlternative = nullValueAlternative;
    }

    public string Name { get; private set; } = null!; // Bude setnuto
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // The name is "zOut_" plus the first ten hex digits of a hyphen-free GUID, for example
        // "zOut_3f2a9c1b7e".
        var name = "zOut_" + Guid.NewGuid().ToString("N").Substring(0, 10);
        var select = new SqlSelect();
        select.WithFrom(originalCte);

        var columns = await db.GetColumnNames(originalCte, cancellationToken);
        foreach (var c in columns)
        {
            // Matching ignores case, so a guarded "amount" also covers a column reported as
            // "Amount".
            if(columnsToGuard.Contains(c, StringComparer.OrdinalIgnoreCase))
            {
                var nullValue = GetDefaultValue(c);

                // Builds CASE WHEN c IS NULL THEN placeholder ELSE c END AS c, which keeps the
                // column name unchanged in the new table.
                var CASESTMT = new SqlCase().Add(new SqlWhen(SqlOperands.IsNull(c), nullValue))
                    .AddDefault(new SqlColumn(c))
                    .As(c);
                select.WithColumn(CASESTMT);
            }
            else
            {
                select.WithColumn(new SqlColumn(c));
            }
        }

        await db.CreateTable(name, select.ToString(db.Syntax)).ConfigureAwait(false);
        // Name is assigned only after CreateTable finishes, so a failed creation leaves it unset.
        this.Name = name;
    }

    public async Task RestoreAsync(CancellationToken cancellationToken = default)
    {
        foreach (var c in columnsToGuard)
        {
            // RestoreAsync computes the same placeholder as InitializeAsync for each column, so
            // both methods work with one value per column.
            var nullValue = GetDefaultValue(c);
            var sql = string.Concat(new string[]
            {
                "",
                db.Syntax.GetEscapedName(columnSource),
                "",
                db.Syntax.GetEscapedName(c),
                "",
                db.Syntax.GetEscapedName(c),
                "",
                nullValue.ToString(db.Syntax)
            });
            await db.ExecuteNonQueryAsync(sql, cancellationToken).ConfigureAwait(false);
        }

        // Checking first means that a table already removed, for example by disposal, is not
        // dropped a second time.
        if (await db.TableExists(Name).ConfigureAwait(false))
        {
            await db.RemoveObject(Name, cancellationToken).ConfigureAwait(false);
        }
    }

    private static bool IsS64LikeType(Type t)
    {
        var tc = Type.GetTypeCode(t);
        return tc == TypeCode.Byte || tc == TypeCode.SByte || tc == TypeCode.Int16 ||
               tc == TypeCode.Int32 || tc == TypeCode.Int64 || tc == TypeCode.UInt16 ||
               tc == TypeCode.UInt32 || tc == TypeCode.UInt64 || tc == TypeCode.Single ||
               tc == TypeCode.Double || tc == TypeCode.Decimal;
    }

    private ISqlToken GetDefaultValue(string colName)
    {
        var sourceSchema = schemaTracker.GetSchema(columnSource);
        var cteSchema = schemaTracker.GetSchema(originalCte);

        // The columnSource schema wins over the originalCte schema, and a column found in neither
        // is treated as string, which is not numeric.
        var tt = sourceSchema?.Columns[colName]?.DataType.Type
            ?? cteSchema?.Columns[colName]?.DataType.Type
            ?? typeof(string);

        // For an int column with no alternative, the placeholder is decimal.MinValue.
        if(IsS64LikeType(tt))
        {
            return nullValueAlternative?.Invoke(colName) ?? new SqlValue(decimal.MinValue);
        }

        // For a non-numeric column a non-null alternative wins. Otherwise DateTime columns get
        // DateTime.MinValue and every other column gets SqlMethods.Char(7).
        ISqlToken? token = nullValueAlternative is { } alt
            ? alt(colName)
            : null;

        if (token is not null)
            return token;

        var col = schemaTracker.GetSchema(originalCte, colName);
        if (col is not null && col.DataType.Type == typeof(DateTime))
        {
            return new SqlValue(DateTime.MinValue);
        }

        return SqlMethods.Char(7);
    }
    /// <summary>
    /// Let the cappo drop into abbyss...
    /// </summary>
    void IDisposable.Dispose()
    {
        // This blocks on the async calls. Only the removal sits inside the try block, so an
        // exception from TableExists still propagates.
        if(db.TableExists(Name).GetAwaiter().GetResult())
        {
            /// Bezvyjimečný obal pro zajištění, že jsou instance bezpečně jednorázové.
            try
            {
                db.RemoveObject(Name, default).GetAwaiter().GetResult();
            }
            catch 
            {
            }
        }
    }
    /// <summary>
    /// Let the cappo drop into abbyss...
    /// </summary>
    async ValueTask IAsyncDisposable.DisposeAsync()
    {
        if(await db.TableExists(Name).ConfigureAwait(false))
        {
            /// Bezvyjimečný obal pro zajištění, že jsou instance bezpečně jednorázové.
            try
            {
                await db.RemoveObject(Name, default).ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }
}
