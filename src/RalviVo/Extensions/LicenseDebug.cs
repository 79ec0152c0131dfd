using System.Runtime.CompilerServices;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Controls the licensing debug mode.
    /// </summary>
    internal class LicenseDebug
    {
        /// <summary>
        /// Determines if debugging mode is enabled.
        /// </summary>
        public static bool IsDebugMode { get; internal set; }

        /// <summary>
        /// Enables debugging mode by setting IsDebugMode to True.
        /// </summary>
        private static void EnableDebugMode()
        {
            IsDebugMode = true;
        }
    }
}
