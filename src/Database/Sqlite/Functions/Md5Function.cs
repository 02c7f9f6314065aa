namespace Calsafen.ETL.Lib.Database.Sqlite.Functions;

/// <summary>
/// The sandbox's MD5 function: the MD5 hash of a value, as hex text.
/// </summary>
public class Md5Function : HashFunction
{
    public Md5Function()
        : base("MD5", 32)
    {
    }
}
