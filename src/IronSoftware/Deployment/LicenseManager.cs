using System;
using System.Diagnostics;
using IronSoftware.Exceptions;
using RalviVo.Extensions;

namespace IronSoftware.Deployment
{
    /// <summary>
    /// Holds the licence key and trial state, reads the key setting, and asks the licence
    /// authority about keys.
    /// </summary>
    internal static class LicenseManager
    {
        /// <summary>
        /// The stored licence key.
        /// </summary>
        public static string LicenseKeyValue { get; set; }

        /// <summary>
        /// Set only through License.SetTrial.
        /// </summary>
        public static bool IsTrial { get; set; }

        /// <summary>
        /// Reads the "(ProductName).LicenseKey" setting from the app's settings; null when none is
        /// set.
        /// </summary>
        public static string ReadLicenseKeySetting(ILicenseSuite suite)
        {
            return new IronSettings().ReadAppSetting(suite.ProductName + ".LicenseKey", suite.ProductAssembly);
        }

        public static bool IsDevelopmentEnvironment()
        {
            return Debugger.IsAttached || IsTrial;
        }

        /// <summary>
        /// Throws a LicensingException when the key is not valid for the product.
        /// </summary>
        public static void ValidateLicenseKey(ILicenseSuite suite, string licenseKey)
        {
            LicenseAuthority.Verify(licenseKey, suite);
        }

        /// <summary>
        /// Gives the reason in message when the key is not valid, and logs it when logFailure is
        /// set.
        /// </summary>
        public static bool IsValid(ILicenseSuite suite, string licenseKey, out string message, bool logFailure)
        {
            try
            {
                ValidateLicenseKey(suite, licenseKey);
                message = null;
                return true;
            }
            catch (LicensingException ex)
            {
                message = ex.Message;
                if (logFailure)
                    Logger.Log(message, ConsoleColor.DarkYellow);
                return false;
            }
        }

        public static string GetKeyType(string licenseKey)
        {
            return LicenseAuthority.GetKeyType(licenseKey);
        }

        public static bool IsKeyGeneratedWithinDays(ILicenseSuite suite, int days)
        {
            return LicenseAuthority.WasKeyGeneratedWithinDays(suite, days);
        }
    }

    /// <summary>
    /// What the licence authority knows of a key.
    /// </summary>
    internal class LicenseKeyDetails
    {
        public LicenseKeyDetails(string licenseKey, ILicenseSuite suite)
        {
            ExpiryDate = LicenseAuthority.GetExpiryDate(licenseKey, suite);
        }

        public DateTime ExpiryDate { get; }
    }
}
