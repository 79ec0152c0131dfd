/*
 * Tracks and enforces the library's license state through static members on top of the shared
 * license manager. LicenseKey loads a stored key setting into the manager's shared key value when
 * none is set, and registers the first non-empty key once. IsLicensed validates that key on its
 * first read and caches the outcome in two static flags; setting a new key clears the cache.
 * CheckLicense does the enforcing: with no key it either returns quietly or throws a
 * LicensingException, and with a key it validates it. On an invalid-key failure it throws a
 * tailored message for developer or expired keys, and otherwise rethrows the original error.
 * Private helpers open links in a browser, choose the folder named in messages and format expiry
 * dates.
 */
using System;
using System.ComponentModel;
using RalviVo.Extensions;
using System.Diagnostics;
using IronSoftware.Deployment;
using IronSoftware.Exceptions;
using CyroRix.Licensing;
using System.Runtime.InteropServices;
using LicenseManager = IronSoftware.Deployment.LicenseManager;

namespace CyroRix
{
    /// <summary>
    /// CyroRix license and helper functions
    /// </summary>
    public static class License
    {

        /// <summary>
        /// Get if CyroRix is licensed
        /// </summary>
        public static bool IsLicensed
        {
            // Validation runs only on the first read after the cache is cleared, using the key
            // from LicenseKey, which may itself load the stored setting. Later reads return the
            // cached flag until LicenseKey's setter clears it.
            get
            {
                if (_isLicenseCheckCompleted == false)
                {
                    var key = License.LicenseKey;
                    // A null or empty key counts as unlicensed without calling the validator.
                    if (string.IsNullOrEmpty(key))
                        _isLicensed = false;
                    else
                        _isLicensed = LicenseManager.IsValid(new CyroRixLicenseSuite(), key, out _, false);
                    // The check is marked done even when validation fails, so a failed result is
                    // cached as well and is not retried on every read.
                    _isLicenseCheckCompleted = true;
                }
                return _isLicensed;
            }
            // Lets code inside the assembly force the cached result and mark it as checked,
            // without running validation.
            internal set
            {
                _isLicensed = value;
                _isLicenseCheckCompleted = true;
            }
        }

        /// <summary>
        /// Gets or sets your CyroRix License Key.
        /// </summary>
        public static string LicenseKey
        {
            get
            {
                // The stored setting is read only while the manager holds no key, so a key
                // assigned through the setter takes precedence over the stored one.
                if ((LicenseManager.LicenseKeyValue == null) || (LicenseManager.LicenseKeyValue == ""))
                {
                    var setting = LicenseManager.ReadLicenseKeySetting(new CyroRixLicenseSuite());
                    // The loaded value is stored even when empty. In that case the condition above
                    // is still true on the next read, so the setting is read again.
                    LicenseManager.LicenseKeyValue = setting;
                    if (!string.IsNullOrEmpty(setting))
                        SetLicenseAndCheckProjectLicenses(setting ?? "");
                }
                return LicenseManager.LicenseKeyValue;
            }
            set
            {
                // Clearing the cache below makes the next IsLicensed read revalidate against this
                // value. An empty value lets the next LicenseKey read fall back to the stored
                // setting.
                LicenseManager.LicenseKeyValue = value;
                if (!string.IsNullOrEmpty(value))
                    SetLicenseAndCheckProjectLicenses(value);
                _isLicenseCheckCompleted = false;
                _isLicensed = false;
            }
        }

        /// <summary>
        /// Determine whether a given license key is valid
        /// </summary>
        /// <param name="licenseKey">
        /// License key to verify
        /// </param>
        /// <returns>
        /// True if the key is valid, False if invalid
        /// </returns>
        public static bool IsValidLicense(string licenseKey)
        {
            // Validates the given key on the spot and leaves the cached IsLicensed state
            // untouched. The final argument is true here, while the cached check in IsLicensed
            // passes false.
            return LicenseManager.IsValid(new CyroRixLicenseSuite(), licenseKey, out _, true);
        }

        /// <summary>
        /// Disables app analytics
        /// </summary>
        public static void DisableAppAnalytics()
        {
            AppAnalytics.IsEnabled = false;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        internal static void SetTrial(bool _isTrialValue)
        {
            LicenseManager.IsTrial = _isTrialValue;
        }

        /// <summary>
        /// Registers only the first non-empty key seen in the process. The flag is set before
        /// registering, so every later call returns at the first line.
        /// </summary>
        private static void SetLicenseAndCheckProjectLicenses(string setting)
        {
            if (hasCheckedLicenseKey == true)
                return;
            lock (licenseAccessLock)
            {
                hasCheckedLicenseKey = true;
                AppAnalytics.RegisterLicenseKey(setting, new CyroRixLicenseSuite());
            }
        }

        /// <summary>
        /// Returns normally when the key validates, and also when no key is set in a development
        /// environment whose key was not generated within the last seven days. Every other case
        /// ends in a LicensingException.
        /// </summary>
        internal static void CheckLicense(string ExternalProductName = null)
        {
            // When a product name is passed, LicenseDebugging runs first and throws if debug mode
            // is on, before any key is examined.
            if (!string.IsNullOrEmpty(ExternalProductName))
                LicenseDebugging(ExternalProductName);

            var suite = new CyroRixLicenseSuite();

            // No License Key Set
            if (string.IsNullOrEmpty(License.LicenseKey))
            {
                // With no key in a development environment, the code throws only if a key was
                // generated within the last seven days; otherwise it returns.
                if (LicenseManager.IsDevelopmentEnvironment())
                {
                    // Trial Mode, a new key was recently generated
                    if (LicenseManager.IsKeyGeneratedWithinDays(suite, 7))
                    {
                        ShowInBrowser(suite.WebsiteDomain + Constants.ShowQsLink);

                        throw new IronSoftware.Exceptions.LicensingException(Constants.LicensingIntroDuringTrial + suite.ProductName + Constants.UsageContactPoint + Environment.NewLine +
                                                                             Environment.NewLine + Constants.LicensingIntro + suite.ProductName + Constants.LicensingExplainPoint +
                                                                             Environment.NewLine + Constants.TopThreeReasonsToDownload +
                                                                             Environment.NewLine + Constants.LicensingReason1 +
                                                                             Environment.NewLine + Environment.NewLine + Constants.ShowMeMoreLinkIntro + suite.WebsiteDomain + Constants.ShowMeMoreLink +
                                                                             Environment.NewLine + Environment.NewLine + Constants.LicensingHowToHideThisMessage);
                    }
                    else return;
                }

                // This point is reached only outside a development environment with no key. The
                // link in the message depends on whether a key was generated within the last seven
                // days.
                string licenseLink;
                if (LicenseManager.IsKeyGeneratedWithinDays(suite, 7))
                    licenseLink = Constants.IMLicenseLink;
                else licenseLink = Constants.LicenseLink;
                throw new IronSoftware.Exceptions.LicensingException(Constants.NoLicenseKeyIntro + Environment.NewLine + Environment.NewLine +
                                                                     suite.ProductName + Constants.NoLicenseKeyContactPoint + Environment.NewLine + Environment.NewLine + Constants.MoreAboutLicensingIntro + Environment.NewLine +
                                                                     Constants.MoreInformation + Environment.NewLine + Environment.NewLine +
                                                                     Constants.ContactIntroduction + Environment.NewLine + Environment.NewLine +
                                                                     Constants.MoreAboutLicensingLinkIntro + suite.WebsiteDomain + Constants.DocsHowToLicenseLink + licenseLink + Environment.NewLine +
                                                                     Constants.LicensingDebugLine1 + suite.LicenseKeyPath + Constants.LicensingDebugLine2 + GetBinFolder() + Constants.LicensingDebugLine3);
            }

            try
            {
                // On success the cache is filled directly, so later IsLicensed reads skip
                // validation.
                LicenseManager.ValidateLicenseKey(suite, License.LicenseKey);
                _isLicensed = true;
                _isLicenseCheckCompleted = true;
            }
            catch (LicensingException ex)
            {
                // Only failures whose message contains the Constants.Invalid marker are rewritten.
                // Any other LicensingException falls through to the bare rethrow.
                if (ex.Message.Contains(Constants.Invalid))
                {
                    if (!string.IsNullOrEmpty(License.LicenseKey))
                    {
                        // A developer-type key that failed as invalid gets its own message, and in
                        // development the matching page is also opened.
                        bool keyDebug = LicenseManager.GetKeyType(License.LicenseKey ?? "") == Constants.Developer;
                        if (keyDebug)
                        {
                            if (LicenseManager.IsDevelopmentEnvironment())
                                ShowInBrowser(suite.WebsiteDomain + Constants.DeveloperKeyQsLink);

                            throw new IronSoftware.Exceptions.LicensingException(Constants.LicensedToP1 + suite.ProductName + Constants.LicensedToP2 + Environment.NewLine + Environment.NewLine +
                                                                                 Constants.SoftwareIsNotForDev + suite.ProductName + Constants.SoftwareIsNotForDev2 + Environment.NewLine + Environment.NewLine +
                                                                                 Constants.TransitionFromTrialToProduction + suite.WebsiteDomain + Constants.TransitionFromTrialToProduction2 + GetBinFolder() + Constants.LicensingDebugLine3 + Environment.NewLine + Environment.NewLine + Constants.MoreAboutLicensing3 +
                                                                                 Environment.NewLine + Environment.NewLine + Constants.MoreAboutLicensing2 + suite.LicenseKeyPath + Constants.LicensingDebugLine2 + GetBinFolder() + Constants.LicensingDebugLine3 + Environment.NewLine + Environment.NewLine + Constants.LicensingIntroDuringTrial + suite.ProductName + Constants.UsageContactPoint);
                        }
                    }

                    // Expired license
                    if (!string.IsNullOrEmpty(License.LicenseKey) && ex.Message.Contains(Constants.Expired))
                    {
                        // An invalid key whose failure message also contains the expired marker
                        // gets the version-mismatch message. In development the renewal page is
                        // opened first.
                        if (LicenseManager.IsDevelopmentEnvironment())
                            ShowInBrowser(suite.WebsiteDomain + Constants.ExpiredQsLink);

                        // The key's expiry date feeds both the notice text and GetSupportedUntill.
                        var maxSupportedVersion = GetLicenseExpiry(License.LicenseKey, suite);
                        var assemblyBuildVersion = GetAssemblyBuildVersion();
                        var estimatedSupportedUntill = GetSupportedUntill(maxSupportedVersion);

                        throw new LicensingException(Constants.LicenseKeyVersionMismatch + Environment.NewLine + Environment.NewLine +
                                                     string.Format(Constants.SupportForNotice, suite.ProductName, maxSupportedVersion, Environment.NewLine, Environment.NewLine) +
                                                     Constants.IfYouNeedYouCanRenewHere +
                                                     suite.ExpiredLicenseKeyPath + Environment.NewLine + Environment.NewLine + Constants.UpdatingLicenseKey + Environment.NewLine + Environment.NewLine + Constants.UpdatedKeysCanBeApplied + estimatedSupportedUntill + Environment.NewLine + Environment.NewLine +
                                                     Constants.GettingToThisPagePreviouslyOnLine + suite.WebsiteDomain + Constants.PreviousPageQsLink + GetBinFolder() + Constants.LicensingDebugLine3 + Environment.NewLine + Environment.NewLine +
                                                     Constants.EnterAgainInCodeLine + GetBinFolder() + Constants.LicensingDebugLine3 + Environment.NewLine + Environment.NewLine +
                                                     Constants.ShowInGithub);
                    }
                }

                // The bare throw keeps the original stack trace for failures not rewritten above,
                // including invalid keys that are neither developer nor expired.
                throw;
            }
        }

        /// <summary>
        /// First tries to start the URL directly. If that throws, it falls back to a platform
        /// opener on Windows, Linux or macOS, and on any other platform it only logs. Exceptions
        /// from the fallback launchers propagate to the caller.
        /// </summary>
        private static void ShowInBrowser(string url)
        {
            try
            {
                Process.Start(url);
            }
            catch (Exception ex)
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // The URL goes to the shell command with each Constants.And replaced by
                    // Constants.Caret.
                    Process.Start(new ProcessStartInfo(Constants.Cmd, Constants.CmdParam + url.Replace(Constants.And, Constants.Caret)) { CreateNoWindow = true });
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    Process.Start(Constants.xdgOpen, url);
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    Process.Start(Constants.open, url);
                }
                else
                {
                    IronSoftware.Logger.Log(Constants.ErrorOpenTheUrl + url, ex, ConsoleColor.DarkRed);
                }
            }
        }

        /// <summary>
        /// Chooses which folder name the licensing messages mention: Constants.WwwRoot in a
        /// development environment, otherwise Constants.BinFolder.
        /// </summary>
        private static string GetBinFolder()
        {
            if (LicenseManager.IsDevelopmentEnvironment())
                return Constants.WwwRoot;
            return Constants.BinFolder;
        }

        /// <summary>
        /// Parses the key through LicenseKeyDetails and returns only its expiry date.
        /// </summary>
        private static DateTime GetLicenseExpiry(string licenseKey, CyroRixLicenseSuite product)
        {
            var licenser = new LicenseKeyDetails(licenseKey, product);
            return licenser.ExpiryDate;
        }

        private static string GetAssemblyBuildVersion()
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (version != null)
                return $@"{version.Major}.{version.Minor}.{version.Revision}";
            else return Constants.UnknownVersion;
        }

        /// <summary>
        /// Returns the year and month of the month before the given date, with no zero padding. A
        /// date in May of year Y gives "Y-4", and a January date rolls back to "(Y-1)-12".
        /// </summary>
        private static string GetSupportedUntill(DateTime BuildDate)
        {
            int year = BuildDate.Year;
            int month = BuildDate.Month - 1;
            if (month == 0)
            {
                month = 12;
                year -= 1;
            }

            return $"{year}-{month}";
        }

        /// <summary>
        /// Throws whenever LicenseDebug.IsDebugMode is on, with the product name at the start of
        /// the message; otherwise it does nothing.
        /// </summary>
        internal static void LicenseDebugging(string Product)
        {
            if (LicenseDebug.IsDebugMode)
                throw new IronSoftware.Exceptions.LicensingException(Product + Constants.DebugForIronSoftware);
        }

        /// <summary>
        /// Guards only the one-time key registration in SetLicenseAndCheckProjectLicenses.
        /// </summary>
        private static readonly object licenseAccessLock = new object();
        private static bool hasCheckedLicenseKey = false;

        // caches result after at least one triggered IsLicensed
        private static bool _isLicenseCheckCompleted = false;
        /// <summary>
        /// Meaningful only once _isLicenseCheckCompleted is true. It is also set directly when
        /// CheckLicense validates successfully.
        /// </summary>
        private static bool _isLicensed = false;
    }
}
