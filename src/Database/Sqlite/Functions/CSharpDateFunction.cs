/*
 * Registers a deterministic SQLite scalar function that turns its first argument into a nullable
 * DateTime, parsed with the invariant culture. With one argument it tries one fixed exact format
 * and then general parsing. Any further arguments are taken as exact formats to try instead. Text
 * that cannot be parsed raises ArgumentException.
 */
using Microsoft.Data.Sqlite;
using Calsafen.ETL.Lib.Types;
using System.Data;
using System.Globalization;

namespace Calsafen.ETL.Lib.Database.Sqlite.Functions;

public class CSharpDateFunction : SqliteFunction
{
    private readonly EtlColumnDataType _returnedType;

    public override string Name => "<unreadable>";

    public override EtlColumnDataType ReturnedType => _returnedType;

    public override void Register(SqliteConnection connection)
    {
        connection.CreateFunction<DateTime?>(Name, new Func<object[], DateTime?>(ParseDate), isDeterministic: true);
    }

    private DateTime? ParseDate(object[] a)
    {
        if (a.Length == 0)
        {
            throw new NotSupportedException(Name + "<unreadable>");
        }

        // A null first argument becomes empty text, so it returns null, as does the fixed text
        // compared next.
        string value = a[0]?.ToString() ?? string.Empty;
        if (value == "<unreadable>" || string.IsNullOrEmpty(value))
        {
            return null;
        }

        // Each argument after the value is a format, e.g. four arguments give three formats;
        // lengths 0 and 1 leave null and take the single-argument path.
        string[]? array = a.Length switch
        {
            0 => null,
            1 => null,
            2 => new string[1] { a[1]?.ToString() },
            3 => new string[2] { a[1]?.ToString(), a[2]?.ToString() },
            4 => new string[3] { a[1]?.ToString(), a[2]?.ToString(), a[3]?.ToString() },
            _ => a.Skip(1).Select((object s) => s.ToString()).ToArray(),
        };
        DateTime result;
        if (array == null)
        {
            if (DateTime.TryParseExact(value, "<unreadable>", CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            {
                return result;
            }

            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            {
                return result;
            }

            throw new ArgumentException("<unreadable>" + value + "<unreadable>");
        }

        // With an array of formats, the value is accepted if it exactly matches any one of them.
        if (DateTime.TryParseExact(value, array, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
        {
            return result;
        }

        // The one-format and many-format cases differ only in the error text.
        if (array.Length == 1)
        {
            throw new ArgumentException("<unreadable>" + value + "<unreadable>" + array[0] + "<unreadable>");
        }

        throw new ArgumentException("<unreadable>" + value + "<unreadable>" + string.Join("<unreadable>", array) + "<unreadable>");
    }

    public CSharpDateFunction()
    {
        _returnedType = new EtlColumnDataType(DbType.DateTime2);
    }
}
