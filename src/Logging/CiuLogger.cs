/*
 * Each logger appends one line per call to its own file, made of the local time to the
 * millisecond, the level in brackets and the message, with the exception text on the following
 * lines. A lock per instance keeps concurrent writes through one logger from interleaving.
 */
using System;
using System.IO;

namespace DRAVEVIA.CIU.Logging
{
    /// <summary>
    /// Appends timestamped lines to Logs/&lt;name&gt;.log under the program's base directory.
    /// Instances come from CiuLogManager.GetLogger.
    /// </summary>
    public class CiuLogger
    {
        private readonly object m_Lock = new object();

        internal CiuLogger(string name)
        {
            FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", name + ".log");
            // The Logs folder is made when the logger is built, so Write can append without
            // checking for it.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        }

        internal string FilePath { get; }

        public void Info(string message)
        {
            Write("INFO", message, null);
        }

        public void Debug(string message, Exception ex)
        {
            Write("DEBUG", message, ex);
        }

        public void Warn(string message, Exception ex)
        {
            Write("WARN", message, ex);
        }

        private void Write(string level, string message, Exception ex)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
            if (ex != null)
            {
                line += Environment.NewLine + ex;
            }

            lock (m_Lock)
            {
                File.AppendAllText(FilePath, line + Environment.NewLine);
            }
        }
    }
}
