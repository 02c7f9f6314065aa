/*
 * Base for SQLite functions that hash a single argument with a .NET hash algorithm chosen by name
 * and return the digest as text built from BitConverter's uppercase hexadecimal. The SQL name is
 * the algorithm name in upper case. The declared result is a fixed-length ANSI string of the
 * length a subclass passes. The algorithm object is created on the first hash and reused for later
 * calls.
 */
#nullable enable

using Microsoft.Data.Sqlite;
using Calsafen.ETL.Lib.Types;
using System.Data;
using System.Security.Cryptography;

namespace Calsafen.ETL.Lib.Database.Sqlite.Functions;

public abstract class HashFunction : SqliteFunction, IDisposable
{
    private readonly Lazy<HashAlgorithm> _hashAlgorithm;

    private readonly string _hashAlgorithmName;

    private readonly EtlColumnDataType _returnedType;

    protected HashFunction(string hashAlgorithmName, int hashLength)
    {
        string algorithmName = hashAlgorithmName;
        _hashAlgorithmName = algorithmName;
        // Lazy defers HashAlgorithm.Create until the first hash, so registering the function
        // creates no algorithm.
        _hashAlgorithm = new Lazy<HashAlgorithm>(() => HashAlgorithm.Create(algorithmName));
        _returnedType = new EtlColumnDataType(DbType.AnsiStringFixedLength, hashLength);
    }

    public void Dispose()
    {
        // Checking IsValueCreated avoids creating an algorithm only to dispose it.
        if (_hashAlgorithm.IsValueCreated)
        {
            _hashAlgorithm.Value.Dispose();
        }
    }

    public sealed override EtlColumnDataType ReturnedType => _returnedType;

    public sealed override void Register(SqliteConnection connection)
    {
        connection.CreateFunction<string>(Name, new Func<object[], string>(ComputeHash), isDeterministic: true);
    }

    public sealed override string Name => _hashAlgorithmName.ToUpperInvariant();

    private string ComputeHash(object[] a)
    {
        if (a.Length != 1)
        {
            throw new NotSupportedException(Name + "<unreadable>");
        }

        byte[] value = EtlTypeConverter.ToBytes(a[0]);
        return BitConverter.ToString(_hashAlgorithm.Value.ComputeHash(value)).Replace("<unreadable>", string.Empty);
    }
}
