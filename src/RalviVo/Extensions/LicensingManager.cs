/*
 * Decides whether a product may be used under a license key, and finds that key. A key comes from
 * the LicenseKey property, a per-product cache, or configuration read through ReadConfigValue
 * under a product-specific setting and then a second setting. IsValidLicense runs the key through
 * a fixed chain of checks and stops at the first failure. Results are kept in a validation cache
 * keyed by key and product, plus one flag that any success sets; changing LicenseKey clears both.
 * IsLicensed and EnsureLicensed combine the lookup and the validation, and the blocked flag
 * short-circuits them.
 */
#pragma warning disable
using IronSoftware;
using IronSoftware.Exceptions;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reflection;
namespace RalviVo.Extensions
{
    internal static class LicensingManager
    {
        /// <summary>
        /// Maps product.wvfsbu to the key found in configuration, or to "" once a lookup found
        /// nothing, so later calls skip the configuration reads.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> licenseKeyCache;
        /// <summary>
        /// Keyed by the (key, product) pair. Only a true entry lets IsValidLicense skip its checks,
        /// so a cached false is re-checked on the next call.
        /// </summary>
        private static readonly ConcurrentDictionary<(string, nmwsmn), bool> validationCache;
        /// <summary>
        /// Not tied to any product: after one successful validation, IsLicensed returns true for
        /// every product until LicenseKey changes.
        /// </summary>
        private static bool hasValidLicense;
        /// <summary>
        /// Used only around the read of hasValidLicense in IsLicensed.
        /// </summary>
        private static readonly object syncRoot;
        private static string licenseKey;
        /// <summary>
        /// When set, IsLicensed, IsValidLicense and DevelopmentEnvironmentDetected return false,
        /// and EnsureLicensed throws.
        /// </summary>
        private static bool licensingBlocked;
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static bool IsLicensingBlocked
        {
            get => licensingBlocked;
            set => licensingBlocked = value;
        }
        public static string LicenseKey
        {
            get => licenseKey;
            set
            {
                // This runs before the equality test, so it happens even when the value is
                // unchanged.
                nmwswl.pjbjub();
                // Assigning the same key again keeps earlier validation results. A different key,
                // including null, forces full revalidation.
                if (licenseKey == value)
                {
                    return;
                }
                licenseKey = value;
                hasValidLicense = false;
                validationCache.Clear();
            }
        }
        /// <summary>
        /// With allowSoftFailure set, a failure from the eligibility check whose message has a
        /// particular prefix is logged and tolerated rather than rejected.
        /// </summary>
        public static bool IsLicensed(nmwsmn product, bool allowSoftFailure = false)
        {
            if (IsLicensingBlocked)
            {
                return false;
            }
            lock (syncRoot)
            {
                // A success recorded for any product is enough here. The key lookup and the checks
                // are skipped entirely.
                if (hasValidLicense)
                {
                    return true;
                }
            }
            // GetLicenseKey may return null or "". IsValidLicense then reports the key as missing.
            return IsValidLicense(product, GetLicenseKey(product), out var _, allowSoftFailure);
        }
        /// <summary>
        /// The checks run in a fixed order: blocked, missing key, cached success, product, policy,
        /// environment, eligibility, key, activation. Each failure except a tolerated eligibility
        /// failure records false for the pair and returns; passing all of them records true.
        /// </summary>
        public static bool IsValidLicense(nmwsmn product, string key, out string message, bool allowSoftFailure = false)
        {
            if (IsLicensingBlocked)
            {
                message = nmwsyk.ttjrlk(30191);
                return false;
            }
            if (IsLicenseKeyMissing(key, product, out message))
            {
                return false;
            }
            if (validationCache.TryGetValue((key, product), out var value) && value)
            {
                return true;
            }
            if (FailsProductCheck(product, out message))
            {
                validationCache.AddOrUpdate((key, product), false, (entry, existing) => false);
                return false;
            }
            if (FailsPolicyCheck(key, product, out message))
            {
                validationCache.AddOrUpdate((key, product), false, (entry, existing) => false);
                return false;
            }
            if (FailsEnvironmentCheck(key, out message))
            {
                validationCache.AddOrUpdate((key, product), false, (entry, existing) => false);
                return false;
            }
            if (FailsEligibilityCheck(key, product, out message))
            {
                // The tolerated case falls through to the remaining checks. Its message is then
                // overwritten by FailsKeyCheck, so callers never see it on success.
                if (allowSoftFailure && message != null && message.StartsWith(nmwsyk.ttjrlk(29796)))
                {
                    Logger.Log(nmwsyk.ttjrlk(30716) + product.wvfsbu + nmwsyk.ttjrlk(30624), ConsoleColor.DarkYellow);
                }
                else
                {
                    validationCache.AddOrUpdate((key, product), false, (entry, existing) => false);
                    return false;
                }
            }
            if (FailsKeyCheck(key, product, out message))
            {
                validationCache.AddOrUpdate((key, product), false, (entry, existing) => false);
                return false;
            }
            if (FailsActivationCheck(key, product, out message))
            {
                validationCache.AddOrUpdate((key, product), false, (entry, existing) => false);
                return false;
            }
            // Set outside syncRoot, and it is never reset here on failure. Only the LicenseKey
            // setter clears it.
            hasValidLicense = true;
            validationCache.AddOrUpdate((key, product), true, (entry, existing) => true);
            return true;
        }
        /// <summary>
        /// Tries three spellings of the setting in turn, the first two only when the result is
        /// non-blank. For "A.B" it tries "A.B", then "a.b", then "A_B". The third result is
        /// returned as is, blank or null. Any exception is logged and yields null.
        /// </summary>
        public static string ReadConfigValue(string settingName, Assembly assembly)
        {
            try
            {
                nmwsnb configReader = new nmwsnb();
                string text;
                if (!string.IsNullOrWhiteSpace(text = configReader.yxqvmt(settingName, assembly)))
                {
                    return text;
                }
                if (!string.IsNullOrWhiteSpace(text = configReader.yxqvmt(settingName.ToLowerInvariant(), assembly)))
                {
                    return text;
                }
                return configReader.yxqvmt(settingName.Replace('.', '_'), assembly);
            }
            catch (Exception ex)
            {
                Logger.Log(nmwsyk.ttjrlk(3469), ex, ConsoleColor.DarkRed);
            }
            return null;
        }
        [Obsolete("The method is renamed to DevelopmentEnvironmentDetected, please use that. This method will be removed in future releases")]
        public static bool IsDevelopmentEnvironment()
        {
            return DevelopmentEnvironmentDetected();
        }
        /// <summary>
        /// Always false while licensing is blocked, whatever nmwswu.nnxvjg would report.
        /// </summary>
        public static bool DevelopmentEnvironmentDetected()
        {
            return !IsLicensingBlocked && nmwswu.nnxvjg();
        }
        public static void EnsureLicensed(nmwsmn product, string key = null)
        {
            if (IsLicensingBlocked)
            {
                // The exception is built from the product here, but from the validation message
                // further down.
                throw new LicensingException(product);
            }
            // A non-blank key argument bypasses the lookup. No soft failure is allowed, so every
            // eligibility failure throws.
            string text = ((!string.IsNullOrWhiteSpace(key)) ? key : GetLicenseKey(product));
            if (!IsValidLicense(product, text, out var message))
            {
                // A failure without a message still throws, with an empty message.
                throw new LicensingException(message ?? "");
            }
        }
        /// <summary>
        /// Returns null for a blank key and for any exception from parsing.
        /// </summary>
        public static DateTime? GetExpiryDate(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return null;
            }
            try
            {
                return nmwsws.atvyrl(key);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Lookup order: the LicenseKey property, then the per-product cache, then the
        /// product-specific setting, then the second setting, each read from product.wvfsbs.
        /// </summary>
        public static string GetLicenseKey(nmwsmn product)
        {
            string result = (LicenseKey ?? "").Trim();
            // Trim turns a whitespace-only LicenseKey into "", which falls through to the other
            // sources.
            if (result != null && result != "")
            {
                Logger.Log(nmwsyk.ttjrlk(3182), ConsoleColor.DarkYellow);
                return result;
            }
            if (licenseKeyCache.TryGetValue(product.wvfsbu, out var value))
            {
                // This can be "" from an earlier failed lookup, not null, and callers treat both
                // as missing.
                return value;
            }
            string settingName = product.wvfsbu + nmwsyk.ttjrlk(3131);
            result = ReadConfigValue(settingName, product.wvfsbs);
            if (result != null && result != "")
            {
                licenseKeyCache.AddOrUpdate(product.wvfsbu, result, (name, existing) => result);
                // Goes through the setter, which clears the validation cache and hasValidLicense
                // when the key differs. Later calls then return from the first branch.
                LicenseKey = result;
                Logger.Log(nmwsyk.ttjrlk(3127), ConsoleColor.DarkYellow);
                return result;
            }
            settingName = nmwsyk.ttjrlk(3073);
            result = ReadConfigValue(settingName, product.wvfsbs);
            if (result != null && result != "")
            {
                licenseKeyCache.AddOrUpdate(product.wvfsbu, result, (name, existing) => result);
                LicenseKey = result;
                Logger.Log(nmwsyk.ttjrlk(4042), ConsoleColor.DarkYellow);
                return result;
            }
            // TryAdd leaves an existing entry in place. This marks the product as having no
            // configured key, so the settings are not read again.
            licenseKeyCache.TryAdd(product.wvfsbu, "");
            return null;
        }
        /// <summary>
        /// Expired means the expiry date is on or before today, comparing UTC dates only. A trial
        /// created on day D with trialDays 14 expires on D+14: on D+13 the difference is 1, so it
        /// is not expired; on D+14 it is 0, so it is expired.
        /// </summary>
        public static bool IsTrialExpired(nmwsmn product, int trialDays)
        {
            nmwsyj record = nmwsxy<nmwsyj>.fsxnwx(product.wvfsbu ?? "", nmwswl.pjbjty());
            DateTime? expiry;
            // The first call creates and saves the record and always reports not expired, even
            // when trialDays is zero or negative.
            if (record == null)
            {
                record = new nmwsyj
                {
                    cseumu = product.wvfsbu,
                    pkpgdt = nmwswl.pjbjty(),
                    pkpgdu = DateTime.UtcNow.AddDays(trialDays)
                };
                record.fsxnwz();
                return false;
            }
            expiry = record.pkpgdu;
            // A record without an expiry gets one counted from now, not from when it was created.
            if (!expiry.HasValue)
            {
                record.pkpgdu = DateTime.UtcNow.AddDays(trialDays);
                record.fsxnwz();
                return false;
            }
            expiry = record.pkpgdu;
            TimeSpan timeSpan = expiry.Value.Date - DateTime.UtcNow.Date;
            return timeSpan.TotalDays <= 0.0;
        }
        /// <summary>
        /// Returns null for a blank key and for any exception from nmwsws.atvyri.
        /// </summary>
        public static string GetLicenseKeyDetails(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return null;
            }
            try
            {
                return nmwsws.atvyri(key);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Runs the four Passes checks in order and returns the first failure. The third and fourth
        /// checks have fixed messages because their methods report none. Each check parses the key
        /// again.
        /// </summary>
        internal static bool PassesAllKeyChecks(string key, nmwsmn product, out string message)
        {
            if (!PassesFirstCheck(key, product, out message))
            {
                return false;
            }
            if (!PassesSecondCheck(key, product, out message))
            {
                return false;
            }
            if (!PassesThirdCheck(key, product))
            {
                message = nmwsyk.ttjrlk(3928);
                return false;
            }
            if (!PassesFourthCheck(key, product))
            {
                message = nmwsyk.ttjrlk(3892);
                return false;
            }
            message = null;
            return true;
        }
        /// <summary>
        /// Runs the same four-stage sequence as PassesAllKeyChecks, but with jqsktr and jqsktt on a
        /// single parsed key. The last two failures build their message through nmwswm.oxppft with
        /// fixed text.
        /// </summary>
        internal static bool IsLicenseKeyValid(string key, nmwsmn product, out string message)
        {
            nmwsws parsedKey = new nmwsws(key, product);
            nmwsng checker = new nmwsng(parsedKey);
            if (!checker.jqsktr(product, out message))
            {
                return false;
            }
            if (!checker.jqsktt(product, out message))
            {
                return false;
            }
            if (!checker.jqsktv())
            {
                string newValue = nmwsyk.ttjrlk(3825);
                message = nmwswm.oxppft(product, newValue);
                return false;
            }
            if (!checker.jqsktx())
            {
                string newValue = nmwsyk.ttjrlk(3745);
                message = nmwswm.oxppft(product, newValue);
                return false;
            }
            message = null;
            return true;
        }
        internal static bool IsLicenseKeyValid(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }
            // The product name is the text before the first dot: "Abc.1.x" gives "Abc". A key with
            // no dot is used whole as the name.
            string productName = key.Split('.')[0];
            nmwsmn product = new nmwswr(productName);
            return IsLicenseKeyValid(key, product, out var _);
        }
        /// <summary>
        /// On success, nibdav is taken from a second parse of the key. On failure, only the message
        /// is returned, in nibdat.
        /// </summary>
        internal static nmwswx GetValidationResult(string key, nmwsmn product, out string message)
        {
            if (IsLicenseKeyValid(key, product, out message))
            {
                return new nmwswx
                {
                    nibdau = true,
                    nibdav = new nmwsws(key, product).atvyrm()
                };
            }
            return new nmwswx
            {
                nibdau = false,
                nibdat = message
            };
        }
        internal static bool PassesFirstCheck(string key, nmwsmn product, out string message)
        {
            nmwsws parsedKey = new nmwsws(key, product);
            nmwsng checker = new nmwsng(parsedKey);
            if (!checker.jqsktq(product, out message))
            {
                return false;
            }
            message = null;
            return true;
        }
        internal static bool PassesSecondCheck(string key, nmwsmn product, out string message)
        {
            nmwsws parsedKey = new nmwsws(key, product);
            nmwsng checker = new nmwsng(parsedKey);
            if (!checker.jqskts(product, out message))
            {
                return false;
            }
            message = null;
            return true;
        }
        /// <summary>
        /// Passes product.wvfsbt alongside the product itself.
        /// </summary>
        internal static bool PassesThirdCheck(string key, nmwsmn product)
        {
            nmwsws parsedKey = new nmwsws(key, product);
            nmwsng checker = new nmwsng(parsedKey);
            return checker.jqsktu(product.wvfsbt, product);
        }
        internal static bool PassesFourthCheck(string key, nmwsmn product)
        {
            nmwsws parsedKey = new nmwsws(key, product);
            nmwsng checker = new nmwsng(parsedKey);
            return checker.jqsktw(product.wvfsbt, product);
        }
        /// <summary>
        /// Both this method and SaveLicenseKey hand the key to nmwswf.eoewdl.
        /// </summary>
        internal static void StoreLicenseKey(string key, nmwsmn product)
        {
            nmwswf.eoewdl(key, product);
        }
        internal static void SaveLicenseKey(string key, nmwsmn product)
        {
            nmwswf.eoewdl(key, product);
        }
        private static bool IsLicenseKeyMissing(string key, nmwsmn product, out string message)
        {
            // Null and "" count as missing, but whitespace does not.
            if (string.IsNullOrEmpty(key))
            {
                message = nmwswm.oxppfs(product);
                return true;
            }
            message = null;
            return false;
        }
        private static bool FailsProductCheck(nmwsmn product, out string message)
        {
            // Unlike the other checks, this one looks only at the product, not the key.
            return !nmwswg.xaxgre(product, out message);
        }
        private static bool FailsKeyCheck(string key, nmwsmn product, out string message)
        {
            // Starting from null lets the catch tell whether the callee had already set a message
            // before it threw.
            message = null;
            try
            {
                if (!nmwswg.xaxgrf(key, product, out message))
                {
                    if (string.IsNullOrEmpty(message))
                    {
                        message = FormatFailureMessage(product);
                    }
                    return true;
                }
            }
            catch (LicensingException ex)
            {
                if (string.IsNullOrEmpty(message))
                {
                    // Because message is an out parameter, a message set by the callee before
                    // throwing is kept, and the exception text is used only otherwise.
                    message = FormatFailureMessage(product, ex.Message);
                }
                return true;
            }
            return false;
        }
        private static bool FailsEnvironmentCheck(string key, out string message)
        {
            bool flag = nmwswu.nnxvjh();
            // Fails only when nmwsws.atvyrj accepts the key and nmwswu.nnxvjh returns false, so
            // oxppfx is always given false.
            if (nmwsws.atvyrj(key) && !flag)
            {
                message = nmwswm.oxppfx(flag);
                return true;
            }
            message = null;
            return false;
        }
        private static bool FailsPolicyCheck(string key, nmwsmn product, out string message)
        {
            // Passes the call's result straight through: true from ocnngz means failure, the
            // opposite sense from the other check calls.
            if (nmwswh.ocnngz(key, product, out message))
            {
                return true;
            }
            return false;
        }
        private static bool FailsActivationCheck(string key, nmwsmn product, out string message)
        {
            message = null;
            try
            {
                // efrhgo runs only when olmnnv succeeds. Either call returning false fails the
                // check, and a missing message is replaced with a generic one.
                if (!nmwsnh.olmnnv(key, product, out message) || !nmwsve.efrhgo(key, product))
                {
                    if (string.IsNullOrEmpty(message))
                    {
                        message = FormatFailureMessage(product);
                    }
                    return true;
                }
            }
            catch (LicensingException ex)
            {
                if (string.IsNullOrEmpty(message))
                {
                    message = FormatFailureMessage(product, ex.Message);
                }
                return true;
            }
            return false;
        }
        private static bool FailsEligibilityCheck(string key, nmwsmn product, out string message)
        {
            try
            {
                // Any LicensingException from this call is a failure, and its message is passed
                // on. Other exceptions are not caught.
                nmwspa.ehnaib(key, product);
            }
            catch (LicensingException ex)
            {
                message = ex.Message;
                return true;
            }
            message = null;
            return false;
        }
        private static string FormatFailureMessage(nmwsmn product, string detail = "")
        {
            // A blank detail adds nothing. Otherwise the detail is placed between two fixed
            // strings before being merged into the product message.
            string empty = ((!string.IsNullOrWhiteSpace(detail)) ? (nmwsyk.ttjrlk(2389) + detail + nmwsyk.ttjrlk(2383)) : "");
            return nmwswm.oxppft(product, empty);
        }
        /// <summary>
        /// Creates the shared caches and lock before any member runs. The remaining flags start
        /// false and the key starts null.
        /// </summary>
        static LicensingManager()
        {
            licenseKeyCache = new ConcurrentDictionary<string, string>();
            validationCache = new ConcurrentDictionary<(string, nmwsmn), bool>();
            syncRoot = new object();
        }
    }
}
