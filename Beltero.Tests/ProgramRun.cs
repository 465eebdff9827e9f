namespace Beltero.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// Runs a program as its user does, its standard input typed in and its output gathered line by
    /// line, in a folder of its own under the tests' output.
    /// </summary>
    internal sealed class ProgramRun : IDisposable
    {
        /// <summary>
        /// The board stand-in, found in the stubs/ folder above the tests' output.
        /// </summary>
        public static readonly string Board = Path.Combine(
            new[] { AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "firmata_board.py" });

        private readonly Process _process;

        private readonly List<string> _lines = new List<string>();

        public ProgramRun(string fileName, params string[] arguments)
        {
            var folder = Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runs"));
            _process = Process.Start(new ProcessStartInfo(fileName, string.Join(" ", arguments.Select(a => "\"" + a + "\"")))
                                     {
                                         UseShellExecute = false,
                                         RedirectStandardInput = true,
                                         RedirectStandardOutput = true,
                                         WorkingDirectory = folder.FullName
                                     });
            _process.OutputDataReceived += (s, e) =>
            {
                if (e.Data != null)
                    lock (_lines) _lines.Add(e.Data);
            };
            _process.BeginOutputReadLine();
        }

        public List<string> Lines
        {
            get { lock (_lines) return _lines.ToList(); }
        }

        public void Type(string line)
        {
            _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        /// <summary>
        /// Waits up to ten seconds for the program to have printed the count of lines.
        /// </summary>
        public bool WaitForLines(int count)
        {
            return SpinWait.SpinUntil(() => Lines.Count >= count, 10000);
        }

        /// <summary>
        /// Waits up to the timeout for the program to end, then for the rest of its output.
        /// </summary>
        public bool Exited(int seconds)
        {
            if (!_process.WaitForExit(seconds * 1000))
                return false;

            _process.WaitForExit();
            return true;
        }

        public void Dispose()
        {
            _process.StandardInput.Close();
            if (!Exited(10))
                _process.Kill();
            _process.Dispose();
        }
    }
}
