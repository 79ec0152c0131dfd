/*
 * Reports a development seat to a remote endpoint, but only while a debugger is attached and
 * neither an environment variable nor a marker file opts out. ReportAsync first asks ShouldReport,
 * which lazily builds the shared machine identity and loads a cached record; a current cached
 * record for the same key skips the network entirely. Otherwise FetchExistingAsync looks the
 * identity up with a GET, and only when that yields nothing does RegisterAsync POST the identity.
 * Either outcome becomes a new cached record expiring validityDays later, handed to fsxnwz.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace RalviVo.Extensions
{
    internal static class DevSeatReporter
    {
        static DevSeatReporter()
        {
            endpointVariable = nmwsyk.ttjrlk(11747);
            defaultEndpoint = nmwsyk.ttjrlk(11713);
            // One client serves every request. The 10-second timeout makes a slow endpoint throw
            // inside SendAsync, and the catch blocks turn that into not found or not registered.
            httpClient = new global::System.Net.Http.HttpClient { Timeout = global::System.TimeSpan.FromSeconds(10d) };
            // Lifetime of each new cached record: a record created at UtcNow 09:00 on one day
            // expires at 09:00 seven days later.
            validityDays = 7;
        }

        private static readonly string endpointVariable;

        private static readonly string defaultEndpoint;

        /// <summary>
        /// Null until ShouldReport loads it. It is replaced after every lookup or registration
        /// attempt.
        /// </summary>
        private static global::RalviVo.Extensions.nmwsyh cachedRecord;

        /// <summary>
        /// Built once from the first key and settings seen. Later calls with another key keep this
        /// identity.
        /// </summary>
        private static global::RalviVo.Extensions.nmwsxs machineIdentity;

        private static readonly int validityDays;

        private static readonly global::System.Net.Http.HttpClient httpClient;

        public static async global::System.Threading.Tasks.Task ReportAsync(string key, global::RalviVo.Extensions.nmwsmn settings)
        {
            if (!global::RalviVo.Extensions.DevSeatReporter.ShouldReport(key, settings))
            {
                return;
            }
            // A failed or erroring lookup also reports not found, so network trouble falls through
            // to a registration attempt.
            var (notFound, licenseData) = await global::RalviVo.Extensions.DevSeatReporter.FetchExistingAsync().ConfigureAwait(false);
            if (!notFound)
            {
                // Found means the seat already exists, so the record is marked registered with the
                // server's data.
                cachedRecord = new global::RalviVo.Extensions.nmwsyh(machineIdentity ?? global::RalviVo.Extensions.nmwsxs.oybccl(key, settings), true, settings.wvfsbu, global::System.DateTime.UtcNow.AddDays(validityDays), licenseData);
                cachedRecord.fsxnwz();
                return;
            }
            var (registered, registrationData) = await global::RalviVo.Extensions.DevSeatReporter.RegisterAsync(key, settings).ConfigureAwait(false);
            // The registration result is stored as returned, so a failed attempt is cached too,
            // with registered false and null data.
            cachedRecord = new global::RalviVo.Extensions.nmwsyh(machineIdentity ?? global::RalviVo.Extensions.nmwsxs.oybccl(key, settings), registered, settings.wvfsbu, global::System.DateTime.UtcNow.AddDays(validityDays), registrationData);
            cachedRecord.fsxnwz();
            if (!registered)
            {
                global::IronSoftware.Logger.Log(nmwsyk.ttjrlk(11646), global::System.ConsoleColor.DarkYellow);
            }
        }

        private static bool ShouldReport(string key, global::RalviVo.Extensions.nmwsmn settings)
        {
            if (!global::RalviVo.Extensions.DevSeatReporter.IsReportingAllowed())
            {
                global::IronSoftware.Logger.Log(nmwsyk.ttjrlk(4668), global::System.ConsoleColor.DarkYellow);
                return false;
            }
            if (machineIdentity == null)
            {
                machineIdentity = global::RalviVo.Extensions.nmwsxs.oybccl(key, settings);
            }
            if (cachedRecord == null)
            {
                // A null wvfsbu is passed as an empty string, so the lookup always gets a value.
                cachedRecord = global::RalviVo.Extensions.nmwsyh.xpesyh(settings.wvfsbu ?? string.Empty, machineIdentity);
            }
            // A cached record with usnjfz set and unbeqw clear suppresses reporting unless cseumt
            // differs from the current key. For example, the same key returns false and no request
            // is sent.
            if (cachedRecord != null && cachedRecord.usnjfz && !cachedRecord.unbeqw)
            {
                return cachedRecord.cseumt != key;
            }
            return true;
        }

        private static bool IsReportingAllowed()
        {
            var debuggerAttached = global::System.Diagnostics.Debugger.IsAttached;
            var optedOut = global::System.Environment.GetEnvironmentVariable(nmwsyk.ttjrlk(4628)) == nmwsyk.ttjrlk(11760);
            var markerExists = global::System.IO.File.Exists(nmwsyk.ttjrlk(11767));
            // All three checks must pass: attached with no opt-out value and no file gives true.
            // Without a debugger the result is always false.
            return debuggerAttached && !(optedOut || markerExists);
        }

        private static async global::System.Threading.Tasks.Task<(bool notFound, string data)> FetchExistingAsync()
        {
            try
            {
                global::IronSoftware.Logger.Log(nmwsyk.ttjrlk(11612), global::System.ConsoleColor.DarkYellow);
                var endpoint = global::System.Environment.GetEnvironmentVariable(DevSeatReporter.endpointVariable) ?? DevSeatReporter.defaultEndpoint;
                // Each identity field is escaped, and null fields or a null identity become empty
                // strings, so the query is always built.
                var query = nmwswu.nnxvjs(endpoint) + nmwsyk.ttjrlk(11581) + global::System.Uri.EscapeDataString(machineIdentity?.xelrdd ?? string.Empty) + nmwsyk.ttjrlk(11561) + global::System.Uri.EscapeDataString(machineIdentity?.hofsgw ?? string.Empty) + nmwsyk.ttjrlk(11557) + global::System.Uri.EscapeDataString(machineIdentity?.hofsgy ?? string.Empty);
                var request = new global::System.Net.Http.HttpRequestMessage { Method = global::System.Net.Http.HttpMethod.Get, RequestUri = new global::System.Uri(endpoint + query) };
                var response = await DevSeatReporter.httpClient.SendAsync(request).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    global::IronSoftware.Logger.Log(nmwsyk.ttjrlk(11537), global::System.ConsoleColor.DarkYellow);
                    return (true, null);
                }
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // An empty body and the sentinel text both count as nothing found.
                if (string.IsNullOrEmpty(body) || body == nmwsyk.ttjrlk(11464))
                {
                    global::IronSoftware.Logger.Log(nmwsyk.ttjrlk(11449), global::System.ConsoleColor.DarkYellow);
                    return (true, null);
                }
                global::IronSoftware.Logger.Log(nmwsyk.ttjrlk(11422), global::System.ConsoleColor.DarkYellow);
                var result = global::Newtonsoft.Json.JsonConvert.DeserializeObject<global::RalviVo.Extensions.nmwswv>(body);
                // A body that deserializes to null still counts as found, with null data.
                return (false, result?.cyewqx);
            }
            catch (global::System.Exception ex)
            {
                // The exception text is passed through nnxvjr with a map keyed by the default
                // endpoint before it is logged.
                var message = nmwswu.nnxvjr(ex.Message, new global::System.Collections.Generic.Dictionary<string, string> { { DevSeatReporter.defaultEndpoint, nmwsyk.ttjrlk(11371) } });
                global::IronSoftware.Logger.Log(nmwsyk.ttjrlk(11358) + message + nmwsyk.ttjrlk(11292), global::System.ConsoleColor.DarkYellow);
                return (true, null);
            }
        }

        private static async global::System.Threading.Tasks.Task<(bool registered, string data)> RegisterAsync(string key, global::RalviVo.Extensions.nmwsmn settings)
        {
            // Repeats the lazy initialisation so this method works even if ShouldReport did not
            // run first.
            if (machineIdentity == null)
            {
                machineIdentity = global::RalviVo.Extensions.nmwsxs.oybccl(key, settings);
            }
            try
            {
                global::IronSoftware.Logger.Log(nmwsyk.ttjrlk(11294), global::System.ConsoleColor.DarkYellow);
                // The body is the identity as produced by urotfp(false), sent as UTF-8.
                var content = new global::System.Net.Http.StringContent(global::RalviVo.Extensions.DevSeatReporter.machineIdentity.urotfp(false), global::System.Text.Encoding.UTF8, nmwsyk.ttjrlk(12279));
                var endpoint = global::System.Environment.GetEnvironmentVariable(DevSeatReporter.endpointVariable) ?? DevSeatReporter.defaultEndpoint;
                // Unlike the lookup, the POST goes to the bare endpoint with no query string.
                var request = new global::System.Net.Http.HttpRequestMessage { Method = global::System.Net.Http.HttpMethod.Post, RequestUri = new global::System.Uri(endpoint), Content = content };
                var response = await DevSeatReporter.httpClient.SendAsync(request).ConfigureAwait(false);
                global::IronSoftware.Logger.Log(nmwsyk.ttjrlk(12262) + string.Format(nmwsyk.ttjrlk(12214), response.StatusCode), global::System.ConsoleColor.DarkYellow);
                if (!response.IsSuccessStatusCode)
                {
                    global::IronSoftware.Logger.Log(nmwsyk.ttjrlk(12188), global::System.ConsoleColor.DarkYellow);
                    // A non-success status means not registered; the method never throws to its
                    // caller.
                    return (false, null);
                }
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var result = global::Newtonsoft.Json.JsonConvert.DeserializeObject<global::RalviVo.Extensions.nmwswv>(body);
                // Success depends only on the status code; undeserializable or empty JSON just
                // yields null data.
                return (true, result?.cyewqx);
            }
            catch (global::System.Exception ex)
            {
                var message = nmwswu.nnxvjr(ex.Message, new global::System.Collections.Generic.Dictionary<string, string> { { DevSeatReporter.defaultEndpoint, nmwsyk.ttjrlk(12119) } });
                global::IronSoftware.Logger.Log(nmwsyk.ttjrlk(12090) + message + nmwsyk.ttjrlk(12017), global::System.ConsoleColor.DarkYellow);
                return (false, null);
            }
        }
    }
}
