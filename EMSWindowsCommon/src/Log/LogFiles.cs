/*
 * Hands out log4net loggers from one repository that is built in code on first use, so
 * FileLogService, Singleton and ErrorLog all write to the same rolling file. GetLogger creates the
 * repository under a lock the first time a logger is asked for and leaves it alone afterwards.
 * ErrorLog joins the non-empty fields of an ExceptionMessage into one Error entry.
 */
using System;
using System.IO;
using System.Linq;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace EMSWindowsCommon.Log
{
    /// <summary>
    /// The log4net repository "EMSWindowsCommon", configured once in code: a rolling file
    /// Logs/EMSWindows.log beside the running program (AppDomain base directory).
    /// </summary>
    public static class LogFiles
    {
        public const string RepositoryName = "EMSWindowsCommon";
        /// <summary>
        /// DALSettings lists this folder too, when it collects log files to send.
        /// </summary>
        public static readonly string Folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
        private static readonly object Sync = new object();

        public static ILog GetLogger(Type type)
        {
            // The existence check and the creation share one lock, so two threads asking at once
            // cannot both build the repository.
            lock (Sync)
            {
                if (!LogManager.GetAllRepositories().Any(r => r.Name == RepositoryName))
                {
                    var hierarchy = (Hierarchy)LogManager.CreateRepository(RepositoryName);
                    var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
                    layout.ActivateOptions();
                    // The file rolls at 5 MB and keeps five old copies. MinimalLock opens the file
                    // only for each write, so other readers can open it in between.
                    var appender = new RollingFileAppender
                    {
                        File = Path.Combine(Folder, "EMSWindows.log"),
                        AppendToFile = true,
                        RollingStyle = RollingFileAppender.RollingMode.Size,
                        MaximumFileSize = "5MB",
                        MaxSizeRollBackups = 5,
                        StaticLogFileName = true,
                        LockingModel = new FileAppender.MinimalLock(),
                        Layout = layout
                    };
                    appender.ActivateOptions();
                    hierarchy.Root.AddAppender(appender);
                    // Level All at the root lets every entry through; nothing is filtered by level
                    // here.
                    hierarchy.Root.Level = log4net.Core.Level.All;
                    // Marks the repository as configured so log4net does not treat it as
                    // unconfigured and drop entries.
                    hierarchy.Configured = true;
                }
            }
            // Each call returns a logger named after the type, from this repository only.
            return LogManager.GetLogger(RepositoryName, type);
        }
    }

    public static class ErrorLog
    {
        private static readonly ILog Logger = LogFiles.GetLogger(typeof(ErrorLog));

        public static void WriteErrorLog(EMSWindowsPropertyLayer.ExceptionMessage exceptionMessage)
        {
            if (exceptionMessage == null)
                return;
            // Empty and null parts are left out: with only the project "DataLayer", the method "X"
            // and the message "boom" set, the entry is "DataLayer | X | boom".
            Logger.Error(string.Join(" | ", new[] { exceptionMessage.ProjectName, exceptionMessage.MethodName,
                exceptionMessage.Message, exceptionMessage.CustomMessage, exceptionMessage.InnerException,
                exceptionMessage.StackTrace }.Where(part => !string.IsNullOrEmpty(part))));
        }
    }
}
