// STAND-IN: the app analytics service. The real service sends usage data to the seller; this
// stand-in sends nothing and only logs, while enabled, that a licence key was registered.
using System;
using IronSoftware;

namespace RalviVo.Extensions
{
    internal static class AppAnalytics
    {
        /// <summary>
        /// On until License.DisableAppAnalytics is called.
        /// </summary>
        public static bool IsEnabled { get; set; } = true;

        public static void RegisterLicenseKey(string licenseKey, ILicenseSuite suite)
        {
            if (IsEnabled)
                Logger.Log("[AppAnalytics] licence key registered for " + suite.ProductName, ConsoleColor.White);
        }
    }
}
