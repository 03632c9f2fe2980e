using System;
using System.IO;
using DocuSign.PrintDriverApplication.Helpers;

namespace DocuSign.PrintDriverApplication
{
    /// <summary>
    /// Appends timestamped lines to a log file. A line is written when its level is at or above
    /// the logger's level; ERROR is the quietest setting and TRACE the most verbose.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Stored as an int in the settings and parsed by name from the command line, so the
        /// values must not be renumbered.
        /// </summary>
        public enum Levels
        {
            TRACE = 0,
            DEBUG = 1,
            WARNING = 2,
            ERROR = 3
        }

        /// <summary>
        /// Shared by every instance: the application and the REST client keep separate loggers
        /// on the same file.
        /// </summary>
        private static readonly object _fileLock = new object();

        private readonly string _path;

        public Levels Level { get; set; }

        public Logger(string path, Levels level)
        {
            _path = path;
            Level = level;
        }

        public void Log(Levels level, string message)
        {
            if (level >= Level)
            {
                Write(level.ToString(), message);
            }
        }

        public void Log(Levels level, Exception exception)
        {
            Log(level, exception.ToString());
        }

        public void Log(Levels level, string message, string file, string member, int line)
        {
            Log(level, string.Format("{0} ({1} in {2}:{3})", message, member, file, line));
        }

        /// <summary>
        /// Written whatever the level, so every log names the build and system it came from.
        /// </summary>
        public void LogVersion()
        {
            Write("VERSION", typeof(Logger).Assembly.GetName().Version + " on " + OSVersionInfo.GetOSVersionInfo().FullName);
        }

        /// <summary>
        /// One file a day: the date goes before the extension of the path the logger was given,
        /// so the startup cleanup and the log export find the files by name and creation time.
        /// </summary>
        private void Write(string tag, string message)
        {
            DateTime now = DateTime.Now;
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] ({2}) {3}{4}",
                now, tag, System.Threading.Thread.CurrentThread.ManagedThreadId, message, Environment.NewLine);
            string extension = Path.GetExtension(_path);
            string path = _path.Substring(0, _path.Length - extension.Length) + now.ToString(".yyyyMMdd") + extension;

            lock (_fileLock)
            {
                try
                {
                    File.AppendAllText(path, line);
                }
                catch (Exception)
                {
                    // A log that cannot be written must not stop the caller.
                }
            }
        }
    }
}
