/*
 * Runs a license usage check that first asks a remote endpoint about the current user and then, if
 * allowed, posts usage data to it, caching the outcome with an expiry. CheckAsync is the entry
 * point: ShouldCheck decides from the debugger, environment and cached result whether to run, then
 * QueryStatusAsync and ReportUsageAsync make the HTTP calls. The static fields userInfo and
 * cachedResult are shared by all methods and filled lazily from the key and settings. Network
 * failures are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace RalviVo.Extensions
{
    internal static class LicenseUsageCheck
    {
        /// <summary>
        /// The environment variable named here, when set, replaces DefaultUrl as the endpoint for
        /// both requests.
        /// </summary>
        private static readonly string UrlEnvironmentVariable = ppbmbp.ayvojd(11382);
        private static readonly string DefaultUrl = ppbmbp.ayvojd(11284);
        private static TimeSpan requestTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Last stored result, loaded from settings by ShouldCheck or rebuilt and saved by
        /// CheckAsync after each run.
        /// </summary>
        private static ppbmbn cachedResult;
        private static ppbmbc userInfo;
        /// <summary>
        /// Each new result expires this many days after it is built, so a run at UTC time T stores
        /// T plus 7 days.
        /// </summary>
        private static readonly int ResultValidityDays = 7;
        
        /// <summary>
        /// Timespan before timing out the web requests of the check
        /// </summary>
        public static TimeSpan RequestTimeout
        {
            get
            {
                return requestTimeout;
            }
            set
            {
                requestTimeout = value;
            }
        }
        
        /// <summary>
        /// Runs at most one query and one report per call, then replaces cachedResult and persists
        /// it through esyycu.
        /// </summary>
        public static async Task CheckAsync(string licenseKey, ppblpy settings)
        {
            if (!LicenseUsageCheck.ShouldCheck(licenseKey, settings))
                return;
            (bool valid, string reason) = await QueryStatusAsync().ConfigureAwait(false);
            // A query that returns not valid skips the report, and the stored result carries the
            // server's reason with a true flag.
            if (!valid)
            {
                ppbmbc info = userInfo ?? ppbmbc.leqsdd(licenseKey, settings);
                bool val = true;
                string wypysj = settings.wypysj;
                DateTime utcNow = DateTime.UtcNow;
                cachedResult = new ppbmbn(info, val, wypysj, utcNow.AddDays(ResultValidityDays), reason);
                cachedResult.esyycu();
            }
            else
            {
                (bool validQr, string qrReason) = await ReportUsageAsync(licenseKey, settings).ConfigureAwait(false);
                ppbmbc info = userInfo ?? ppbmbc.leqsdd(licenseKey, settings);
                bool validQr1 = validQr;
                string wypysj = settings.wypysj;
                DateTime utcNow = DateTime.UtcNow;
                cachedResult = new ppbmbn(info, validQr1, wypysj, utcNow.AddDays(ResultValidityDays), qrReason);
                cachedResult.esyycu();
                if (!validQr)
                    IronSoftware.Logger.Log(ppbmbp.ayvojd(11717), ConsoleColor.DarkYellow);
            }
        }
        
        /// <summary>
        /// Returns false when checking is disabled. With a cached result whose ttolqd and ttolqe
        /// are both false, it returns true only when that result was stored for a different key.
        /// Otherwise it returns true.
        /// </summary>
        private static bool ShouldCheck(string licenseKey, ppblpy settings)
        {
            if (!IsCheckEnabled())
            {
                IronSoftware.Logger.Log(ppbmbp.ayvojd(11419), ConsoleColor.DarkYellow);
                return false;
            }
            if (userInfo == null)
                userInfo = ppbmbc.leqsdd(licenseKey, settings);
            // An empty string replaces a null wypysj so prffjf always gets a non-null value.
            if (cachedResult == null)
            {
                string str = settings.wypysj;
                if (str == null)
                    str = "";
                cachedResult = ppbmbn.prffjf(str, userInfo);
            }
            if (cachedResult != null && !cachedResult.ttolqd && !cachedResult.ttolqe)
                return cachedResult.qwblpy != licenseKey;
            return true;
        }
        
        /// <summary>
        /// Enabled only while a debugger is attached and neither the fixed environment variable
        /// value nor the fixed file is present. Either of those two disables the check even under a
        /// debugger.
        /// </summary>
        private static bool IsCheckEnabled()
        {
            bool flag1 = Debugger.IsAttached;
            string environmentVariable = Environment.GetEnvironmentVariable(ppbmbp.ayvojd(11427));
            bool flag2 = environmentVariable != null && environmentVariable == ppbmbp.ayvojd(11335);
            bool flag3 = File.Exists(ppbmbp.ayvojd(11330));
            return flag1 && !(flag2 | flag3);
        }
        
        /// <summary>
        /// Failures, a non-success status and an empty or fixed-marker body all yield (true, null),
        /// which lets CheckAsync go on to report. Only a real response body yields false, with its
        /// reason.
        /// </summary>
        private static async Task<(bool Valid, string Reason)> QueryStatusAsync()
        {
            HttpClient httpClient = null;
            try
            {
                IronSoftware.Logger.Log(ppbmbp.ayvojd(11771), ConsoleColor.DarkYellow);
                httpClient = new HttpClient();
                httpClient.Timeout = LicenseUsageCheck.RequestTimeout;
                // Missing userInfo fields become empty strings, and each value is escaped with
                // Uri.EscapeDataString so that reserved characters cannot break the query string.
                string baseUrl = Environment.GetEnvironmentVariable(LicenseUsageCheck.UrlEnvironmentVariable) ?? LicenseUsageCheck.DefaultUrl;
                HttpResponseMessage response = await httpClient.SendAsync(new HttpRequestMessage()
                {
                    Method = HttpMethod.Get,
                    RequestUri = new Uri(baseUrl + ppbmaf.yyvtkb(baseUrl) + ppbmbp.ayvojd(11672) + Uri.EscapeDataString(LicenseUsageCheck.userInfo?.yfgbhs ?? "") + ppbmbp.ayvojd(11660) + Uri.EscapeDataString(LicenseUsageCheck.userInfo?.omwuyi ?? "") + ppbmbp.ayvojd(11696) + Uri.EscapeDataString(LicenseUsageCheck.userInfo?.omwuyk ?? ""))
                }).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    IronSoftware.Logger.Log(ppbmbp.ayvojd(11684), ConsoleColor.DarkYellow);
                    return (true, null);
                }
                string str = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (string.IsNullOrEmpty(str) || str == ppbmbp.ayvojd(11631))
                {
                    IronSoftware.Logger.Log(ppbmbp.ayvojd(11548), ConsoleColor.DarkYellow);
                    return (true, null);
                }
                IronSoftware.Logger.Log(ppbmbp.ayvojd(11557), ConsoleColor.DarkYellow);
                // A body that deserializes to null still returns false, but with a null reason.
                ppbmag result = JsonConvert.DeserializeObject<ppbmag>(str);
                bool flag = false;
                string reason;
                if (result == null)
                {
                    reason = null;
                }
                else
                {
                    reason = result.eesqhq;
                }
                return (flag, reason);
            }
            catch (Exception ex)
            {
                // The exception message is passed through yyvtka with a map keyed by DefaultUrl
                // before it is logged.
                string stringValue = ppbmaf.yyvtka(ex.Message, new Dictionary<string, string>()
                {
                    {
                        LicenseUsageCheck.DefaultUrl,
                        ppbmbp.ayvojd(8910)
                    }
                });
                IronSoftware.Logger.Log(ppbmbp.ayvojd(8933) + stringValue + ppbmbp.ayvojd(8891), ConsoleColor.DarkYellow);
                return (true, null);
            }
            finally
            {
                // A new client is created per call and disposed here on every path, including
                // early returns and exceptions.
                httpClient?.Dispose();
            }
        }
        
        /// <summary>
        /// Unlike the query, every failure here returns (false, null), and only a success status
        /// returns true.
        /// </summary>
        private static async Task<(bool Valid, string Reason)> ReportUsageAsync(string licenseKey, ppblpy settings)
        {
            // Fills userInfo if it is still missing, because ynynvt below is called on it without
            // a null check.
            if (LicenseUsageCheck.userInfo == null)
                LicenseUsageCheck.userInfo = ppbmbc.leqsdd(licenseKey, settings);
            HttpClient httpClient = null;
            try
            {
                IronSoftware.Logger.Log(ppbmbp.ayvojd(8869), ConsoleColor.DarkYellow);
                httpClient = new HttpClient();
                httpClient.Timeout = LicenseUsageCheck.RequestTimeout;
                StringContent stringContent = new StringContent(LicenseUsageCheck.userInfo.ynynvt(false), Encoding.UTF8, ppbmbp.ayvojd(8770));
                string checkUrl = Environment.GetEnvironmentVariable(LicenseUsageCheck.UrlEnvironmentVariable);
                if (checkUrl == null)
                    checkUrl = LicenseUsageCheck.DefaultUrl;
                HttpResponseMessage response = await httpClient.SendAsync(new HttpRequestMessage()
                {
                    Method = HttpMethod.Post,
                    RequestUri = new Uri(checkUrl),
                    Content = stringContent
                }).ConfigureAwait(false);
                IronSoftware.Logger.Log(ppbmbp.ayvojd(8829) + string.Format(ppbmbp.ayvojd(8717), response.StatusCode), ConsoleColor.DarkYellow);
                if (!response.IsSuccessStatusCode)
                {
                    IronSoftware.Logger.Log(ppbmbp.ayvojd(8763), ConsoleColor.DarkYellow);
                    // A non-success status skips reading the body, so no reason is kept.
                    return (false, null);
                }
                string str = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The reason comes from eesqhq of the parsed body, and an empty or null parse
                // leaves it null while Valid stays true.
                ppbmag result = JsonConvert.DeserializeObject<ppbmag>(str);
                bool flag = true;
                string reason;
                if (result == null)
                {
                    reason = null;
                }
                else
                {
                    reason = result.eesqhq;
                }
                return (flag, reason);
            }
            catch (Exception ex)
            {
                string stringValue = ppbmaf.yyvtka(ex.Message, new Dictionary<string, string>()
                {
                    {
                        LicenseUsageCheck.DefaultUrl,
                        ppbmbp.ayvojd(9186)
                    }
                });
                IronSoftware.Logger.Log(ppbmbp.ayvojd(9113) + stringValue + ppbmbp.ayvojd(9028), ConsoleColor.DarkYellow);
                // Exceptions, timeouts included, count as a failed report so CheckAsync stores
                // false and logs a warning.
                return (false, null);
            }
            finally
            {
                httpClient?.Dispose();
            }
        }
    }
}
