using System;
using System.IO;

namespace Tuner
{
    /// <summary>
    /// Appends errors to Tuner.log in the Tuner's local data folder, beside its database.
    /// Logging never throws: a failed write is dropped.
    /// </summary>
    class Log
    {
        public static Log Instance { get; } = new Log();

        private readonly object _lock = new object();

        private Log()
        {
        }

        public string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evritra\\Evritra Performance Tuner", "Tuner.log");

        public void Error(string message) => Error(message, null);

        public void Error(string message, Exception ex)
        {
            try
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.AppendAllText(FilePath, $"{DateTime.Now:O} ERROR {message}{(ex == null ? "" : " " + ex)}{Environment.NewLine}");
                }
            }
            catch
            {
            }
        }
    }
}
