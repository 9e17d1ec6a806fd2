/*
 * Supplies job placeholder maps and text substitution by forwarding to PlaceholderBuilder, and
 * runs a delegate on its own background STA thread, returning a task that either carries the
 * delegate's outcome or fails with TimeoutException. The two RunOnStaThreadAsync overloads work
 * the same way and differ only in whether a result value comes back.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using System.Runtime.Serialization.Json;
using Xceed.Document.NET;
using Xceed.Words.NET;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Windows;
using System.Data.SQLite;

namespace LittleHelper.Scripts
{
    public static class EmailTemplateHelper
    {
        // Build placeholders from jobInfo
        public static Dictionary<string, string> BuildJobPlaceholders(jobInfo j)
        {
            // includeUserInfo is fixed to true, so every map built here carries the user fields as
            // well as the job fields.
            return PlaceholderBuilder.FromJob(j, includeUserInfo: true);
        }

        // Apply placeholders to a string
        public static string ApplyPlaceholders(string input, Dictionary<string, string> placeholders)
        {
            return PlaceholderBuilder.ApplyPlaceholders(input, placeholders);
        }

        // Run action on STA thread with timeout (avoids UI freeze when mail client waits for user input).
        public static Task RunOnStaThreadAsync(Action action, int timeoutMs = 30000)
        {
            // The completion source turns a plain thread into an awaitable task; the thread
            // completes it with either the result or the exception.
            var tcs = new TaskCompletionSource<object>();
            var thread = new Thread(() =>
            {
                try
                {
                    action();
                    tcs.TrySetResult(null);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            })
            { IsBackground = true };
            // COM automation of a mail client commonly needs a single-threaded apartment, which a
            // pool thread cannot be switched into, so a dedicated thread is created.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Zero or a negative value means no timeout: the caller waits as long as the delegate
            // runs.
            if (timeoutMs <= 0)
                return tcs.Task;
            // On timeout the worker thread is not stopped; it keeps running, but as a background
            // thread it does not keep the process alive.
            return Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)).ContinueWith(t =>
            {
                // WhenAny yields the task that finished first, so a reference comparison tells the
                // real work apart from the delay.
                if ((object)t.Result != tcs.Task)
                    throw new TimeoutException("Creating the test email timed out (mail client may be waiting for user input).");
                // Unwrap passes on the work task's own result or exception.
                return tcs.Task;
            }).Unwrap();
        }

        // Run Outlook operation on STA thread with timeout.
        public static Task<T> RunOnStaThreadAsync<T>(Func<T> func, int timeoutMs = 30000)
        {
            // Same timeout scheme as the non-generic overload; only the result type differs.
            var tcs = new TaskCompletionSource<T>();
            var thread = new Thread(() =>
            {
                try
                {
                    var result = func();
                    tcs.TrySetResult(result);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            })
            { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (timeoutMs <= 0)
                return tcs.Task;
            return Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)).ContinueWith(t =>
            {
                if ((object)t.Result != tcs.Task)
                    throw new TimeoutException("Outlook operation timed out (mail client may be waiting for user input).");
                return tcs.Task;
            }).Unwrap();
        }
    }
}
