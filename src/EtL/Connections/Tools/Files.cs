using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace EtL.Connections.Tools
{
    /// <summary>
    /// Functions helper for manipulate file inside the disk
    /// </summary>
    static class Files
    {
        /// <summary>
        /// Try to delete a file with retry if a exception is launched
        /// </summary>
        public static Task<bool> TryDeleteAsync(string file, bool throwExceptions, int retry, TimeSpan backOff, CancellationToken cancellationToken = default)
        {
            return TryDeleteAsync(new FileInfo(file), throwExceptions, retry, backOff, cancellationToken);
        }

        /// <summary>
        /// Try to delete a file with retry if a exception is launched
        /// </summary>
        public static Task<bool> TryDeleteAsync(string file, bool throwExceptions = false, int retry = 3, CancellationToken cancellationToken = default)
        {
            return TryDeleteAsync(new FileInfo(file), throwExceptions, retry, TimeSpan.FromMilliseconds(200), cancellationToken);
        }

        /// <summary>
        /// Try to delete a file with retry if a exception is launched
        /// </summary>
        public static Task<bool> TryDeleteAsync(FileInfo file, bool throwExceptions = false, int retry = 3, CancellationToken cancellationToken = default)
        {
            return TryDeleteAsync(file, throwExceptions, retry, TimeSpan.FromMilliseconds(200), cancellationToken);
        }

        /// <summary>
        /// Try to delete a file with retry if a exception is launched
        /// </summary>
        public static Task<bool> TryDeleteAsync(FileInfo file, bool throwExceptions, int retry, TimeSpan backOff)
        {
            return TryDeleteAsync(file, throwExceptions, retry, backOff, CancellationToken.None);
        }

        /// <summary>
        /// Try to delete a file with retry if a exception is launched
        /// </summary>
        public static async Task<bool> TryDeleteAsync(FileInfo file, bool throwExceptions, int retry, TimeSpan backOff, CancellationToken cancellationToken)
        {
            // A file that is already absent counts as deleted.
            if (!file.Exists)
                return true;

            // With no retries allowed and exceptions requested, one direct delete lets its
            // exception reach the caller unchanged; if it succeeds, the loop below still runs
            // once, sees the file gone and returns true.
            if (retry <= 0 && throwExceptions)
                file.Delete();

            Exception? exception = null;
            TimeSpan backOffAux = backOff;
            // Being a do-while, the body runs at least once, so a retry of zero or less without
            // exceptions still makes one attempt.
            do
            {
                retry--;
                // FileInfo caches Exists, so it is refreshed to see a deletion made by another
                // process during the wait.
                file.Refresh();
                if (!file.Exists)
                    return true;

                try
                {
                    file.Delete();
                    return true;
                }
                catch (Exception ex)
                {
                    // Only the most recent failure is kept, and only when the caller asked for
                    // exceptions; otherwise failures are swallowed and false is returned.
                    if (throwExceptions)
                        exception = ex;
                }

                // The wait also runs after the final failed attempt, before the method gives up.
                // Cancelling the token throws out of the wait instead of returning false.
                await Task.Delay(backOffAux, cancellationToken).ConfigureAwait(false);
                // Waits double each time: with the default 200 ms and 3 tries they are 200, 400
                // and 800 ms.
                backOffAux *= 2;
            } while (retry > 0);

            if (exception is not null)
                throw exception;

            return false;
        }

        /// <summary>
        /// Try to delete a file with retry if a exception is launched
        /// </summary>
        public static bool TryDelete(string file, bool throwExceptions, int retry, TimeSpan backOff)
        {
            return TryDelete(new FileInfo(file), throwExceptions, retry, backOff);
        }

        /// <summary>
        /// Try to delete a file with retry if a exception is launched
        /// </summary>
        public static bool TryDelete(string file, bool throwExceptions = false, int retry = 3)
        {
            return TryDelete(new FileInfo(file), throwExceptions, retry, TimeSpan.FromMilliseconds(200));
        }

        /// <summary>
        /// Try to delete a file with retry if a exception is launched
        /// </summary>
        public static bool TryDelete(FileInfo file, bool throwExceptions = false, int retry = 3)
        {
            return TryDelete(file, throwExceptions, retry, TimeSpan.FromMilliseconds(200));
        }

        /// <summary>
        /// Try to delete a file with retry if a exception is launched
        /// </summary>
        public static bool TryDelete(FileInfo file, bool throwExceptions, int retry, TimeSpan backOff)
        {
            if (!file.Exists)
                return true;

            // Same single direct attempt as the async form, so its exception propagates unchanged.
            if (retry <= 0 && throwExceptions)
                file.Delete();

            Exception? exception = null;
            TimeSpan backOffAux = backOff;
            do
            {
                retry--;
                // Refreshed so the cached Exists reflects deletions made while sleeping.
                file.Refresh();
                if (!file.Exists)
                    return true;

                try
                {
                    file.Delete();
                    return true;
                }
                catch (Exception ex)
                {
                    if (throwExceptions)
                        exception = ex;
                }

                // Blocks the calling thread; the wait also runs after the last failed attempt.
                Thread.Sleep(backOffAux);
                // Doubles as in the async form: 200, 400, 800 ms by default.
                backOffAux *= 2;
            } while (retry > 0);

            if (exception is not null)
                throw exception;

            return false;
        }
    }
}
