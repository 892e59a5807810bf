/*
 * Runs an external tool to completion and hands back its standard output and error as one string,
 * with lines interleaved in the order they arrived. A failure to start becomes a UnityException
 * that names the caller's message, the tool path and the system error. While the tool runs, the
 * callback is polled every 100 ms with a Program wrapper around the process.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace UnityEditor.N3DS
{
    internal static class Command
    {
        public delegate void WaitingForProcessToExit(UnityEditor.Utils.Program program);

        /// <summary>
        /// Starts the tool with its output redirected and returns everything it wrote. While the
        /// tool runs the callback is called; when the callback throws, the tool is killed and the
        /// exception goes on to the caller.
        /// </summary>
        public static string Run(ProcessStartInfo psi, WaitingForProcessToExit waitingForProcessToExit, string errorMsg)
        {
            // Redirecting output requires UseShellExecute to be off; these three settings
            // overwrite whatever the caller put in psi.
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;

            Process process;
            try
            {
                process = Process.Start(psi);
            }
            catch (Win32Exception e)
            {
                throw new UnityEngine.UnityException(errorMsg + ": " + psi.FileName + ": " + e.Message);
            }

            using (process)
            {
                var output = new StringBuilder();
                // Both handlers run on pool threads and write to one builder, hence the lock; Data
                // is null at the end of a stream, so nothing is appended then.
                process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                process.ErrorDataReceived += (sender, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                var program = new UnityEditor.Utils.Program(process);
                while (!process.WaitForExit(100))
                {
                    try
                    {
                        if (waitingForProcessToExit != null)
                            waitingForProcessToExit(program);
                    }
                    catch
                    {
                        // Kill(true) ends the whole process tree before the callback's exception
                        // is rethrown.
                        process.Kill(true);
                        throw;
                    }
                }
                // The parameterless wait also waits for the asynchronous output handlers to
                // finish, so no trailing lines are lost.
                process.WaitForExit();
                lock (output)
                    return output.ToString();
            }
        }
    }
}
