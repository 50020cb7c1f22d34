/*
 * Keeps one FileLogService-based logger per type in a concurrent dictionary. GetObject returns the
 * stored instance, so callers asking for the same type share it.
 */
using System;
using System.Collections.Concurrent;
using EMSWindowsCommon.Log.Common.Log4Net;

namespace EMSWindowsCommon.Log4Net
{
    /// <summary>
    /// One shared logger per type.
    /// </summary>
    public sealed class Singleton : FileLogService
    {
        private static readonly ConcurrentDictionary<Type, Singleton> Instances = new ConcurrentDictionary<Type, Singleton>();

        private Singleton(Type type) : base(type)
        {
        }

        public static Singleton GetObject(Type type)
        {
            // Under a race GetOrAdd may build a second instance, but only one is stored and
            // returned.
            return Instances.GetOrAdd(type, t => new Singleton(t));
        }

        /// <summary>
        /// Writes the message as is, without the "project : method" prefix.
        /// </summary>
        public void Info(string message)
        {
            Logger.Info(message);
        }
    }
}
