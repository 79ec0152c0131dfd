/*
 * Decides whether a license key may be used for an engine, either by trusting an earlier result
 * stored locally while it still matches and is fresh, or by asking a server over HTTP.
 * OnlineValidation is that stored result. Json.NET serializes its fields, usnjfz checks that it is
 * complete and that cseumx equals a freshly computed xtjnfx, and unbeqw marks it stale after a
 * time that depends on Response. OnlineValidator.Validate loads the entry once into a static
 * field, checks it with IsCachedValidationUsable, and otherwise calls RequestValidationAsync,
 * which retries through Polly. A failed request either throws LicensingException or leads
 * CacheValidation to write a new entry that also counts consecutive failed connections.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using IronSoftware;
using IronSoftware.Exceptions;
using Newtonsoft.Json;
using Polly;

namespace RalviVo.Extensions
{
    /// <summary>
    /// One stored validation result, as built by OnlineValidator.CacheValidation; the five
    /// JsonProperty values below are the ones written and read by Json.NET.
    /// </summary>
    [nmwsxz("OnlineValidation")]
    [nmwsya(true)]
    internal class OnlineValidation : nmwsxy<OnlineValidation>
    {
        private string response;
        private string machineId;
        private string projectId;
        private string location;
        /// <summary>
        /// Null after a successful online check; otherwise the number of consecutive failed
        /// connections, starting at 1.
        /// </summary>
        private int? numberOfConnectionsFailed;

        [JsonProperty("Response")]
        public string Response
        {
            get { return response; }
            set { response = value; }
        }

        [JsonProperty("MachineId")]
        public string MachineId
        {
            get { return machineId; }
            set { machineId = value; }
        }

        [JsonProperty("ProjectId")]
        public string ProjectId
        {
            get { return projectId; }
            set { projectId = value; }
        }

        [JsonProperty("Location")]
        public string Location
        {
            get { return location; }
            set { location = value; }
        }

        [JsonProperty("NumberOfConnectionsFailed")]
        public int? NumberOfConnectionsFailed
        {
            get { return numberOfConnectionsFailed; }
            set { numberOfConnectionsFailed = value; }
        }

        /// <summary>
        /// True only when every part is present, Response is exactly Valid or Failed, and cseumx
        /// equals the value xtjnfx computes now. A change to any field in the xtjnfx string that is
        /// not followed by a new cseumx makes this false.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public override bool usnjfz
        {
            get
            {
                return !string.IsNullOrEmpty(cseumt) &&
                       !string.IsNullOrEmpty(Response) &&
                       !string.IsNullOrEmpty(cseumu) &&
                       cseumv.HasValue &&
                       !string.IsNullOrEmpty(cseumx) &&
                       cseumx == xtjnfx() &&
                       (Response == ValidResponse || Response == FailedResponse);
            }
        }

        /// <summary>
        /// Staleness test on cseumw: with no value the entry is stale; a Failed or null Response
        /// lasts 3600 s, and a Valid one lasts 86400 s. For example, a Valid entry with cseumw at
        /// 10:00 UTC becomes stale at 10:00 the next day. Any other Response counts as stale at
        /// once.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public override bool unbeqw
        {
            get
            {
                if (!cseumw.HasValue)
                    return true;

                if (Response == null || Response == FailedResponse)
                    return cseumw.Value.AddSeconds(FailedCacheSeconds) < DateTime.UtcNow;

                if (Response == ValidResponse)
                    return cseumw.Value.AddSeconds(ValidCacheSeconds) < DateTime.UtcNow;

                return true;
            }
        }

        public OnlineValidation() {}

        /// <summary>
        /// cseumx is computed at the end from the fields set so far, so it reflects engine,
        /// Response, key and expiry as given here. failedConnections is only copied when it has a
        /// value, so passing null leaves NumberOfConnectionsFailed null.
        /// </summary>
        public OnlineValidation(string engine, bool isValid, string licenseKey, DateTime expiry, int? failedConnections = null)
        {
            cseumt = engine;
            Response = isValid ? ValidResponse : FailedResponse;
            cseumu = licenseKey;
            cseumv = expiry;
            cseumx = xtjnfx();
            if (failedConnections.HasValue)
            {
                NumberOfConnectionsFailed = failedConnections;
            }
        }

        /// <summary>
        /// Joins eight values with ':' (a null one becomes empty text) and passes the result to
        /// nmwswn.fcvanm; usnjfz compares this output with cseumx.
        /// </summary>
        public override string xtjnfx()
        {
            string baseString = $"{cseumt}:{MachineId}:{ProjectId}:{Location}:{Response}:{cseumu}:{cseumv}:{cseumw}";
            return nmwswn.fcvanm(baseString);
        }

        /// <summary>
        /// Lifetimes used by unbeqw: one hour for Failed entries and 24 × 3600 = 86400 s for Valid
        /// ones.
        /// </summary>
        private static readonly int FailedCacheSeconds = 3600;
        private static readonly int ValidCacheSeconds = 24 * 3600;
        public static readonly string ValidResponse = $"Valid";
        public static readonly string FailedResponse = $"Failed";
    }

    internal static class OnlineValidator
    {
        private static readonly string ServerUrlVariable = nmwsyk.ttjrlk(29829);
        private static readonly string DefaultServerUrl = nmwsyk.ttjrlk(29770);
        private static readonly string UnknownValue = nmwsyk.ttjrlk(30673);
        private static readonly string LastValidationStatus = nmwsyk.ttjrlk(30584);
        /// <summary>
        /// Set again on each Validate call from nmwsws.atvyre(engine); when true, any failure to
        /// get or confirm an online result throws.
        /// </summary>
        private static bool requiresOnlineValidation = false;
        private static readonly Random JitterRandom = new Random();
        /// <summary>
        /// Shared by all requests. After the 10 s timeout the send throws TaskCanceledException,
        /// which the retry policy handles.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        private const int MaxAttempts = 3;
        /// <summary>
        /// Loaded lazily in Validate and replaced by CacheValidation; every method below reads this
        /// one static entry.
        /// </summary>
        private static OnlineValidation cachedValidation;
        private const int MaxRetries = 3;
        /// <summary>
        /// Base delays for retries 1, 2, and 3 or later; JitterFactor adds up to 25% on top.
        /// </summary>
        private const int FirstRetryDelaySeconds = 2;
        private const int SecondRetryDelaySeconds = 5;
        private const int MaxRetryDelaySeconds = 10;
        private const double JitterFactor = 0.25;

        /// <summary>
        /// Polly passes the retry number starting at 1. For example, retry 2 with NextDouble 0.4
        /// gives jitter 0.1 and 5 × 1.1 = 5.5 s. The ranges are [2, 2.5) s, [5, 6.25) s, then [10,
        /// 12.5) s.
        /// </summary>
        private static TimeSpan GetRetryDelay(int attempt)
        {
            var baseDelay = attempt switch
            {
                1 => FirstRetryDelaySeconds,
                2 => SecondRetryDelaySeconds,
                _ => MaxRetryDelaySeconds
            };

            var jitter = JitterFactor * JitterRandom.NextDouble();
            var delaySeconds = baseDelay * (1 + jitter);

            return TimeSpan.FromSeconds(delaySeconds);
        }

        /// <summary>
        /// Shows only the last four characters, e.g. "ABCDEFGH" becomes "****EFGH". A key of four
        /// characters or fewer, or a null one, becomes "****".
        /// </summary>
        private static string MaskKey(string key)
        {
            if (string.IsNullOrEmpty(key) || key.Length <= 4)
                return "****";
            return "****" + key.Substring(key.Length - 4);
        }

        /// <summary>
        /// Returns true or throws LicensingException and never returns false. The steps are early
        /// exits, then the cached entry, then an online request whose outcome decides between
        /// throwing and caching.
        /// </summary>
        internal static bool Validate(string engine, nmwsmn license)
        {
            if (nmwsws.atvyrf(engine) || nmwsws.atvyrh(engine))
            {
                return true;
            }

            requiresOnlineValidation = nmwsws.atvyre(engine);
            var shouldSkipCheck = nmwsws.atvyrg(engine);

            // With nnxvjg false and online validation not required, no check is made at all.
            if (!nmwswu.nnxvjg() && !requiresOnlineValidation)
            {
                return true;
            }

            // Read only once per process; after that, CacheValidation keeps the static entry
            // current.
            if (cachedValidation == null)
            {
                cachedValidation = nmwsxy<OnlineValidation>.fsxnwx(license.wvfsbu, "");
            }

            var projectEntity = nmwsyh.xpesyh(license.wvfsbu ?? "", nmwsxs.oybccl(engine ?? "", license));
            var latestActivation = nmwsxe.spmxet<OnlineValidation>(engine, projectEntity?.unbeqt, license.wvfsbt);

            // A usable cache returns true at once, except when shouldSkipCheck is set and the
            // cached Response is Failed; in that case an online request is still made.
            if (IsCachedValidationUsable(latestActivation, license))
            {
                if (shouldSkipCheck && !IsCachedValidationValid())
                {
                    Logger.Log($"Skipping online check because the key `{MaskKey(license.wvfsbu)}` is not a Pay As You Go key", ConsoleColor.DarkYellow);
                }
                else
                {
                    return true;
                }
            }


            Logger.Log($"Running a quick online validate for key: `{MaskKey(license.wvfsbu)}`", ConsoleColor.DarkYellow);
            // Task.Run runs the async request on a pool thread and Result blocks until it ends, so
            // Validate stays synchronous. Exceptions come back wrapped, but RequestValidationAsync
            // returns null instead of throwing.
            var result = Task.Run(() => RequestValidationAsync(latestActivation, license)).Result;

            // Null means every attempt failed. Required validation throws; otherwise the failure
            // is recorded with CacheValidation(false) and the key is accepted.
            if (result == null)
            {
                if (requiresOnlineValidation)
                {
                    throw new LicensingException(nmwswm.oxppfv(license, null));
                }
                else if (shouldSkipCheck && HasReachedFailureLimit(MaxRetries))
                {
                    throw new LicensingException(nmwswm.oxppfv(license, null));
                }
                else if (shouldSkipCheck && !HasReachedFailureLimit(MaxRetries))
                {
                    // Trace with shouldSkipCheck set: the stored count goes null → 1 → 2 → 3 over
                    // three failures, printing attempts 1, 2, 3 of 3. On the fourth failure
                    // HasReachedFailureLimit(3) is true and the branch above throws.
                    var attempt = cachedValidation?.NumberOfConnectionsFailed + 1 ?? 1;
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine(nmwswm.oxppfz(attempt, MaxRetries));
                    Console.ResetColor();
                }
                else if (nmwsws.atvyrh(engine))
                {
                    var lastValidation = license.wvfsca;
                    var lastValidationStatus = LastValidationStatus;
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine(nmwswm.oxppfy(lastValidation, lastValidationStatus));
                    Console.ResetColor();
                }

                CacheValidation(engine, license, latestActivation, false);
                return true;
            }

            // The server reply is checked in order; a false nibdau is rejected before anything
            // else.
            if (result.nibdau.HasValue && !result.nibdau.Value)
            {
                var errorMessage = nmwswm.oxppft(license, result.nibdat);
                throw new LicensingException(errorMessage);
            }

            // When online validation is required, nibdas must be exactly true; null counts the
            // same as false.
            if (requiresOnlineValidation && (!result.nibdas.HasValue || (result.nibdas.HasValue && !result.nibdas.Value)))
            {
                var errorMessage = nmwswm.oxppfu(license, result.nibdat);
                throw new LicensingException(errorMessage);
            }

            if (result.nibdaw)
            {
                var errorMessage = nmwswm.oxppfu(license, result.nibdat);
                throw new LicensingException(errorMessage);
            }

            // Only for shouldSkipCheck engines; a missing nibday falls back to 1 and UnknownValue
            // in the message.
            if (shouldSkipCheck && result.nibdax)
            {
                var errorMessage = nmwswm.oxppfw(license.wvfsbu, result.nibday?.bxwbfn ?? 1, result.nibday?.bxwbft ?? OnlineValidator.UnknownValue, result.nibdat);
                throw new LicensingException(errorMessage);
            }

            // Only reached when every check passed, so the cached entry gets Response Valid and
            // its failure count is cleared to null.
            CacheValidation(engine, license, latestActivation, true);
            return true;
        }

        /// <summary>
        /// Makes at most four attempts, the first plus MaxRetries retries. It returns the parsed
        /// result, or null when the policy ends in an exception, including ones the policy does not
        /// retry.
        /// </summary>
        internal static async Task<nmwswx> RequestValidationAsync(nmwsxe activation, nmwsmn license)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var lastRetry = 0;

            // Retries on a null parse result or on the four listed exception types;
            // UriFormatException derives from FormatException and is also retried. If the last
            // attempt still yields null, ExecuteAsync returns that null without throwing.
            var contextualPolicy =
                Policy.HandleResult<nmwswx>(r => r == null)
                    .Or<HttpRequestException>()
                    .Or<TaskCanceledException>()
                    .Or<TimeoutException>()
                    .Or<FormatException>()
                    .WaitAndRetryAsync(
                        retryCount: MaxRetries,
                        sleepDurationProvider: GetRetryDelay,
                        onRetry: (outcome, timeSpan, retryCount, context) =>
                        {
                            // Written here so the jxmhjt calls below can report which attempt
                            // finished, as lastRetry + 1.
                            lastRetry = retryCount;
                            var retryMessage = outcome.Exception != null
                                ? $"Retry {retryCount}/{MaxRetries} after {timeSpan.TotalSeconds:F2}s due to {outcome.Exception.GetType().Name}: {outcome.Exception.Message}"
                                : $"Retry {retryCount}/{MaxRetries} after {timeSpan.TotalSeconds:F2}s due to invalid response";
                            Logger.Log(retryMessage, ConsoleColor.DarkYellow);

                            nmwsyc.jxmhjs(
                                license,
                                retryCount,
                                outcome.Exception?.GetType().Name ?? "InvalidResponse",
                                timeSpan.TotalMilliseconds
                            );
                        }
                    );

            try
            {
                return await contextualPolicy.ExecuteAsync(async () =>
                {
                    try
                    {
                        // The environment variable named by ServerUrlVariable, when set, replaces
                        // the default server. The request URI is serverUrl followed by the path
                        // built from it.
                        var serverUrl = Environment.GetEnvironmentVariable(ServerUrlVariable) ?? DefaultServerUrl;
                        var path = nmwswu.nnxvjs(serverUrl) + activation.spmxev();

                        var request = new HttpRequestMessage
                        {
                            Method = HttpMethod.Get,
                            RequestUri = new Uri(serverUrl + path)
                        };

                        var response = await Client.SendAsync(request).ConfigureAwait(false);
                        Logger.Log($"Response Status: {response.StatusCode}", ConsoleColor.DarkYellow);

                        var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var jsonResponse = nmwswu.nnxvjq(json);

                        var result = nmwswx.gfjxyh(jsonResponse);
                        if (result == null)
                            Logger.Log("Unable to process response. Perhaps a malformed rsa encrypted string?",
                                ConsoleColor.DarkYellow);

                        // Runs after every attempt that reads a body without throwing, even when
                        // result is null and the policy will retry. sw measures time across all
                        // attempts.
                        nmwsyc.jxmhjt(license, true, lastRetry + 1, sw.ElapsedMilliseconds);

                        return result;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Reached when the final outcome is an exception, or an exception the policy does
                // not handle; it is reported as a failure and turned into null.
                nmwsyc.jxmhjt(license, false, lastRetry + 1, sw.ElapsedMilliseconds);

                return null;
            }
        }

        /// <summary>
        /// Replaces the static entry with a new one for this key and activation, dated with a fresh
        /// expiry.
        /// </summary>
        private static void CacheValidation(string engine, nmwsmn license, nmwsxe activation, bool validatedOnline)
        {
            Logger.Log(
                $"Valid key. {(validatedOnline ? "Validated online." : "Falling back to local validation.")} Caching for future offline use.  Online validation is mandatory {(validatedOnline ? "every 5 days" : "every 10 days")} for key `{MaskKey(license.wvfsbu)}`",
                ConsoleColor.DarkYellow);

            // The expiry is the interval times 31 days from now: the default of 1 gives 31 days,
            // and an atvyrk value of 3 gives 93 days.
            var daysInterval = nmwsws.atvyre(engine) ? nmwsws.atvyrk(engine) : 1;
            var expiryDate = DateTime.UtcNow.AddDays(daysInterval * 31);

            // MachineId, ProjectId and Location are set by the initializer, which runs after the
            // constructor has computed cseumx.
            cachedValidation = new OnlineValidation(engine,
                validatedOnline,
                license.wvfsbu,
                expiryDate,
                GetFailedConnectionCount(validatedOnline))
            {
                MachineId = activation.qdksbj,
                ProjectId = activation.qdksbk,
                Location = activation.qdksbl
            };

            cachedValidation.fsxnwz();
        }

        /// <summary>
        /// Each mismatch logs its reason and returns false. The order is: validity, key, engine,
        /// machine, project, location, then the two expiry checks.
        /// </summary>
        private static bool IsCachedValidationUsable(nmwsxe activation, nmwsmn license)
        {
            if (cachedValidation == null)
                return false;

            if (!cachedValidation.usnjfz)
            {
                Logger.Log("Skipping check for: locally cached key, not valid", ConsoleColor.DarkYellow);
                return false;
            }

            if (cachedValidation.cseumu != license.wvfsbu)
            {
                Logger.Log("Skipping check for: locally cached key, key doesn't match", ConsoleColor.DarkYellow);
                return false;
            }

            if (cachedValidation.cseumt != activation.xelrdd)
            {
                Logger.Log("Skipping check for: locally cached key, engine name doesn't match", ConsoleColor.DarkYellow);
                return false;
            }

            if (cachedValidation.MachineId != activation.qdksbj)
            {
                Logger.Log("Skipping check for: locally cached key, machine id doesn't match", ConsoleColor.DarkYellow);
                return false;
            }

            if (cachedValidation.ProjectId != activation.qdksbk)
            {
                Logger.Log("Skipping check for: locally cached key, project id doesn't match", ConsoleColor.DarkYellow);
                return false;
            }

            if (cachedValidation.Location != activation.qdksbl)
            {
                Logger.Log("Skipping check for: locally cached key, location doesn't match", ConsoleColor.DarkYellow);
                return false;
            }

            // Staleness by cseumw, using the one-hour or one-day lifetime set in OnlineValidation.
            if (cachedValidation.unbeqw)
            {
                Logger.Log($"Skipping check for: locally cached key, expired - {cachedValidation.cseumw}", ConsoleColor.DarkYellow);
                return false;
            }

            if (cachedValidation.cseunb)
            {
                Logger.Log($"Skipping check for: locally cached key, expired - {cachedValidation.cseumv}", ConsoleColor.DarkYellow);
                return false;
            }

            Logger.Log($"Skipping check for: locally cached key, valid until -  - {cachedValidation.cseumv}", ConsoleColor.DarkYellow);
            return true;
        }

        /// <summary>
        /// True only for an entry whose Response is exactly Valid; a missing entry counts as not
        /// valid.
        /// </summary>
        private static bool IsCachedValidationValid()
        {
            return cachedValidation != null && cachedValidation.Response == OnlineValidation.ValidResponse;
        }

        /// <summary>
        /// The + applies before ??, so the result is (count + 1) ?? 1. No entry or a null count
        /// gives 1, and a count of 2 gives 3. A successful online check returns null, which resets
        /// the count.
        /// </summary>
        private static int? GetFailedConnectionCount(bool validatedOnline)
        {
            return validatedOnline ? null : cachedValidation?.NumberOfConnectionsFailed + 1 ?? 1;
        }

        /// <summary>
        /// True once the stored count reaches the limit; with limit 3, counts 3 and higher match,
        /// while a null count or a missing entry never does.
        /// </summary>
        private static bool HasReachedFailureLimit(int limit)
        {
            return (cachedValidation is { NumberOfConnectionsFailed: not null } && cachedValidation.NumberOfConnectionsFailed.Value >= limit);
        }
    }
}
