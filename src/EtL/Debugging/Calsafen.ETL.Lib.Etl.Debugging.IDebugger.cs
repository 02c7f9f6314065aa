/*
 * Declares an asynchronous logger whose Importance defaults to Information, with two settable mode
 * flags and a blocking WaitOne call.
 */
using System.Threading.Tasks;

namespace Calsafen.ETL.Lib.Etl.Debugging
{
    public interface IDebugger
    {
        Task Log(string message, Importance importance = Importance.Information);

        bool Verbose { get; set; }

        bool Debug { get; set; }

        void WaitOne();
    }
}
