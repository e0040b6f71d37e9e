/*
 * Finds the two built programs relative to the test assembly's folder and starts them as child
 * processes. Their stdout and stderr lines are collected into one StringBuilder that the caller
 * supplies. Callers then wait for the process to exit or poll with WaitFor, and assert afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Starts the two built programs as processes, the way their users start them.
    /// </summary>
    static class Programs
    {
        /// <summary>
        /// If the tests run from R/tests/bin/Debug/net10.0, BinDirectory is R/tests/bin/Debug,
        /// Configuration is Debug and Root is R, so both program paths use the tests' own build
        /// configuration.
        /// </summary>
        static readonly string BinDirectory = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
        static readonly string Root = Path.GetFullPath(Path.Combine(BinDirectory, "..", "..", ".."));
        static readonly string Configuration = Path.GetFileName(BinDirectory);

        public static readonly string PxEventLog = Path.Combine(Root, "iphoneEventLog", "bin", Configuration, "net48", "pxEventLog.exe");
        public static readonly string PowerShellShell = Path.Combine(Root, "PowerShellShell", "bin", Configuration, "net10.0", "PowerShellShell.dll");

        /// <summary>
        /// Starts file with arguments in workingDirectory; its stdout and stderr are gathered into output.
        /// </summary>
        public static Process Start(string file, string[] arguments, string workingDirectory, IDictionary<string, string> environment, StringBuilder output)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(file, arguments);
            startInfo.WorkingDirectory = workingDirectory;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            foreach (KeyValuePair<string, string> variable in environment)
            {
                startInfo.Environment[variable.Key] = variable.Value;
            }

            Process process = new Process();
            process.StartInfo = startInfo;
            // The handlers run on other threads, so each append locks output; the null Data at end
            // of stream still appends an empty line, which PxEventLogTests.Run drops.
            process.OutputDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
            process.ErrorDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
            process.Start();
            // The asynchronous reads may begin only after Start.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>
        /// Polls condition until it holds or the seconds run out.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            // A timeout ends the loop without error, so callers check the condition again
            // themselves.
            while (!condition() && stopwatch.Elapsed.TotalSeconds < seconds)
            {
                Thread.Sleep(100);
            }
        }
    }
}
