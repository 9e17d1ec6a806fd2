/*
 * Shows a small non-modal window while a JobFolderCache operation runs on a thread-pool thread,
 * then reports success or failure and closes itself. Each public static entry point creates a
 * fresh window and wires up two helpers. The first is a Progress<CacheProgress> handler that
 * rewrites the status and counts lines and logs the current path. The second is a log delegate
 * that queues messages onto the window's dispatcher. The cache call runs off the UI thread so the
 * window can keep painting, and any exception is caught, logged and shown as a "Failed" status
 * rather than rethrown. The entry points differ mainly in which cache method they call, the count
 * label and the closing delay, and one of them returns without waiting for the work.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using static LittleHelper.Scripts.JobFolderCache;

namespace LittleHelper.Scripts
{
    /// <summary>
    /// Instances come only from the static Show methods because the constructor is private; each
    /// call creates, shows and closes its own window, so no window is shared between runs.
    /// </summary>
    public sealed class IndexingProgressWindow : Window
    {
        private readonly ProgressBar _bar;
        private readonly TextBlock _status;
        private readonly TextBlock _counts;
        private readonly TextBox _log;

        /// <summary>
        /// Counts TryAppendLog calls, not physical lines: a message containing newlines, such as an
        /// exception's full text, adds several lines but only one count; it is reset to 400 after
        /// each trim.
        /// </summary>
        private int _logLines;
        /// <summary>
        /// Holds the whole log text; _log.Text is replaced with it on every append, so this buffer
        /// must only be touched on the window's dispatcher thread.
        /// </summary>
        private readonly StringBuilder _logBuffer = new StringBuilder();

        /// <summary>
        /// Builds the layout in code: three auto-height rows for status, counts and bar, then a
        /// star row so the log takes whatever height remains in the fixed 520×260 non-resizable
        /// window.
        /// </summary>
        private IndexingProgressWindow()
        {
            Title = "Indexing job folders…";
            Width = 520;
            Height = 260;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;

            var grid = new Grid { Margin = new Thickness(14) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            _status = new TextBlock
            {
                Text = "Preparing…",
                Margin = new Thickness(0, 0, 0, 8),
                FontSize = 14
            };
            Grid.SetRow(_status, 0);
            grid.Children.Add(_status);

            _counts = new TextBlock
            {
                Text = "",
                Margin = new Thickness(0, 0, 0, 8),
                Opacity = 0.9
            };
            Grid.SetRow(_counts, 1);
            grid.Children.Add(_counts);

            // Nothing in this class sets a value or turns off IsIndeterminate, so the bar only
            // animates; actual progress is conveyed by the counts text.
            _bar = new ProgressBar
            {
                Height = 18,
                IsIndeterminate = true,
                Margin = new Thickness(0, 0, 0, 10)
            };
            Grid.SetRow(_bar, 2);
            grid.Children.Add(_bar);

            _log = new TextBox
            {
                IsReadOnly = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                TextWrapping = TextWrapping.NoWrap
            };
            Grid.SetRow(_log, 3);
            grid.Children.Add(_log);

            Content = grid;
        }

        /// <summary>
        /// Writes _log, so it must run on the UI thread; callers reach it either from the Progress
        /// handler or through Dispatcher.BeginInvoke.
        /// </summary>
        private void TryAppendLog(string message)
        {
            _logBuffer.AppendLine(message);
            _logLines++;

            if (_logLines > 400)
            {
                // trim old lines
                var lines = _logBuffer.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                // At the 401st call the text ends with a newline, so Split yields 402 pieces, the
                // last of them empty; skip is then 2, and the remaining 400 pieces are each
                // re-appended with a newline.
                int skip = Math.Max(0, lines.Length - 400);
                _logBuffer.Clear();
                for (int i = skip; i < lines.Length; i++)
                    _logBuffer.AppendLine(lines[i]);
                _logLines = 400;
            }

            // Replacing the entire Text each time costs work proportional to the buffer, which the
            // 400-entry cap keeps bounded; ScrollToEnd keeps the newest entry visible.
            _log.Text = _logBuffer.ToString();
            _log.ScrollToEnd();
        }

        /// <summary>
        /// Clears the cache file, then rebuilds containers on a worker thread. Call it on the UI
        /// thread: it creates a WPF window, and Progress&lt;T&gt; captures the caller's
        /// synchronization context to run its handler there.
        /// </summary>
        public static async Task ShowAndRefreshAllJobsAsync(JobFolderCache cache)
        {
            if (cache == null) throw new ArgumentNullException(nameof(cache));

            // With an Application present, the main window owns this one so it stays above it;
            // with no Application, Owner is null and the window is unowned.
            var win = new IndexingProgressWindow
            {
                Owner = Application.Current?.MainWindow
            };

            // For example, Stage "Scan", Root "X", 12 containers and 3 jobs give status "Scan — X"
            // and counts "Containers: 12    Jobs: 3"; a blank Root drops the dash, and a blank
            // CurrentPath adds no log line.
            var progress = new Progress<CacheProgress>(p =>
            {
                win._status.Text = p.Stage + (string.IsNullOrWhiteSpace(p.Root) ? "" : $" — {p.Root}");
                // The n0 format groups thousands by the current culture, so 12345 shows as
                // "12,345" under en-US.
                win._counts.Text = $"Containers: {p.ContainersScanned:n0}    Jobs: {p.JobsFound:n0}";
                if (!string.IsNullOrWhiteSpace(p.CurrentPath))
                    win.TryAppendLog($"[{p.Stage}] {p.CurrentPath}");
            });

            // BeginInvoke queues the append without blocking, so cache code may call this from any
            // thread; Background priority lets input and rendering go first, so a burst of
            // messages does not freeze the window.
            Action<string> log = msg =>
            {
                win.Dispatcher.BeginInvoke(new Action(() => win.TryAppendLog(msg)),
                    DispatcherPriority.Background);
            };

            // Show rather than ShowDialog, so the method goes on to start the work and await it
            // while the window stays responsive.
            win.Show();

            Exception error = null;
            try
            {
                log?.Invoke("[JobCache] Clearing existing cache...");
                // Runs synchronously on the calling thread before the build starts; because it
                // sits inside the try, a failure here skips the build and ends in the Failed
                // status.
                cache.ClearCacheFile(log);

                log?.Invoke("[JobCache] Full cache refresh started...");
                // Task.Run moves the build off the UI thread; its reports come back through the
                // captured context and its log messages through the dispatcher.
                await Task.Run(() => cache.BuildContainersOnly(progress, log));
                log?.Invoke("[JobCache] Full cache refresh complete.");
            }
            catch (Exception ex)
            {
                // The exception is stored and logged, not rethrown, so the returned Task completes
                // normally even when the cache operation failed; the failure is visible only in
                // the window.
                error = ex;
                log?.Invoke("[JobCache] ERROR: " + ex);
            }
            finally
            {
                // On the window's dispatcher, the outcome text stays up for about a second before
                // Close; the inner finally closes the window even if updating the text throws.
                await win.Dispatcher.InvokeAsync(async () =>
                {
                    try
                    {
                        if (error == null)
                        {
                            win._status.Text = "Done ✅";
                            win._counts.Text = "Job cache refreshed successfully";
                        }
                        else
                        {
                            win._status.Text = "Failed ❌";
                            win._counts.Text = "See log for details";
                        }

                        await Task.Delay(1000);
                    }
                    finally
                    {
                        win.Close();
                    }
                });
            }


        }

        /// <summary>
        /// Same flow as the full refresh, but it refreshes the given job number without clearing
        /// the cache file first; jobNumber is passed through without any check here.
        /// </summary>
        public static async Task ShowAndRefreshCacheForJobAsync(JobFolderCache cache, string jobNumber)
        {
            if (cache == null) throw new ArgumentNullException(nameof(cache));

            var win = new IndexingProgressWindow
            {
                Owner = Application.Current?.MainWindow
            };

            var progress = new Progress<CacheProgress>(p =>
            {
                win._status.Text = p.Stage + (string.IsNullOrWhiteSpace(p.Root) ? "" : $" — {p.Root}");
                win._counts.Text = $"Containers: {p.ContainersScanned:n0}    Jobs: {p.JobsFound:n0}";
                if (!string.IsNullOrWhiteSpace(p.CurrentPath))
                    win.TryAppendLog($"[{p.Stage}] {p.CurrentPath}");
            });

            Action<string> log = msg =>
            {
                win.Dispatcher.BeginInvoke(new Action(() => win.TryAppendLog(msg)),
                    DispatcherPriority.Background);
            };

            win.Show();

            Exception error = null;

            try
            {
                log?.Invoke("[JobCache] RefreshForJobNumber started... Job=" + jobNumber);
                await Task.Run(() => cache.RefreshForJobNumber(jobNumber, progress, log));
                log?.Invoke("[JobCache] RefreshForJobNumber complete.");
            }
            catch (Exception ex)
            {
                error = ex;
                log?.Invoke("[JobCache] ERROR: " + ex);
            }
            finally
            {
                await win.Dispatcher.InvokeAsync(async () =>
                {
                    try
                    {
                        if (error == null)
                        {
                            win._status.Text = "Done ✅";
                            win._counts.Text = "Refresh complete";
                        }
                        else
                        {
                            win._status.Text = "Failed ❌";
                            win._counts.Text = "See log for details";
                        }

                        await Task.Delay(1000);
                    }
                    finally
                    {
                        win.Close();
                    }
                });
            }
        }

        /// <summary>
        /// Builds containers without clearing the cache file first, labels JobsFound as "Jobs
        /// Cached", and keeps the outcome on screen for 900 ms.
        /// </summary>
        public static async Task ShowAndBuildCacheAsync(JobFolderCache cache)
        {
            if (cache == null) throw new ArgumentNullException(nameof(cache));

            var win = new IndexingProgressWindow
            {
                Owner = Application.Current?.MainWindow
            };

            var progress = new Progress<CacheProgress>(p =>
            {
                win._status.Text = p.Stage + (string.IsNullOrWhiteSpace(p.Root) ? "" : $" — {p.Root}");
                win._counts.Text = $"Containers: {p.ContainersScanned:n0}    Jobs Cached: {p.JobsFound:n0}";
                if (!string.IsNullOrWhiteSpace(p.CurrentPath))
                    win.TryAppendLog($"[{p.Stage}] {p.CurrentPath}");
            });

            Action<string> log = msg =>
            {
                win.Dispatcher.BeginInvoke(new Action(() => win.TryAppendLog(msg)),
                    DispatcherPriority.Background);
            };

            win.Show();

            Exception error = null;

            try
            {
                log?.Invoke("[JobCache] BuildContainersOnly started...");
                await Task.Run(() => cache.BuildContainersOnly(progress, log));
                log?.Invoke("[JobCache] BuildContainersOnly complete.");
            }
            catch (Exception ex)
            {
                error = ex;
                log?.Invoke("[JobCache] ERROR: " + ex);
            }
            finally
            {
                await win.Dispatcher.InvokeAsync(async () =>
                {
                    try
                    {
                        if (error == null)
                        {
                            win._status.Text = "Done ✅";
                            win._counts.Text = "Cache build complete";
                        }
                        else
                        {
                            win._status.Text = "Failed ❌";
                            win._counts.Text = "See log for details";
                        }

                        await Task.Delay(900);
                    }
                    finally
                    {
                        win.Close();
                    }
                });
            }
        }

        /// <summary>
        /// Returns as soon as the window is shown, so callers cannot await completion, and errors
        /// appear only in the window's log.
        /// </summary>
        public static void ShowAndBuildCacheInBackground(JobFolderCache cache)
        {
            if (cache == null) throw new ArgumentNullException(nameof(cache));

            var win = new IndexingProgressWindow
            {
                Owner = Application.Current?.MainWindow
            };

            var progress = new Progress<CacheProgress>(p =>
            {
                win._status.Text = p.Stage + (string.IsNullOrWhiteSpace(p.Root) ? "" : $" — {p.Root}");
                win._counts.Text = $"Containers: {p.ContainersScanned:n0}    Jobs Cached: {p.JobsFound:n0}";
                if (!string.IsNullOrWhiteSpace(p.CurrentPath))
                    win.TryAppendLog($"[{p.Stage}] {p.CurrentPath}");
            });

            Action<string> log = msg =>
            {
                win.Dispatcher.BeginInvoke(new Action(() => win.TryAppendLog(msg)),
                    DispatcherPriority.Background);
            };

            win.Show();

            // Don’t hang the caller; let this run in background
            _ = Task.Run(async () =>
            {
                // Everything in this lambda runs on a pool thread, including the synchronous
                // BuildContainersOnly call, so controls are reached only through the Progress
                // instance and the dispatcher.
                Exception error = null;

                try
                {
                    log?.Invoke("[JobCache] Background build started...");
                    cache.BuildContainersOnly(progress, log);
                    log?.Invoke("[JobCache] Background build complete.");
                }
                catch (Exception ex)
                {
                    error = ex;
                    log?.Invoke("[JobCache] ERROR: " + ex);
                }

                // InvokeAsync hops from the pool thread to the window's thread to show the outcome
                // and close; the task is discarded, so nothing outside observes this step.
                await win.Dispatcher.InvokeAsync(async () =>
                {
                    try
                    {
                        if (error == null)
                        {
                            win._status.Text = "Done ✅";
                            win._counts.Text = "Cache build complete";
                        }
                        else
                        {
                            win._status.Text = "Failed ❌";
                            win._counts.Text = "See log for details";
                        }

                        await Task.Delay(900);
                    }
                    finally
                    {
                        win.Close();
                    }
                });
            });
        }

        /// <summary>
        /// Refreshes every job through RefreshAllJobs without clearing the cache file first, and
        /// labels JobsFound as "Jobs Refreshed".
        /// </summary>
        public static async Task ShowAndRefreshCacheAsync(JobFolderCache cache)
        {
            if (cache == null) throw new ArgumentNullException(nameof(cache));

            var win = new IndexingProgressWindow
            {
                Owner = Application.Current?.MainWindow
            };

            var progress = new Progress<CacheProgress>(p =>
            {
                win._status.Text = p.Stage + (string.IsNullOrWhiteSpace(p.Root) ? "" : $" — {p.Root}");
                win._counts.Text = $"Containers: {p.ContainersScanned:n0}    Jobs Refreshed: {p.JobsFound:n0}";
                if (!string.IsNullOrWhiteSpace(p.CurrentPath))
                    win.TryAppendLog($"[{p.Stage}] {p.CurrentPath}");
            });

            Action<string> log = msg =>
            {
                win.Dispatcher.BeginInvoke(new Action(() => win.TryAppendLog(msg)),
                    DispatcherPriority.Background);
            };

            win.Show();

            Exception error = null;
            try
            {
                log?.Invoke("[JobCache] Full refresh started...");
                // RefreshAllJobs gets the same progress and log pair, so its reports drive the
                // status, counts and log the same way the builds do.
                await Task.Run(() => cache.RefreshAllJobs(progress, log));
                log?.Invoke("[JobCache] Full refresh complete.");
            }
            catch (Exception ex)
            {
                error = ex;
                log?.Invoke("[JobCache] ERROR: " + ex);
            }
            finally
            {
                await win.Dispatcher.InvokeAsync(async () =>
                {
                    try
                    {
                        if (error == null)
                        {
                            win._status.Text = "Done ✅";
                            win._counts.Text = "Cache refresh complete";
                        }
                        else
                        {
                            win._status.Text = "Failed ❌";
                            win._counts.Text = "See log for details";
                        }

                        await Task.Delay(1000);
                    }
                    finally
                    {
                        win.Close();
                    }
                });
            }
        }
    }
}
