/*
 * Keeps one log4net logger per LogType in a static, lock-guarded dictionary that all LogManager
 * instances share. GetLogger returns the registered logger or, on first use, creates one named
 * after the enum value. For that reason, TryAdd's name takes effect only if it is called before
 * any GetLogger for the type. Each logger writes to NAME.log in the program's base directory.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace evteZaWindows.Common.Logger
{
    public enum LogType
    {
        File,
        FileLogger,
        Local,
        DbFile,
        ANL,
        InstallationLog
    }

    /// <summary>
    /// One log4net logger per LogType, each writing to its own file beside the program
    /// (e.g. File.log). TryAdd names the logger (and its file) for a type before first use.
    /// </summary>
    public class LogManager
    {
        private static readonly ConcurrentDictionary<LogType, ILog> loggers = new ConcurrentDictionary<LogType, ILog>();
        private static readonly object sync = new object();

        public bool TryAdd(LogType type, string name)
        {
            lock (sync)
            {
                // Returns false for a type already present, including one that GetLogger created
                // under its default name.
                if (loggers.ContainsKey(type))
                    return false;
                return loggers.TryAdd(type, Create(name));
            }
        }

        public static ILog GetLogger(LogType type)
        {
            ILog log;
            if (loggers.TryGetValue(type, out log))
                return log;
            lock (sync)
                return loggers.GetOrAdd(type, t => Create(t.ToString()));
        }

        private static ILog Create(string name)
        {
            ILog log = log4net.LogManager.GetLogger(typeof(LogManager).Assembly, name);
            var logger = (log4net.Repository.Hierarchy.Logger)log.Logger;
            // log4net returns the same logger for the same name, so the appender is added only on
            // the first Create for that name.
            if (logger.Appenders.Count == 0)
            {
                var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline%exception");
                layout.ActivateOptions();
                // Rolls by size: at 5MB the file is renamed and up to five old files are kept.
                // MinimalLock holds the file only while writing.
                var appender = new RollingFileAppender
                {
                    Name = name,
                    File = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".log"),
                    AppendToFile = true,
                    RollingStyle = RollingFileAppender.RollingMode.Size,
                    MaxSizeRollBackups = 5,
                    MaximumFileSize = "5MB",
                    StaticLogFileName = true,
                    LockingModel = new FileAppender.MinimalLock(),
                    Layout = layout
                };
                appender.ActivateOptions();
                logger.AddAppender(appender);
                logger.Level = log4net.Core.Level.All;
                // Stops messages from also reaching appenders on the root logger.
                logger.Additivity = false;
                logger.Repository.Configured = true;
            }
            return log;
        }
    }
}
