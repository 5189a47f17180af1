/*
 * Locates the build output and repository root, creates unique temp folders, and starts programs
 * with redirected output and extra environment variables. Run waits for a child to finish and
 * collects its output lines. The assembly attribute makes tests run one at a time, so tests that
 * change this process's environment variables don't overlap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Symebex.Tests
{
    /// <summary>Runs the built programs the way their users do: as processes under mono.</summary>
    static class Proc
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        public static string Repo
        {
            get
            {
                // Climbs parent folders from Bin until one holds SymebexLauncher. BaseDirectory
                // ends with '/', and without TrimEnd, GetDirectoryName would only drop that slash
                // and never move up.
                string d = Bin;
                while (!Directory.Exists(Path.Combine(d, "SymebexLauncher"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
                return d;
            }
        }

        public static string TempDir()
        {
            // The "N" format gives 32 hex digits without dashes, so every call makes a new, empty
            // folder.
            string d = Path.Combine(Path.GetTempPath(), "symebex-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static Process Start(string file, string args, IDictionary<string, string> env = null)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = psi.RedirectStandardError = true;
            if (env != null) foreach (var e in env) psi.EnvironmentVariables[e.Key] = e.Value;
            return Process.Start(psi);
        }

        /// <summary>Runs to the end; returns the exit code and the lines of standard output.</summary>
        public static int Run(string file, string args, out string[] lines, IDictionary<string, string> env = null)
        {
            using (Process p = Start(file, args, env))
            {
                // Standard error is drained in the background while standard output is read to the
                // end. This keeps a full error pipe from stalling the child. Splitting on '\n'
                // alone drops empty lines, but any '\r' stays on the line.
                p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(120000), file + " " + args + " did not end");
                lines = output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                return p.ExitCode;
            }
        }
    }
}
