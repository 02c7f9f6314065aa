/*
 * Pairs a three-value polyfill setting with a rendering overload that takes it alongside the
 * Syntax.
 */
namespace Calsafen.ETL.Lib.Database.Sql
{
    public enum PolyFillMethod
    {
        Default,
        DisableOnRoot,
        Disable
    }

    public interface ISqlTokenWithPolyfill
    {
        string ToString(Syntax syntax, PolyFillMethod polyFillMethod);
    }
}
