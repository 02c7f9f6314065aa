/*
 * Two ways to split: Vertical, which is 0 and the default, and ByString.
 */
namespace Calsafen.ETL.Lib.Definition.Steps.Splitting
{
    public enum SplitType
    {
        Vertical,
        ByString
    }
}
