/*
 * A single shared logger that writes nowhere until SetLoggerName opens an appending writer. Calls
 * made before that, or after CloseLogger, are formatted and then dropped. Writes and writer
 * changes share one lock, so lines from different threads do not interleave, and AutoFlush flushes
 * each line to the file as soon as it is written.
 */
using System;
using System.IO;

namespace Zenvibex.MobEl.ChargingStation.Common
{
    /// <summary>
    /// One logger for the whole program: each call at or above the level given to SetLoggerName
    /// becomes a line "time LEVEL message" in NANDFlash\Zenvibex\&lt;logger name&gt;.log.
    /// </summary>
    public class ZenvibexLogger
    {
        /// <summary>
        /// Write filters by numeric order, so DEBUG must stay lowest and ERROR highest.
        /// </summary>
        public enum LevelEnum { DEBUG, INFO, WARN, ERROR }

        private static readonly ZenvibexLogger instance = new ZenvibexLogger();
        private static readonly object sync = new object();
        private static LevelEnum level = LevelEnum.DEBUG;
        private static StreamWriter writer = null;

        public static ZenvibexLogger GetLogger()
        {
            return instance;
        }

        public static void SetLoggerName(string name, LevelEnum minimumLevel)
        {
            lock (sync)
            {
                level = minimumLevel;
                // The file is opened for appending, so lines from earlier runs stay.
                writer = new StreamWriter("NANDFlash\\Zenvibex\\" + name + ".log", true);
                writer.AutoFlush = true;
            }
        }

        public static void CloseLogger(string text)
        {
            // The text is logged before the writer closes, so it becomes the file's last line,
            // subject to the level filter like any Info call.
            instance.Info(text);
            lock (sync)
            {
                if (writer != null)
                    writer.Close();
                writer = null;
            }
        }

        public void Debug(string message, params object[] args) { Write(LevelEnum.DEBUG, message, args); }
        public void Info(string message, params object[] args) { Write(LevelEnum.INFO, message, args); }
        public void Warn(string message, params object[] args) { Write(LevelEnum.WARN, message, args); }
        public void Error(string message, params object[] args) { Write(LevelEnum.ERROR, message, args); }
        public void WarnException(string message, Exception exception) { Write(LevelEnum.WARN, message + " " + exception, null); }
        public void ErrorException(string message, Exception exception) { Write(LevelEnum.ERROR, message + " " + exception, null); }

        /// <summary>The message is formatted only when arguments are given.</summary>
        internal static string Format(string message, object[] args)
        {
            // With no arguments the message is used verbatim, so text containing braces, such as
            // an exception dump from WarnException, does not go through string.Format.
            return args != null && args.Length > 0 ? string.Format(message, args) : message;
        }

        private void Write(LevelEnum messageLevel, string message, object[] args)
        {
            // Formatting happens before the lock is taken and before the level check.
            message = Format(message, args);
            lock (sync)
            {
                if (writer != null && messageLevel >= level)
                    writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + messageLevel + " " + message);
            }
        }
    }
}
