/*
 * Supplies a console logger whose threshold comes from the APIUPDATER_LOG_LEVEL environment
 * variable. It also supplies a helper that strips one pair of matching quotes.
 */
using System;
using APIUpdater.Framework.Log;

namespace APIUpdater.Framework.Util
{
    public static class Utils
    {
        public static IAPIUpdaterListener ConsoleListenerWithLogLevelFromEnvironmentVarFor(string name)
        {
            // Parsing ignores case, so "debug" works; an unset or unknown value leaves Warning as
            // the threshold.
            if (!Enum.TryParse(Environment.GetEnvironmentVariable("APIUPDATER_LOG_LEVEL"), true, out LogLevel level))
                level = LogLevel.Warning;
            return new ConsoleListener(name, level);
        }

        public static string Unquote(this string value)
        {
            // Needs at least two characters with the same quote at both ends: 'A.dll' becomes
            // A.dll, while a mixed pair stays as is.
            if (value.Length > 1 && (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0])
                return value.Substring(1, value.Length - 2);
            return value;
        }
    }

    class ConsoleListener(string name, LogLevel minimum) : IAPIUpdaterListener
    {
        /// <summary>
        /// Relies on the enum order, so a Warning threshold passes only Warning and Error; printed
        /// lines read "[name] Debug: message".
        /// </summary>
        public bool WillLog(LogLevel level) => level >= minimum;

        public void Log(LogLevel level, string message)
        {
            if (WillLog(level))
                Console.WriteLine("[{0}] {1}: {2}", name, level, message);
        }
    }
}
