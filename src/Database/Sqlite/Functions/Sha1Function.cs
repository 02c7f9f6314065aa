namespace Calsafen.ETL.Lib.Database.Sqlite.Functions;

/// <summary>
/// The sandbox's SHA1 function: the SHA1 hash of a value, as hex text.
/// </summary>
public class Sha1Function : HashFunction
{
    public Sha1Function()
        : base("SHA1", 40)
    {
    }
}
