using System;
using System.Diagnostics;

namespace Com.HP.App.HPTools.HPDebug
{
    /// <summary>
    /// How much a debug message tells.
    /// </summary>
    public enum VerbosityLevel
    {
        Error,
        Info,
        Verbose
    }

    /// <summary>
    /// Writes the program's debug messages to System.Diagnostics.Trace.
    /// </summary>
    public static class DebugOutput
    {
        #region Constants

        public const int minimal = 1;
        public const int detailed = 3;
        public const int verbose = 4;

        #endregion

        #region Public Methods

        /// <summary>
        /// Writes a message formatted with its arguments, at a numbered level.
        /// </summary>
        public static void WriteLine(string format, int level, params object[] args)
        {
            string message = (args == null || args.Length == 0) ? format : String.Format(format, args);
            Trace.WriteLine(String.Format("[{0}] {1}", level, message));
        }

        /// <summary>
        /// Writes a message formatted with its arguments, at a named level.
        /// </summary>
        public static void WriteLine(string format, VerbosityLevel level, params object[] args)
        {
            WriteLine(format, (int)level, args);
        }

        /// <summary>
        /// Writes a message as it is.
        /// </summary>
        public static void WriteLine(string message)
        {
            WriteLine(message, minimal);
        }

        #endregion
    }
}
