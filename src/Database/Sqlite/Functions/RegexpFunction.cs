/*
 * Registers a deterministic two-argument SQLite function that reports whether text matches a
 * regular expression. The pattern is the first argument and the tested text the second. A null
 * text is matched as empty; any other argument count throws NotSupportedException.
 */
using Microsoft.Data.Sqlite;
using Calsafen.ETL.Lib.Types;
using System.Data;
using System.Text.RegularExpressions;

namespace Calsafen.ETL.Lib.Database.Sqlite.Functions;

public class RegexpFunction : SqliteFunction
{
    private readonly EtlColumnDataType _returnedType;

    public override string Name => "<unreadable>";

    public override EtlColumnDataType ReturnedType => _returnedType;

    public override void Register(SqliteConnection connection)
    {
        connection.CreateFunction<bool>(Name, new Func<object[], bool>(IsMatch), isDeterministic: true);
    }

    private bool IsMatch(object[] a)
    {
        if (a.Length != 2)
        {
            throw new NotSupportedException(Name + "<unreadable>");
        }

        // The static Regex.IsMatch keeps a cache of recently used patterns, so repeating a pattern
        // across rows avoids parsing it each time.
        return Regex.IsMatch(EtlTypeConverter.ToString(a[1]) ?? string.Empty, EtlTypeConverter.ToString(a[0]));
    }

    public RegexpFunction()
    {
        _returnedType = new EtlColumnDataType(DbType.Boolean);
    }
}
