/*
 * Decides whether a license key is valid for a ppblpy product, and finds that key. GetLicenseKey
 * takes the key from the LicenseKey property first, then from a per-product cache, then from two
 * configuration settings read through ReadConfigSetting. IsLicenseValid runs the key through an
 * ordered chain of checks and records success in a static validated flag. Later parameterless
 * calls return that flag at once, until LicenseKey is set to a different value. Further helpers
 * read cached online-validation results and dates and decide when online validation is due, and
 * OnlineValidationCache holds one stored response with its expiry and consistency rules.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using IronSoftware.Exceptions;

namespace RalviVo.Extensions
{
    /// <summary>
    /// All state here is static and shared by every product: one key, one validated flag and one
    /// key cache.
    /// </summary>
    internal static class LicenseVerifier
    {
        /// <summary>
        /// Maps product.wypysj to the key found for it. An empty-string entry means a lookup was
        /// already tried for that product and found nothing.
        /// </summary>
        private static readonly Dictionary<string, string> KeyCache = new Dictionary<string, string>();
        /// <summary>
        /// Becomes true only after every check in IsLicenseValid(product, key, out message) passes,
        /// and is cleared when LicenseKey changes.
        /// </summary>
        private static bool validated;
        /// <summary>
        /// Taken only around the read of validated in IsLicenseValid(product).
        /// </summary>
        private static readonly object SyncLock = new object();
        private static string licenseKey;
        private static bool licenseCheckDisabled;

        /// <summary>
        /// Control license checks.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public static bool LicenseCheckDisabled
        {
            // When true, both IsLicenseValid overloads return false, ValidateLicense throws, and
            // DevelopmentEnvironmentDetected returns false.
            get
            {
                return licenseCheckDisabled;
            }
            set
            {
                licenseCheckDisabled = value;
            }
        }

        public static string LicenseKey
        {
            get
            {
                return licenseKey;
            }
            set
            {
                // Assigning the same value keeps an earlier successful validation. A different
                // value forces the next check to run the full chain.
                if (licenseKey != value)
                {
                    validated = false;
                    licenseKey = value;
                }
            }
        }

        /// <summary>
        /// Checks licensing key. Returns false if license isn't valid.
        /// Call this before performing certain actions.
        /// </summary>
        public static bool IsLicenseValid(ppblpy product)
        {
            // A disabled check counts as invalid here, not as valid.
            if (LicenseCheckDisabled)
            {
                return false;
            }
            // If an earlier call passed, the cached result is returned without reading the key or
            // rerunning any check.
            lock (SyncLock)
            {
                if (validated)
                {
                    return true;
                }
            }
            return IsLicenseValid(product, GetLicenseKey(product), out _);
        }

        /// <summary>
        /// Checks licensing key.
        /// Call this before performing certain actions.
        /// </summary>
        public static bool IsLicenseValid(ppblpy product, string key, out string message)
        {
            // Checks run in a fixed order, and the first failure returns with its own message.
            // validated is set only when all seven pass.
            if (LicenseCheckDisabled)
            {
                message = ppbmbp.ayvojd(18585);
                return false;
            }

            // Catches only null or empty keys. A whitespace-only key passes this step and goes on
            // to the later checks.
            if (IsKeyMissing(key, product, out message))
            {
                return false;
            }
         
            if (FailsProductCheck(product, out message))
            {
                return false;
            }
         
            if (FailsKeyCheck(key, product, out message))
            {
                return false;
            }
         
            // Placed after the key and product checks, so the environment is judged only for a key
            // that got that far.
            if (FailsEnvironmentCheck(key, out message))
            {
                return false;
            }
         
            if (FailsStrictCheck(key, product, out message))
            {
                return false;
            }

            if (IsKeyRejected(key, product, out message))
            {
                return false;
            }
          
            if (FailsValidation(key, product, out message))
            {
                return false;
            }
            
            // This write is outside SyncLock, unlike the read in the parameterless overload.
            validated = true;

            return true;
        }
        /// <summary>
        /// Reads Development license key from config or environment vars.
        /// </summary>
        public static string ReadConfigSetting(string settingName, Assembly assembly)
        {
            // Tries three spellings of the setting in turn, stopping at the first one that is not
            // blank. For example, "A.B" tries "A.B", then "a.b", then "A_B".
            try
            {
                var reader = new ppblqm();

                var value = reader.wiqnbs(settingName, assembly);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }

                // If no setting found, also parse lower-cased versions
                value = reader.wiqnbs(settingName.ToLowerInvariant(), assembly);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }

                // also try 'with_dots'
                value = reader.wiqnbs(settingName.Replace('.', '_'), assembly);
                // The third result is returned as read, even if it is empty or whitespace.
                return value;
            }
            catch (Exception ex)
            {
                // Any exception from the reader is logged and ends the lookup with null.
                IronSoftware.Logger.Log(ppbmbp.ayvojd(20475), ex, ConsoleColor.DarkRed);
            }

            return null;
        }

        /// <summary>
        /// Detect if running in a DEV environment.
        /// </summary>
        [Obsolete("The method is renamed to DevelopmentEnvironmentDetected, please use that. This method will be removed in future releases")]
        public static bool IsDevelopmentEnvironment()
        {
            return DevelopmentEnvironmentDetected();
        }

        /// <summary>
        /// Detect if running in a DEV environment.
        /// </summary>
        public static bool DevelopmentEnvironmentDetected()
        {
            // Always false while license checks are disabled, whatever ppbmaf.yyvtjq reports.
            return !LicenseCheckDisabled && ppbmaf.yyvtjq();
        }

        /// <summary>
        /// Checks licensing key.
        /// Call this before performing certain actions.
        /// Throws Exception if not valid.
        /// </summary>
        public static void ValidateLicense(ppblpy product, string key = null)
        {
            if (LicenseCheckDisabled)
            {
                // The exception is built from the product here, while a failed check below builds
                // it from the failure message.
                throw new LicensingException(product);
            }
            // A null, empty or whitespace key falls back to the configured key for the product.
            key = string.IsNullOrWhiteSpace(key) ? GetLicenseKey(product) : key;
            if (!IsLicenseValid(product, key, out string message))
            {
                // Some checks can leave message null, so it is replaced with an empty string
                // before the exception is built.
                throw new LicensingException(message ?? "");
            }
        }

        /// <summary>
        /// Reads date from a online validation local cache
        /// </summary>
        public static DateTime? GetCachedValidationDate(string key)
        {
            // Returns null on a blank key, and also when the cache read throws, so callers cannot
            // tell a missing entry from a failed read.
            if (string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            DateTime? date;
            try
            {
                date = ppbmad.adurfw(key);
            }
            catch
            {
                DateTime? none = null;
                date = none;
            }
            return date;
        }

        public static string GetLicenseKey(ppblpy product)
        {
            string settingName;
            // An explicitly set key always wins, after trimming. A key made only of spaces counts
            // as unset.
            string key = LicenseKey ?? "";
            key = key.Trim();
            if (key != "")
            {
                IronSoftware.Logger.Log(ppbmbp.ayvojd(19697), ConsoleColor.DarkYellow);
                return key;
            }

            // A cached empty string is returned as is. So only the first failed lookup for a
            // product returns null, and later calls return "".
            if (KeyCache.ContainsKey(product.wypysj))
            {
                return KeyCache[product.wypysj];
            }

            // The placeholder is stored before the settings are read, so a product's configuration
            // is searched at most once.
            KeyCache.Add(product.wypysj, "");
            // The first setting name is built from the product's own name plus a fixed suffix.
            settingName = product.wypysj + ppbmbp.ayvojd(19543);
            key = ReadConfigSetting(settingName, product.wypysh);
            if (key != null && key != "")
            {
                KeyCache[product.wypysj] = key;
                // Storing the found key in LicenseKey also clears validated, because the value
                // changes from empty to the key.
                LicenseKey = key;
                IronSoftware.Logger.Log(ppbmbp.ayvojd(19574), ConsoleColor.DarkYellow);
                return key;
            }

            // The second setting name is fixed and does not depend on the product.
            settingName = ppbmbp.ayvojd(19921);
            key = ReadConfigSetting(settingName, product.wypysh);
            if (key != null && key != "")
            {
                KeyCache[product.wypysj] = key;
                LicenseKey = key;
                IronSoftware.Logger.Log(ppbmbp.ayvojd(19963), ConsoleColor.DarkYellow);
                return key;
            }

            return null;
        }

        /// <summary>
        /// Checks Online validation cache file.
        /// Returns whether its time to do online validation or we don't need to do online validation.
        /// </summary>
        /// <param name="product"> Key</param>
        /// <param name="days"> Minimum days to check</param>
        /// <returns></returns>
        public static bool IsOnlineValidationDue(ppblpy product, int days)
        {
            // Returns false whenever it has to create the cache file or set a due date, so the
            // first call never reports validation as due.
            var cacheName = product.wypysj ?? "";

            ppbmbo cache = ppbmbf<ppbmbo>.esyycs(cacheName, ppblzw.sdyutg());

            switch (cache)
            {
                default:
                    //checking time
                    if (cache.maqqza == null)
                    {
                        cache.maqqza = DateTime.UtcNow.AddDays(days);
                        cache.esyycu();
                        return false;
                    }
                    // Only calendar dates are compared, not times. With days = 7 set today, the
                    // result turns true on the seventh day and stays true after it.
                    var remaining = cache.maqqza.Value.Date - DateTime.UtcNow.Date;
                    return remaining.TotalDays <= 0;
                // A missing cache file is created with its due date, a value from ppblzw.sdyutg
                // and the product name, then saved.
                case null:
                    //Initialize a new cache file first time;
                    cache = new ppbmbo();
                    {
                        cache.maqqza = DateTime.UtcNow.AddDays(days);
                        cache.maqqyz = ppblzw.sdyutg();
                        cache.qwblpz = product.wypysj;
                        cache.esyycu();
                    }
                    return false;
            }
        }

        /// <summary>
        /// Reads online validation result cache time (Asp.net -> Online validation response cache cover the logic)
        /// </summary>
        public static string GetCachedValidationResult(string key)
        {
            // Returns null both for a blank key and when the cached read throws.
            if (string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            try
            {
                return ppbmad.adurft(key);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Check group of conditions to see if valid.
        /// </summary>
        internal static bool CheckKeyConditions(string key, ppblpy product, out string message)
        {
            // The format and scope checks supply their own messages. The last two checks use fixed
            // messages.
            if (!CheckKeyFormat(key, product, out message))
            {
                return false;
            }

            if (!CheckKeyScope(key, product, out message))
            {
                return false;
            }

            if (!IsKeyUsable(key, product))
            {
                message = ppbmbp.ayvojd(19784);
                return false;
            }

            if (!IsKeyAllowed(key, product))
            {
                message = ppbmbp.ayvojd(19770);
                return false;
            }

            message = null;
            return true;
        }

        /// <summary>
        /// General licensing check.
        /// </summary>
        internal static bool CheckLicense(string key, ppblpy product, out string message)
        {
            // Runs four rules from one ppblqr built on the parsed key. The first two report their
            // own message, and the last two get a message built from the product and a fixed
            // reason.
            var keyData = new ppbmad(key, product);

            var rules = new ppblqr(keyData);
            if (!rules.uskkry(product, out message))
            {
                return false;
            }

            if (!rules.uskksa(product, out message))
            {
                return false;
            }

            if (!rules.uskksc())
            {
                var reason = ppbmbp.ayvojd(17040);
                message = ppblzx.jqsjnq(product, reason);
                return false;
            }

            if (!rules.uskkse())
            {
                var reason = ppbmbp.ayvojd(16970);
                message = ppblzx.jqsjnq(product, reason);
                return false;
            }

            message = null;
            return true;
        }

        internal static bool IsKeyValid(string key)
        {
            if (key == null || key == "")
            {
                return false;
            }

            // The product code is the text before the first dot, so "ABC.xyz" gives "ABC". A key
            // with no dot uses the whole key as the code.
            string productCode = key.Split('.')[0];
            var product = new ppbmac(productCode);

            string message;
            return CheckLicense(key, product, out message);
        }

        /// <summary>
        /// General licensing check.
        /// </summary>
        internal static ppbmai GetLicenseInfo(string key, ppblpy product, out string message)
        {
            // On failure the result carries the message and icemeb = false. On success the key is
            // parsed again to fill icemec.
            if (!CheckLicense(key, product, out message))
            {
                return new ppbmai { icemeb = false, icemea = message };
            }

            var keyData = new ppbmad(key, product);
            return new ppbmai { icemeb = true, icemec = keyData.adurfx() };
        }

        internal static bool CheckKeyFormat(string key, ppblpy product, out string message)
        {
            // Each of these helpers parses the key into a new ppbmad and ppblqr, so nothing is
            // reused between checks.
            var keyData = new ppbmad(key, product);

            var rules = new ppblqr(keyData);
            if (!rules.uskkrx(product, out message))
            {
                return false;
            }

            message = null;
            return true;
        }

        internal static bool CheckKeyScope(string key, ppblpy product, out string message)
        {
            var keyData = new ppbmad(key, product);

            var rules = new ppblqr(keyData);
            if (!rules.uskkrz(product, out message))
            {
                return false;
            }

            message = null;
            return true;
        }

        internal static bool IsKeyUsable(string key, ppblpy product)
        {
            var keyData = new ppbmad(key, product);

            var rules = new ppblqr(keyData);
            // Unlike the format and scope checks, this one gives no message, so CheckKeyConditions
            // supplies a fixed one.
            return rules.uskksb(product.wypysi, product);
        }

        internal static bool IsKeyAllowed(string key, ppblpy product)
        {
            var keyData = new ppbmad(key, product);

            var rules = new ppblqr(keyData);
            return rules.uskksd(product.wypysi, product);
        }

        internal static void ApplyKey(string key, ppblpy product)
        {
            // ApplyKey and SetKey both make the same single call.
            ppblzq.rgtaao(key, product);
        }

        internal static void SetKey(string key, ppblpy product)
        {
            ppblzq.rgtaao(key, product);
        }

        private static bool IsKeyMissing(string key, ppblpy product, out string message)
        {
            if (string.IsNullOrEmpty(key))
            {
                message = ppblzx.jqsjnp(product);
                return true;
            }
            message = null;
            return false;
        }

        private static bool FailsProductCheck(ppblpy product, out string message)
        {
            // ppblzr.oakhhn reports success, so its result is inverted to mean failure.
            if (ppblzr.oakhhn(product, out message))
            {
                return false;
            }
            return true;
        }

        private static bool IsKeyRejected(string key, ppblpy product, out string message)
        {
            // message starts as null so that, if a LicensingException is thrown before oakhho sets
            // it, the default message can be used.
            message = null;
            try
            {
                if (ppblzr.oakhho(key, product, out message))
                {
                    // if there is empty/null license message...then add default message
                    if (string.IsNullOrEmpty(message))
                    {
                        // A rejection without its own message gets the generic product failure
                        // message.
                        message = BuildFailureMessage(product);
                    }
                    return true;
                }
            }
            catch (LicensingException ex)
            {
                // catch any exceptions
                // if there is empty/null license message...then add default message
                if (string.IsNullOrEmpty(message))
                {
                    // A LicensingException counts as a rejection, and its text becomes the detail
                    // inside the default message. Other exception types propagate.
                    message = BuildFailureMessage(product, ex.Message);
                }
                return true;
            }

            return false;
        }

        private static bool FailsEnvironmentCheck(string key, out string message)
        {
            var isDevelopment = DevelopmentEnvironmentDetected();
            // Fails only when ppbmad.adurfu accepts the key and a development environment is
            // detected. Every other combination passes.
            if (ppbmad.adurfu(key))
            {
                if (isDevelopment)
                {
                    {
                        message = ppblzx.jqsjnu(isDevelopment);
                        return true;
                    }
                }
            }

            message = null;
            return false;
        }

        private static bool FailsKeyCheck(string key, ppblpy product, out string message)
        {
            // ppblzs.syypgp returning true means the key failed, and its message is passed through
            // unchanged.
            if (ppblzs.syypgp(key, product, out message))
            {
                return true;
            }

            return false;
        }

        private static bool FailsValidation(string key, ppblpy product, out string message)
        {
            message = null;
            try
            {
                // Because of ||, ppblyp.joiyrg runs only when ppblqs.yhtypj succeeds, and a
                // failure in either one counts as a validation failure.
                if (!ppblqs.yhtypj(key, product, out message) || !ppblyp.joiyrg(key, product))
                {
                    // if there is empty/null license message...then add default message
                    if (string.IsNullOrEmpty(message))
                    {
                        message = BuildFailureMessage(product);
                    }
                    return true;
                }
            }
            catch (LicensingException ex)
            {
                // catch any exceptions
                // if there is empty/null license message...then add default message
                if (string.IsNullOrEmpty(message))
                {
                    message = BuildFailureMessage(product, ex.Message);
                }
                return true;
            }
            return false;
        }

        private static bool FailsStrictCheck(string key, ppblpy product, out string message)
        {
            try
            {
                // Failure is signalled only by a LicensingException, whose text becomes the
                // message. A normal return means the check passed.
                ppblsl.axdskl(key, product);
            }
            catch (LicensingException ex)
            {
                message = ex.Message;
                return true;
            }

            message = null;
            return false;
        }

        private static string BuildFailureMessage(ppblpy product, string detail = "")
        {
            string reason;
            // A blank detail gives an empty reason. Otherwise the detail is wrapped between two
            // fixed text fragments.
            if (string.IsNullOrWhiteSpace(detail))
            {
                reason = "";
            }
            else
            {
                reason = ppbmbp.ayvojd(16929) + detail + ppbmbp.ayvojd(18006);
            }

            return ppblzx.jqsjnq(product, reason);
        }
    }

    [ppbmbg("OnlineValidation")]
    [ppbmbh(true)]
    internal class OnlineValidationCache : ppbmbf<OnlineValidationCache>
    {
        /// <summary>
        /// A failed or missing response stays fresh for one hour (3600 seconds), and an OK response
        /// for one day (86400 seconds).
        /// </summary>
        private static readonly int FailedResultLifetimeSeconds = 3600;
        private static readonly int OkResultLifetimeSeconds = 86400;
        public static readonly string ResponseOk = ppbmbp.ayvojd(17601);
        public static readonly string ResponseFailed = ppbmbp.ayvojd(17602);
        private string response;
        private string machineId;
        private string projectId;
        private string location;
        private int? numberOfConnectionsFailed;
        
        /// <summary>
        /// Online validation result( OK / Failed )
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Response")]
        public string Response { 
            get
            {
                return response;
            }
            set
            {
                response = value;
            }
        }
        /// <summary>
        /// MachineId
        /// </summary>
        [Newtonsoft.Json.JsonProperty("MachineId")]
        public string MachineId { 
            get
            {
                return machineId;
            }
            set
            {
                machineId = value;
            }
        }
        /// <summary>
        /// ProjectId
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ProjectId")]
        public string ProjectId { 
            get
            {
                return projectId;
            }
            set
            {
                projectId = value;
            }
        }
        /// <summary>
        /// Location
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Location")]
        public string Location { 
            get
            {
                return location;
            }
            set
            {
                location = value;
            }
        }
        /// <summary>
        /// NumberOfConnectionsFailed
        /// </summary>
        [Newtonsoft.Json.JsonProperty("NumberOfConnectionsFailed")]
        public int? NumberOfConnectionsFailed { 
            get
            {
                return numberOfConnectionsFailed;
            }
            set
            {
                numberOfConnectionsFailed = value;
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public override bool ttolqd
        {
            get
            {
                // The entry counts as usable only when qwblpy, Response and qwblpz are set, qwblqa
                // is present, and the stored qwblqc equals a newly computed upbrgc value.
                if (!string.IsNullOrEmpty(qwblpy) && !string.IsNullOrEmpty(Response) && !string.IsNullOrEmpty(qwblpz))
                {
                    // Changing any field that upbrgc includes after qwblqc is stored makes this
                    // comparison fail.
                    if (qwblqa != null && !string.IsNullOrEmpty(qwblqc) && qwblqc == upbrgc())
                    {
                        //online validation ok case
                        return Response == ResponseOk || Response == ResponseFailed;
                    }
                }
                return false;
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public override bool ttolqe
        {
            get
            {
                // With no qwblqb time, the entry always counts as expired.
                if (qwblqb == null)
                {
                    return true;
                }
                if (Response == null || Response == ResponseFailed)
                {
                    // For example, with qwblqb at 10:00 UTC, a failed result counts as expired
                    // once the time is past 11:00 UTC.
                    return qwblqb?.AddSeconds(FailedResultLifetimeSeconds) < DateTime.UtcNow;
                }
                else if (Response == ResponseOk)
                {
                    return qwblqb?.AddSeconds(OkResultLifetimeSeconds) < DateTime.UtcNow;
                }
                // Any response other than null, failed or OK counts as expired.
                return true;
            }
        }
        public OnlineValidationCache() { }

        /// <summary>
        /// Stores the key, response, device id and time, then computes qwblqc last, so it covers
        /// the values set just before it. MachineId, ProjectId, Location and qwblqb are left unset
        /// at that point.
        /// </summary>
        public OnlineValidationCache(string key, bool isOk, string deviceId, DateTime timeStamp, int? connectionsFailed = null)
        {
            qwblpy = key;
            Response = isOk ? ResponseOk : ResponseFailed;
            qwblpz = deviceId;
            qwblqa = timeStamp;
            qwblqc = upbrgc();
            // NumberOfConnectionsFailed is set after qwblqc and is not part of upbrgc, so it never
            // affects the consistency check.
            if (connectionsFailed != null)
                NumberOfConnectionsFailed = connectionsFailed;
        }

        public override string upbrgc()
        {
            // Formats eight values, including both time fields, into one string and returns the
            // result of ppblzy.luxsiu for it. Any change in one of them changes the input.
            var content = string.Format(ppbmbp.ayvojd(18222), qwblpy, MachineId, ProjectId, Location, Response, qwblpz, qwblqa, qwblqb);
            return ppblzy.luxsiu(content);
        }
    }
}
