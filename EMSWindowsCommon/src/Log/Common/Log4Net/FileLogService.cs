/*
 * Wraps a log4net logger taken from LogFiles for one type and writes each entry as a single
 * formatted line. ILogService exposes only Info and Fatal; Warn is reached only through the class.
 */
using System;
using log4net;

namespace EMSWindowsCommon.Log.Common.Log4Net
{
    public interface ILogService
    {
        void Info(string projectName, string methodName, string message);
        void Fatal(string projectName, string methodName, string message);
    }

    /// <summary>
    /// Writes "project : method : message" lines for the given type to the files of LogFiles.
    /// </summary>
    public class FileLogService : ILogService
    {
        /// <summary>
        /// Protected so that Singleton can also write messages without the project and method
        /// prefix.
        /// </summary>
        protected readonly ILog Logger;

        public FileLogService(Type type)
        {
            Logger = LogFiles.GetLogger(type);
        }

        public void Info(string projectName, string methodName, string message)
        {
            Logger.Info(Format(projectName, methodName, message));
        }

        public void Warn(string projectName, string methodName, string message)
        {
            Logger.Warn(Format(projectName, methodName, message));
        }

        public void Fatal(string projectName, string methodName, string message)
        {
            Logger.Fatal(Format(projectName, methodName, message));
        }

        private static string Format(string projectName, string methodName, string message)
        {
            // For example, ("DataLayer", "GetUserDetails", "boom") gives "DataLayer :
            // GetUserDetails : boom".
            return projectName + " : " + methodName + " : " + message;
        }
    }
}
