/*
 * Runs a Python 3 stub script from the repository for the length of one test and exposes the
 * address it reports. The constructor resolves the script under RepositoryRoot, applies any
 * environment pairs, starts python3 with unbuffered output and blocks on the first stdout line
 * before returning. Dispose kills the process if it is still running and releases it; the
 * constructor calls it itself when the script does not announce itself.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace NorvaFen.Tests
{
    // Starts a stand-in from stubs/ (a Python 3 script) for one test and stops it on Dispose.
    // The script's first line on stdout is "listening <port-or-path>".
    public sealed class StubProcess : IDisposable
    {
        private readonly Process _process;

        public StubProcess(string relativeScript, string arguments = "", string environment = null)
        {
            string script = Path.Combine(RepositoryRoot, relativeScript);
            // -u turns off Python's output buffering, so the first line arrives as soon as it is
            // printed.
            var info = new ProcessStartInfo("python3", "-u \"" + script + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = false,
                CreateNoWindow = true
            };
            if (!string.IsNullOrEmpty(environment))
            {
                // Takes 'name=value' pairs split on ';'; only the first '=' splits, so values may
                // contain '=', and pairs with no name are skipped.
                foreach (string pair in environment.Split(';'))
                {
                    int eq = pair.IndexOf('=');
                    if (eq > 0) info.EnvironmentVariables[pair.Substring(0, eq)] = pair.Substring(eq + 1);
                }
            }
            _process = Process.Start(info);
            // ReadLine returns null if the script exits without output, which becomes an empty
            // string and takes the error path.
            string first = _process.StandardOutput.ReadLine() ?? string.Empty;
            if (!first.StartsWith("listening ", StringComparison.Ordinal))
            {
                Dispose();
                throw new InvalidOperationException("Stand-in did not start: " + relativeScript + " said '" + first + "'");
            }
            Address = first.Substring("listening ".Length).Trim();
        }

        public string Address { get; }

        public static string RepositoryRoot
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (dir != null && !File.Exists(Path.Combine(dir, "NorvaFen.sln")))
                {
                    // BaseDirectory ends in a separator, so it is trimmed before taking the
                    // parent; at the file system root GetDirectoryName returns null and the loop
                    // ends.
                    dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
                }
                return dir ?? throw new InvalidOperationException("NorvaFen.sln not found above the test folder.");
            }
        }

        public void Dispose()
        {
            try
            {
                if (!_process.HasExited)
                {
                    _process.Kill();
                    // Waits up to 5 seconds; errors from a process that exits meanwhile are
                    // ignored, so Dispose still releases the handle.
                    _process.WaitForExit(5000);
                }
            }
            catch
            {
            }
            _process.Dispose();
        }
    }
}
