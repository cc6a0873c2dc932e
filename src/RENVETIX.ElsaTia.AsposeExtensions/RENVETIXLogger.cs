/*
 * Writes messages to the console, filtered by a static verbosity level that defaults to TOTAL, so
 * out of the box every level prints. The levels are ordered, so each method prints when the level
 * is above a fixed threshold.
 */
using System;

namespace RENVETIX.ElsaTia.AsposeExtensions
{
    /// <summary>
    /// The order matters: the logging methods compare these values with greater-than.
    /// </summary>
    public enum RENVETIXVerbosityLevel { SILENT = 0, ERROR, INFO, TOTAL }

    /// <summary>
    /// Writes messages to the console depending on the verbosity level.
    /// </summary>
    public static class Logger
    {
        static Logger()
        {
            // Holds the Mono.Runtime type if the current runtime provides it, or null otherwise.
            t = System.Type.GetType("Mono.Runtime");
            VerbosityLevel = RENVETIXVerbosityLevel.TOTAL;
        }

        public static void Log(String msg)
        {
        }
        public static RENVETIXVerbosityLevel VerbosityLevel;
        private static Type t;

        public static void LogError(String msg)
        {
            // Errors print at ERROR, INFO and TOTAL, and are suppressed only at SILENT.
            if (VerbosityLevel > RENVETIXVerbosityLevel.SILENT)
            {
                Console.WriteLine(msg);
            }
        }
        public static void LogInfo(String msg)
        {
            if (VerbosityLevel > RENVETIXVerbosityLevel.ERROR)
            {
                Console.WriteLine(msg);
            }
        }
        public static void LogTotal(String msg)
        {
            // Only the TOTAL level lets these messages through.
            if (VerbosityLevel > RENVETIXVerbosityLevel.INFO)
            {
                Console.WriteLine(msg);
            }
        }

    }
}
