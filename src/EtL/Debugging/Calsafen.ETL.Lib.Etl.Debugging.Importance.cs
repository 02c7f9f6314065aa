/*
 * Six levels numbered 1 to 6, so default(Importance), which is 0, matches no member.
 */
namespace Calsafen.ETL.Lib.Etl.Debugging
{
    public enum Importance
    {
        Trace = 1,

        Technical = 2,

        Information = 3,

        Warning = 4,

        Critical = 5,

        Success = 6
    }
}
