using System;
using System.Threading;
using System.Threading.Tasks;

namespace LittleHelper.Scripts
{
    /// <summary>
    /// Lets only one cache build or single-job refresh with a progress window run at a time per
    /// instance, using an interlocked flag.
    /// </summary>
    public sealed class JobCacheBackgroundRunner
    {
        private readonly JobFolderCache _cache;
        /// <summary>
        /// Only ever 0 or 1, and changed only through Interlocked so that two callers cannot both
        /// claim it.
        /// </summary>
        private int _isRunning; // 0/1

        public JobCacheBackgroundRunner(JobFolderCache cache)
        {
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        }

        /// <summary>
        /// CompareExchange with equal values acts as an atomic read and leaves the flag unchanged.
        /// </summary>
        public bool IsRunning => Interlocked.CompareExchange(ref _isRunning, 0, 0) == 1;

        /// <summary>Waits until any in-flight cache build finishes.</summary>
        public async Task WaitForFinishAsync(int pollMs = 150)
        {
            while (IsRunning)
                await Task.Delay(pollMs).ConfigureAwait(true);
        }

        /// <summary>
        /// Runs the cache build WITH the progress window.
        /// If a build is already running, it will just wait until finished (no second window).
        /// </summary>
        public async Task BuildCacheWithProgressWindowAsync()
        {
            // This fast check can race; the CompareExchange below is the real claim, and this only
            // skips it on the common busy path.
            if (IsRunning)
            {
                await WaitForFinishAsync();
                return;
            }

            // Sets the flag to 1 only if it was 0; a result of 1 means another caller won the
            // claim first.
            if (Interlocked.CompareExchange(ref _isRunning, 1, 0) == 1)
            {
                await WaitForFinishAsync();
                return;
            }

            try
            {
                await IndexingProgressWindow.ShowAndBuildCacheAsync(_cache).ConfigureAwait(true);
            }
            finally
            {
                // Always released, even when the window code throws, so a failed build never
                // leaves later calls waiting forever.
                Interlocked.Exchange(ref _isRunning, 0);
            }
        }

        /// <summary>
        /// Runs an ad-hoc refresh for a single job number WITH progress window.
        /// Still uses the same single-run lock.
        /// </summary>
        public async Task RefreshForJobNumberWithProgressWindowAsync(string jobNumber)
        {
            // A blank job number returns at once without taking the flag or opening a window.
            if (string.IsNullOrWhiteSpace(jobNumber)) return;

            if (IsRunning)
            {
                await WaitForFinishAsync();
                return;
            }

            if (Interlocked.CompareExchange(ref _isRunning, 1, 0) == 1)
            {
                await WaitForFinishAsync();
                return;
            }

            try
            {
                await IndexingProgressWindow.ShowAndRefreshCacheForJobAsync(_cache, jobNumber).ConfigureAwait(true);
            }
            finally
            {
                Interlocked.Exchange(ref _isRunning, 0);
            }
        }
    }
}
