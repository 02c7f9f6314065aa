/*
 * Four join kinds; Left is 0, so default(JoinStrategy) is Left.
 */
namespace Calsafen.ETL.Lib.Definition.Steps.Joining
{
    public enum JoinStrategy
    {
        Left,
        Inner,
        Outer,
        LegacyOuter
    }
}
