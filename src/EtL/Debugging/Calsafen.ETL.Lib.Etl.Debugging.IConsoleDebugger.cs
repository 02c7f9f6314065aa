/*
 * Debugger that also reports the console width as an integer.
 */
namespace Calsafen.ETL.Lib.Etl.Debugging
{
    public interface IConsoleDebugger : IDebugger
    {
        int ConsoleWidth { get; }
    }
}
