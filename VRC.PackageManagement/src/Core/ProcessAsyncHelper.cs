/*
 * Runs an external process and turns it into a task. Standard output lines are gathered into the
 * result and passed to an optional callback as they arrive. Standard error lines go only to their
 * callback and are never stored. The process is started on the calling thread, and only the wait
 * for exit runs on the thread pool, which then disposes the process.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;

namespace VRC.PackageManagement.Core
{
    public class CustomDataReceivedEventArgs : EventArgs
    {
        public string Data { get; }

        public CustomDataReceivedEventArgs(string data)
        {
            Data = data;
        }
    }

    public static class ProcessAsyncHelper
    {
        public class Result
        {
            public int ExitCode;
            public string StdOut;
        }

        /// <summary>
        /// Starts the process and completes with its exit code once it has exited and its output is read.
        /// Each output line goes to the matching callback as it arrives. A process that cannot start gives a
        /// faulted task.
        /// </summary>
        public static Task<Result> RunAsync(ProcessStartInfo startInfo,
            Action<object, CustomDataReceivedEventArgs> stdOut = null,
            Action<object, CustomDataReceivedEventArgs> stdErr = null)
        {
            // Only standard output is gathered here, so StdOut stays empty when output is not
            // redirected.
            var output = new StringBuilder();
            var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
            process.OutputDataReceived += (sender, e) =>
            {
                // Null data marks the end of the stream and is neither stored nor passed on.
                if (e.Data == null) return;
                // Output events can be raised on thread-pool threads, so appends to the shared
                // builder are serialised.
                lock (output) output.AppendLine(e.Data);
                stdOut?.Invoke(sender, new CustomDataReceivedEventArgs(e.Data));
            };
            process.ErrorDataReceived += (sender, e) => { if (e.Data != null) stdErr?.Invoke(sender, new CustomDataReceivedEventArgs(e.Data)); };

            try
            {
                process.Start();
            }
            catch (Exception e)
            {
                // Because the process never started, it is disposed here and no wait task is made.
                process.Dispose();
                return Task.FromException<Result>(e);
            }

            // BeginOutputReadLine and BeginErrorReadLine throw unless that stream is redirected,
            // so each is called only when its redirect flag is set.
            if (startInfo.RedirectStandardOutput) process.BeginOutputReadLine();
            if (startInfo.RedirectStandardError) process.BeginErrorReadLine();

            return Task.Run(() =>
            {
                using (process)
                {
                    // With asynchronous readers attached, the untimed WaitForExit also waits for
                    // the redirected streams to reach their end, so the builder holds all output
                    // before it is read.
                    process.WaitForExit();
                    return new Result
                    {
                        ExitCode = process.ExitCode,
                        StdOut = output.ToString(),
                    };
                }
            });
        }
    }
}
