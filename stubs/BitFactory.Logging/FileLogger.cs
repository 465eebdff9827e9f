// Stand-in for BitFactory.Logging's FileLogger, which no registry serves: only the members that
// Beltero calls. Each call appends one line (time, severity, category, text) to the file.
namespace BitFactory.Logging
{
    using System;
    using System.IO;

    public class FileLogger
    {
        // Static, so that loggers on one file from several threads never write at once.
        private static readonly object WriteLock = new object();

        private readonly string _fileName;

        public FileLogger(string fileName)
        {
            _fileName = fileName;
        }

        public bool Enabled { get; set; }

        public void LogInfo(string category, string text)
        {
            Write("Info", category, text);
        }

        public void LogInfo(string text)
        {
            Write("Info", string.Empty, text);
        }

        public void LogWarning(string category, string text)
        {
            Write("Warning", category, text);
        }

        public void LogWarning(string text)
        {
            Write("Warning", string.Empty, text);
        }

        public void LogError(string category, Exception exception)
        {
            Write("Error", category, exception.ToString());
        }

        private void Write(string severity, string category, string text)
        {
            if (!Enabled)
                return;

            lock (WriteLock)
            {
                File.AppendAllText(_fileName, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}{4}",
                                                            DateTime.Now, severity, category, text, Environment.NewLine));
            }
        }
    }
}
