using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace MiriTor.Core
{
    /// <summary>
    /// Small static logger. <see cref="Init"/> once at startup to open a
    /// per-day file and write a banner with the app version and runtime.
    /// <see cref="ConsoleLevel"/> gates the stderr echo independently of the
    /// file (which always receives <see cref="MinLevel"/>+). Writes are
    /// serialized so several threads can call in.
    /// </summary>
    public static class Log
    {
        private static readonly object Sync = new object();
        private static readonly List<string> Session = new List<string>();
        private static StreamWriter _file;

        /// <summary>Caps stderr noise; the file keeps everything.</summary>
        public static LogLevel ConsoleLevel { get; set; } = LogLevel.Info;

        /// <summary>Minimum level at all; <see cref="Debug"/> calls below this are skipped.</summary>
        public static LogLevel MinLevel { get; set; } = LogLevel.Info;

        public static string Directory { get; private set; }
        public static string FilePath { get; private set; }

        /// <summary>Echo lines to stderr as well.</summary>
        public static bool EchoToConsole { get; set; }

        /// <summary>
        /// Fires on the calling thread for every line (already tagged and
        /// timestamped).
        /// </summary>
        public static event Action<LogLevel, string> Line;

        /// <summary>Assembly version as major.minor.build.</summary>
        public static string AppVersion =>
            Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        // ------------------------------------------------------------- init/io
        public static void Init(string directory = null, bool file = true)
        {
            if (file)
            {
                try
                {
                    Directory = directory ?? Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "MiriTorViewer", "logs");
                    System.IO.Directory.CreateDirectory(Directory);
                    FilePath = Path.Combine(Directory,
                        "miritor-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                    // Append with shared read/write lets several sessions on the same day write
                    // one file and lets it be read while open.
                    _file = new StreamWriter(new FileStream(FilePath, FileMode.Append,
                        FileAccess.Write, FileShare.ReadWrite));
                }
                catch (Exception ex)
                {
                    // Rendering goes on with only the in-memory session and console echo; FilePath
                    // and Directory may already be set even though no file is open.
                    _file = null; // a read-only profile must never block rendering
                    Write(LogLevel.Warn, "log", "cannot open log file: " + ex.Message);
                }
            }

            // The banner is written even when the file could not be opened, so it still reaches
            // the session and the console.
            Write(LogLevel.Info, "app",
                $"BELSAVEL Visio Viewer {AppVersion} | {(Environment.Is64BitProcess ? 64 : 32)}-bit | " +
                $"{Environment.OSVersion.VersionString} | user {Environment.UserName}");
        }

        /// <summary>
        /// Checking before Write skips the call when Debug is off, though the message string is
        /// still built by the caller.
        /// </summary>
        public static void D(string area, string msg) { if (MinLevel <= LogLevel.Debug) Write(LogLevel.Debug, area, msg); }
        public static void I(string area, string msg) => Write(LogLevel.Info, area, msg);
        public static void W(string area, string msg) => Write(LogLevel.Warn, area, msg);
        public static void E(string area, string msg) => Write(LogLevel.Error, area, msg);

        private static void Write(LogLevel level, string area, string msg)
        {
            // MinLevel is checked here too, so Info, Warn and Error calls are also dropped when
            // they fall below it.
            if (level < MinLevel) return;

            string tag;
            switch (level)
            {
                case LogLevel.Debug: tag = "DBG"; break;
                case LogLevel.Info: tag = "INF"; break;
                case LogLevel.Warn: tag = "WRN"; break;
                default: tag = "ERR"; break;
            }
            var line = DateTime.Now.ToString("HH:mm:ss.fff") + " " + tag + " [" + area + "] " + msg;

            lock (Sync)
            {
                Session.Add(line);
                // Past 20000 lines the oldest 5000 are dropped at once, so trimming runs rarely
                // and the list stays between 15000 and 20000 lines.
                if (Session.Count > 20000) Session.RemoveRange(0, 5000);
                // File write failures are swallowed so a full disk or locked file never breaks the
                // caller; null-conditional calls cover the no-file case.
                try { _file?.WriteLine(line); _file?.Flush(); } catch { }
                if (EchoToConsole && level >= ConsoleLevel)
                    try { Console.Error.WriteLine(line); } catch { }
            }

            // Outside the lock: a subscriber calling back in (or blocking on
            // its own lock) must never be able to deadlock the logger.
            try { Line?.Invoke(level, line); } catch { }
        }

        /// <summary>Everything logged this session.</summary>
        public static string SessionText()
        {
            // Taken under the same lock as Write, so the join never sees the list while it is
            // being changed.
            lock (Sync) return string.Join(Environment.NewLine, Session);
        }
    }
}
