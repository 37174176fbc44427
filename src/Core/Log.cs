/*
 * The add-in's logger: static Debug/Info/Warn/Error calls written through NLog to a daily file
 * under DirectoryPath. The NLog setup is built in code on first use. A logging failure is
 * swallowed, so no caller ever sees an exception from here.
 */
using System;
using System.IO;
using System.Linq;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Fennetec.Addin.SW
{
    public static class Log
    {
        /// <summary>Folder the log files (and hang dumps) are written to.</summary>
        public static string DirectoryPath { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fennetec", "logs");

        private const string FilePrefix = "addin-";

        private static readonly Lazy<Logger> _logger = new Lazy<Logger>(Configure);

        private static Logger Configure()
        {
            try
            {
                Directory.CreateDirectory(DirectoryPath);
                var config = new LoggingConfiguration();
                var file = new FileTarget("file")
                {
                    FileName = Path.Combine(DirectoryPath, FilePrefix + "${shortdate}.log"),
                    Layout = "${longdate} ${level:uppercase=true:padding=-5} [${threadid}] ${message}${onexception:${newline}${exception:format=tostring}}",
                };
                config.AddRule(LogLevel.Debug, LogLevel.Fatal, file);
                LogManager.Configuration = config;
            }
            catch
            {
                // Without a writable folder the logger still exists and simply writes nowhere.
            }
            return LogManager.GetLogger("Fennetec.Addin.SW");
        }

        /// <summary>The most recently written log file, or null when there is none.</summary>
        public static string NewestFilePath()
        {
            try
            {
                if (!Directory.Exists(DirectoryPath)) return null;
                LogManager.Flush();
                return new DirectoryInfo(DirectoryPath).GetFiles(FilePrefix + "*.log")
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .Select(f => f.FullName)
                    .FirstOrDefault();
            }
            catch
            {
                return null;
            }
        }

        public static void Debug(string message) => Write(LogLevel.Debug, null, message);
        public static void Info(string message) => Write(LogLevel.Info, null, message);
        public static void Warn(string message) => Write(LogLevel.Warn, null, message);
        public static void Error(string message) => Write(LogLevel.Error, null, message);
        public static void Error(Exception ex, string message) => Write(LogLevel.Error, ex, message);

        private static void Write(LogLevel level, Exception ex, string message)
        {
            try
            {
                if (ex == null) _logger.Value.Log(level, message);
                else _logger.Value.Log(level, ex, message);
            }
            catch
            {
                // Logging must never break the caller.
            }
        }
    }
}
