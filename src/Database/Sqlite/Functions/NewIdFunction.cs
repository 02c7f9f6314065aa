using Microsoft.Data.Sqlite;
using Calsafen.ETL.Lib.Types;

namespace Calsafen.ETL.Lib.Database.Sqlite.Functions;

/// <summary>
/// The sandbox's NEWID function, which a guid column mapping calls: a new GUID as text on every
/// call.
/// </summary>
public class NewIdFunction : SqliteFunction
{
    public override string Name => "NEWID";

    public override EtlColumnDataType ReturnedType { get; } = new(typeof(Guid));

    public override void Register(SqliteConnection connection)
    {
        connection.CreateFunction(Name, () => Guid.NewGuid().ToString(), isDeterministic: false);
    }
}
