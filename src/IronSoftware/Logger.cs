using System;
using System.IO;

namespace IronSoftware
{
    /// <summary>
    /// Writes the library's diagnostic messages. Quiet until a LoggingMode is chosen.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Where messages go.
        /// </summary>
        public enum LoggingModes
        {
            None,
            Console,
            File
        }

        /// <summary>
        /// Where messages go; None by default. File appends to CyroRix.log in the current folder.
        /// </summary>
        public static LoggingModes LoggingMode { get; set; } = LoggingModes.None;

        private const string LogFileName = "CyroRix.log";

        public static void Log(string message)
        {
            Log(message, ConsoleColor.Gray);
        }

        public static void Log(string message, Exception exception, ConsoleColor color)
        {
            Log(message + " " + exception, color);
        }

        public static void Log(string message, ConsoleColor color)
        {
            switch (LoggingMode)
            {
                case LoggingModes.Console:
                    Console.ForegroundColor = color;
                    Console.WriteLine(message);
                    Console.ResetColor();
                    break;
                case LoggingModes.File:
                    File.AppendAllText(LogFileName, DateTime.Now.ToString("u") + " " + message + Environment.NewLine);
                    break;
            }
        }
    }
}
