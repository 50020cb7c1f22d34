/*
 * Extension helpers for null-safe text, plus a check for the database file named by appSetting
 * DatabasePath.
 */
using System.Configuration;
using System.IO;

namespace EMSWindowsCommon
{
    public static class Common
    {
        /// <summary>
        /// True when the database file named by appSetting DatabasePath exists.
        /// </summary>
        public static bool CheckForEvteZaDatabase()
        {
            return File.Exists(ConfigurationManager.AppSettings["DatabasePath"]);
        }

        public static string ToSafeString(this object value)
        {
            return value == null ? string.Empty : value.ToString();
        }

        public static string ToSafeUpperString(this string value)
        {
            // The invariant culture keeps the result independent of the machine's regional
            // settings.
            return value == null ? string.Empty : value.ToUpperInvariant();
        }
    }
}
