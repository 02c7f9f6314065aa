/*
 * Seven single-column transforms: case changes, length, null-or-empty tests and MD5 or SHA-1
 * hashes.
 */
namespace Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns
{
    public enum ColumnMapTransform
    {
        Uppercase,
        Lowercase,
        Length,
        IsNullOrEmpty,
        IsNotNullOrEmpty,
        Md5,
        Sha1
    }
}
