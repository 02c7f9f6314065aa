/*
 * Adds to the partial Etl class a logging call that forwards to its Debugger when one is set. It
 * also declares the tree-shaking mode enum, an immutable progress value and process-wide static
 * settings that any code can read or change at run time.
 */
using System;
using System.Threading.Tasks;
using JetBrains.Annotations;

#pragma warning disable 1591

namespace Calsafen.ETL.Lib.Etl
{
        /// <summary>
        /// ETL processor is used to process ETL definition.
        /// </summary>
        [PublicAPI]
        public partial class Etl : IDisposable, IAsyncDisposable
        {
                public async Task Log(string log, Debugging.Importance importanceLevel)
                {
                        // Debugger is read once into a local, so the null check and the call use
                        // the same instance; with no debugger the message is dropped.
                        var debugger = Debugger;
                        if (debugger is not null)
                        {
                                await debugger.Log(log, importanceLevel).ConfigureAwait(false);
                        }
                }

                public enum TreeShakingMode
                {
                        None,
                        DiscardStepsWithoutOutput
                }
        }

        public readonly struct EtlProgress
        {
                public EtlProgress(int progress, string? message = null)
                {
                        Message = message;
                        Progress = progress;
                }

                public string? Message { get; }

                public int Progress { get; }
        }

        public static class EtlSettings
        {
                public const int DefaultCleanupThresholdInMb = 500;

                public static bool UseExtraIndexing { get; set; } = false;

                public static int CleanupThresholdInMb { get; set; } = DefaultCleanupThresholdInMb;

                /// <summary>
                /// Evaluated once, when the class is first initialized, so later changes to the
                /// process temp path are not picked up here.
                /// </summary>
                public static string TemporaryDirectory { get; set; } = System.IO.Path.GetTempPath();

                public static bool CleanupAfterEveryStep { get; set; } = false;
        }
}
