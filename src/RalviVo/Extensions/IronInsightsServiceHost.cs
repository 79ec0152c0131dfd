using Azure.Core;
using Azure.Data.Tables;
using RalviVo.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System.Text.Json;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Collects API usage insights and sends them in batches to a usage insights microservice.
    /// </summary>
    internal class IronInsightsServiceHost : IDisposable
    {

        static IronInsightsServiceHost()
        {
            CONNECTION_STRING_ENV_VAR = "_ironscraper_insights_dbc";
            DEDICATED_CALLER = new string[] { "fr_RalviVo_2D_Barcodes_Read_Write_Encode_Decode_QR_codes" };
            DEFAULT_MICROSERVICE_PREVALENCE = "https://insights.example/ScaleService/Event/Prevalence";
        }

        /// <summary>
        /// License key attached to the collected insights events.
        /// </summary>
        public string Key
        {
            // Setting the key also rewrites the key on the events already counted, so a flush
            // never mixes keys.
            get => _Key;
            set
            {
                lock (_Lock)
                {
                    foreach (var service in _CumulativeEvents.Values)
                    {
                        service.LicenseKey = value;
                    }

                    _Key = value;
                }
            }
        }
        /// <summary>
        /// Inject installation information
        /// </summary>
        public IInstallationDetails InstallationDetails
        {
            get => _InstallationDetails;
            set
            {
                lock (_Lock)
                {
                    foreach (var service in _CumulativeEvents.Values)
                    {
                        service.ProductName = value?.ProductName ?? "";
                        // With no installation details, name and version become empty strings
                        // instead of null.
                        service.ProductVersion = value == null ? "" : new AssemblyName(value.ProductAssembly.FullName ?? "").Version?.ToString() ?? "";
                    }

                    _InstallationDetails = value;
                }
            }
        }

        /// <summary>
        /// Timeout for sending a batch of insights data. By default, 10 seconds.
        /// </summary>
        public TimeSpan BatchTimeSpan
        {
            get => _FlushTimeout;
            set
            {
                _FlushTimeout = value;
            }
        }

        /// <summary>
        /// The flush timer interval for API logs in seconds. By default, every 30 seconds.
        /// </summary>
        public decimal FlushIntervalSeconds
        {
            // Decimal division keeps fractions; a setting of 2.5 reads back as 2.5.
            get => (decimal)_FlushInterval / 1000;
            set
            {
                // The value is kept in milliseconds; 0.5 seconds is stored as 500. A running timer
                // is rescheduled at once.
                _FlushInterval = (int)(value * 1000);
                if (_FlushTimer != null)
                {
                    _FlushTimer.Change(_FlushInterval, _FlushInterval);
                }
            }
        }

        /// <summary>
        /// The batch timer interval for API logs in seconds. By default, every 5 minutes.
        /// </summary>
        public decimal BatchIntervalSeconds
        {
            get => (decimal)_FlushAfterInterval / 1000;
            set
            {
                _FlushAfterInterval = (int)(value * 1000);
                if (_FlushAfterTimer!= null)
                {
                    _FlushAfterTimer.Change(_FlushAfterInterval, _FlushAfterInterval);
                }
            }
        }

        public string DedicatedCaller
        {
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    throw new ArgumentException(nameof(value));

                // Only letters, digits, dots, underscores, commas and whitespace are accepted, so
                // fully qualified names pass.
                if (value.Any(ch => !char.IsLetterOrDigit(ch) && ch != '.' && ch != '_' && ch != ',' && !Char.IsWhiteSpace(ch)))
                    throw new ArgumentException("Format is fully qualified calling class names, separated by comma");

                IEnumerable<string> valuesTrimmed = (from str in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) select str.Trim());

                // New names are merged with the existing static list, which is shared by every
                // instance; duplicates collapse.
                HashSet<string> dedicatedCallers = new(DEDICATED_CALLER ?? Array.Empty<string>());

                foreach (var callerName in valuesTrimmed)
                {
                    dedicatedCallers.Add(callerName);
                }

                DEDICATED_CALLER = (from str in dedicatedCallers select str).ToArray();
            }
        }

        // Use this lock for shared resources
        private readonly object _Lock = new();

        // Dictionary to store InsightsEvent instances keyed by event name
        private readonly Dictionary<string, InsightsEvent> _CumulativeEvents = [];

        // Class names excluded from parameter introspection
        private static string[] DEDICATED_CALLER;

        private static readonly string DEFAULT_MICROSERVICE_PREVALENCE;
        private static readonly string CONNECTION_STRING_ENV_VAR;

        private Timer? _FlushTimer;
        private Timer? _FlushAfterTimer;

        private string _Key;

        private int _FlushInterval = 30_000;
        private int _FlushAfterInterval = 300_000;
        private TimeSpan _FlushTimeout = TimeSpan.FromSeconds(10);
        private IInstallationDetails? _InstallationDetails;

        /// <summary>
        /// Initialize the batch handler
        /// </summary>
        public IronInsightsServiceHost()
        {
        }

        /// <summary>
        /// Configure the license key and installation details, send pending batches and start the timers
        /// </summary>
        public void Initialize(string key, IInstallationDetails installationDetails)
        {
            Key = key;
            InstallationDetails = installationDetails;
            // Batches left from an earlier run are sent at once, without waiting, before the
            // timers start.
            _ = SendPendingBatchesAsync();
            StartFlushTimer();
            StartBatchTimer();
        }

        /// <summary>
        /// Stop the timers and store the collected insights
        /// </summary>
        public void Close()
        {
            if (_FlushAfterTimer != null)
            {
                _FlushAfterTimer.Dispose();
                _FlushAfterTimer = null;
            }
            if (_FlushTimer != null)
            {
                _FlushTimer.Dispose();
                _FlushTimer = null;
            }

            // Stopping the timers first means no tick races this final flush, and whatever Begin
            // counted since the last tick is still stored.
            Flush();
        }
        
        public void Begin(MethodBase method, params object[] parameterValues)
        {
            // Counting only happens between Initialize and Close; while the batch timer is null,
            // calls are ignored.
            if (_FlushAfterTimer == null)
                return;

            string className = GetClassName(method);
            Dictionary<string, object>? parameters = ToBatchParameterDictionary(method, parameterValues);

            string eventName = ComposeEventName(className, parameters);

            lock (_Lock)
            {
                // The event name encodes the method and the summarized arguments, so calls with
                // the same summary share one counter.
                if (_CumulativeEvents.TryGetValue(eventName, out InsightsEvent? existingEvent))
                {
                    existingEvent.TotalCalls++;
                }
                else
                {
                    // A new event is assumed to start at one call; later matches only increment
                    // TotalCalls.
                    _CumulativeEvents.Add(eventName, new InsightsEvent(_Key, className, _InstallationDetails, parameters));
                }
            }
        }

        /// <summary>
        /// Compose an event name from a NuGet API and type parameters
        /// </summary>
        public string ComposeEventName(string className, Dictionary<string, object>? parameters)
        {
            if (parameters == null || parameters.Count == 0)
            {
                return className;
            }

            // Keys keep the dictionary's insertion order, which follows the method's parameter
            // order, so equal calls yield equal names. For example, method "A.B.Read" with
            // path="x" and options=null gives "A.B.Read:path=True", since null arguments are
            // skipped.
            // The values are already summarized, so they are written as they are.
            string paramsString = string.Join(":", parameters.Select(kvp =>
                $"{kvp.Key}={kvp.Value}"));

            return $"{className}:{paramsString}";
        }

        public int GetRequestCount(string persistenceId, Dictionary<string, object>? parameters = null)
        {
            string key = ComposeEventName(persistenceId, parameters);
            lock (_Lock)
            {
                // Lookup uses the same name composition as Begin, so the parameters must be
                // summarized values to match.
                return _CumulativeEvents.TryGetValue(key, out var existingEvent) ? existingEvent.TotalCalls : 0;
            }
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Start a timer to schedule data transfers on an interval
        /// </summary>
        private void StartBatchTimer()
        {
            if (_FlushAfterTimer == null)
            {
                _FlushAfterTimer = new Timer(FlushAfterTimerTick, null, _FlushAfterInterval, _FlushAfterInterval);
            }
        }

        private void StartFlushTimer()
        {
            if (_FlushTimer == null)
            {
                _FlushTimer = new Timer(FlushTimerTick, null, _FlushInterval, _FlushInterval);
            }
        }

        /// <summary>
        // Create method instrumentation from DeclaringType and method Name
        /// </summary>
        private static string GetClassName(MethodBase method)
        {
            return method.DeclaringType.FullName + "." + method.Name;
        }

        /// <summary>
        /// Convert method parameters to an insights parameter dictionary
        /// </summary>
        public Dictionary<string, object> ToBatchParameterDictionary(MethodBase methodBase, params object[] parameters)
        {
            Dictionary<string, object> result = [];
            var methodParameters = methodBase.GetParameters();

            for (int i = 0; i < methodParameters.Length; i++)
            {
                ParameterInfo parameterInfo = methodParameters[i];
                // A shorter argument array is allowed; the missing trailing parameters count as
                // null and are left out.
                object? parameterValue = (parameters != null) && i < parameters.Length ? parameters[i] : null;

                if (parameterValue != null)
                {
                    Type parameterType = parameterInfo.ParameterType;
                    string parameterName = parameterInfo.Name;

                    // Types from an "Iron" namespace are expanded property by property instead of
                    // being reduced to a single flag.
                    if (IsCustomClass(parameterType))
                    {
                        AddObjectProperties(parameterType, parameterValue, result, parameterName);
                    }
                    else
                    {
                        result[parameterName] = ToBatchParameterValue(parameterValue);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns whether or not a type is a custom class type and not an enumerable
        /// </summary>
        public bool IsCustomClass(Type type)
        {
            bool isCustomNamespace = type.Namespace?.StartsWith("Iron") == true;
            bool isClass = type.IsClass && !type.IsArray && !type.IsInterface;
            bool isEnum = type.IsEnum;
            // Names listed in DEDICATED_CALLER are compared to the bare type name, not the full
            // name, and are summarized as a single value.
            bool isDedicatedCaller = type.IsClass && DEDICATED_CALLER.Contains(type.Name);

            return isCustomNamespace && (isClass || isEnum) && !isDedicatedCaller;
        }

        /// <summary>
        /// Add properties to an existing instrumentation property dictionary
        /// </summary>
        private static void AddObjectProperties(Type parameterType, object parameterValue, Dictionary<string, object> result, string parameterName)
        {
            var parameterResult = ToObjectPropertyDictionary(parameterType, parameterValue, parameterName);

            foreach (var kvp in parameterResult)
            {
                // Properties of several expanded parameters share one dictionary, so a property
                // name that repeats overwrites the earlier value.
                result[kvp.Key] = kvp.Value;
            }
        }

        /// <summary>
        /// Reduce a parameter value to a short summary value
        /// </summary>
        public static object ToBatchParameterValue(object? parameterValue)
        {
            // Null becomes false so the summary reads as "not supplied", matching empty arrays and
            // collections.
            if (parameterValue == null)
            {
                return false;
            }

            // Order matters: Array and IDictionary come before IEnumerable, and string, being
            // IEnumerable, reports only whether it is non-empty. Enums keep their name; any other
            // value becomes true, so argument contents never leave the process.
            return parameterValue switch
            {
                bool b => b,
                Enum e => e.ToString(),
                Array a => a.Length > 0,
                System.Collections.IDictionary d => d.Count > 0,
                System.Collections.IEnumerable e => e.Cast<object>().Any(),
                _ => true
            };
        }

        /// <summary>
        /// Summarize the properties of an object into an insights parameter dictionary
        /// </summary>
        public static Dictionary<string, object> ToObjectPropertyDictionary(Type classType, object? parameterValue, string? parameterName = null)
        {
            Dictionary<string, object> result = [];

            if (parameterValue != null)
            {
                // A throwing getter or reflection error makes the whole object collapse to one
                // entry set to true, keyed by the parameter name or else the type name.
                try
                {
                    PropertyInfo[] properties = classType.GetProperties();

                    for (int i = 0; i < properties.Length; i++)
                    {
                        if (!ShouldIncludeProperty(properties[i]))
                        {
                            continue;
                        }

                        // Names follow System.Text.Json first, then Newtonsoft.Json, so the
                        // summary keys match the serialized names.
                        string propName = GetPropertyName(properties[i]);
                        object propValue = GetPropertyValue(properties[i], parameterValue);
                        result[propName] = propValue;
                    }
                }
                catch (Exception ex)
                {
                    IronSoftware.Logger.Log($"Failed to introspect {classType.FullName} instrumentation about network, hardware, and software @ {ex.Message}", ConsoleColor.DarkYellow);
                    result = new()
                    {
                        [parameterName ?? classType.Name] = true
                    };
                }
            }

            return result;
        }

        /// <summary>
        /// Test whether a property is not marked to be ignored by JSON serialization
        /// </summary>
        private static bool ShouldIncludeProperty(PropertyInfo propertyInfo)
        {
            return
                propertyInfo.GetCustomAttribute<System.Text.Json.Serialization.JsonIgnoreAttribute>() == null &&
                propertyInfo.GetCustomAttribute<Newtonsoft.Json.JsonIgnoreAttribute>() == null;
        }

        /// <summary>
        /// Get an ornamented name from a class member
        /// </summary>
        private static string GetPropertyName(PropertyInfo property)
        {
            var textJsonAttr = property.GetCustomAttribute<System.Text.Json.Serialization.JsonPropertyNameAttribute>();
            var newtonsoftJsonAttr = property.GetCustomAttribute<Newtonsoft.Json.JsonPropertyAttribute>();

            return textJsonAttr?.Name
                ?? newtonsoftJsonAttr?.PropertyName
                ?? property.Name;
        }

        /// <summary>
        /// Get the summarized value of a property
        /// </summary>
        private static object GetPropertyValue(PropertyInfo property, object parameterValue)
        {
            if (parameterValue == null)
            {
                return false;
            }

            return ToBatchParameterValue(property.GetValue(parameterValue));
        }

        /// <summary>
        /// Timer tick to store pending API usage instrumentation data as a batch
        /// </summary>
        private void FlushTimerTick(object? state)
        {
            Flush();
        }

        /// <summary>
        /// Timer tick to send stored batches of API usage instrumentation data
        /// </summary>
        private void FlushAfterTimerTick(object? state)
        {
            _ = SendPendingBatchesAsync();
        }
        
        /// <summary>
        /// Store the collected instrumentation as a batch for later sending
        /// </summary>
        private void Flush()
        {
            // Read without the lock as a cheap early exit; a racing Begin that adds an event just
            // after this check is picked up on a later tick.
            if (_CumulativeEvents.Count == 0)
                return;

            try
            {
                InsightsBatch processingEvents;

                // The snapshot and the Clear happen under one lock so no call counted by Begin is
                // lost between copying the events and emptying the dictionary.
                lock (_Lock)
                {
                    string? licenseKey = Key;
                    string? microservicePrevalenceEventName = _InstallationDetails?.ProductName;

                    List<InsightsEvent> eventsToSend = (from ev in _CumulativeEvents.Values where ev.TotalCalls > 0 select ev).ToList();

                    processingEvents = new(licenseKey, microservicePrevalenceEventName, eventsToSend);

                    // After clearing, the next Begin for the same event name starts a fresh
                    // InsightsEvent, so each stored batch holds only the calls made since the
                    // previous flush.
                    _CumulativeEvents.Clear();
                }

                // Saving runs outside the lock so slow storage never blocks Begin on the calling
                // threads.
                processingEvents.Save();
            }
            catch (Exception ex)
            {
                // Any failure is only logged; the events were already cleared, so a failed save
                // drops that interval's counts.
                IronSoftware.Logger.Log($"Flush: Failed to process insights data: {ex.Message}.", ConsoleColor.DarkYellow);
            }
        }

        /// <summary>
        /// Send stored batches and delete those that were accepted
        /// </summary>
        private async Task SendPendingBatchesAsync()
        {
            // Loads every stored batch, including ones from earlier runs that failed to send.
            List<InsightsBatch> pendingBatches = InsightsStorage<InsightsBatch>.LoadAll();

            if (pendingBatches.Count == 0)
            {
                return;
            }

            IronSoftware.Logger.Log("Sending pending usage insights.", ConsoleColor.DarkYellow);

            foreach (InsightsBatch batch in pendingBatches.Where(b => b.Events != null))
            {
                // Batches are sent one at a time; a failure leaves that batch stored for the next
                // attempt.
                bool sent = await TryBatchEventsToMicroserviceAsync(batch).ConfigureAwait(false);

                if (sent)
                {
                    batch.Delete();
                }
            }

            IronSoftware.Logger.Log("Finished sending pending usage insights.", ConsoleColor.DarkYellow);
        }

        /// <summary>
        /// Post a batch of insights data to the microservice
        /// </summary>
        private async Task<bool> TryBatchEventsToMicroserviceAsync(InsightsBatch publishBatch)
        {
            if (publishBatch.Events == null)
            {
                IronSoftware.Logger.Log("No usage insights to send.", ConsoleColor.DarkYellow);
                // A batch without events counts as sent, so it would be deleted rather than
                // retried.
                return true;
            }

            try
            {
                string insightsJson = InsightsSerializer<InsightsEvent>.ToJson(publishBatch.Events, false);

                using HttpClient httpClient = new();

                // BatchTimeSpan bounds the whole request; on expiry the exception path returns
                // false.
                httpClient.Timeout = BatchTimeSpan;

                StringContent insightsJsonStringContent = new(
                    insightsJson,
                    Encoding.UTF8,
                    "application/json"
                );

                // An environment variable overrides the default service address.
                string microserviceUrl = Environment.GetEnvironmentVariable(CONNECTION_STRING_ENV_VAR) ?? DEFAULT_MICROSERVICE_PREVALENCE;
                
                HttpResponseMessage response = await httpClient.PostAsync(microserviceUrl, insightsJsonStringContent).ConfigureAwait(false);

                if (response.IsSuccessStatusCode == false)
                {
                    IronSoftware.Logger.Log("Failed to write insights data", ConsoleColor.DarkYellow);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // The service address is redacted from the exception message before logging.
                string message = StringRedaction.Redact(ex.Message, new Dictionary<string, string> {
                    { DEFAULT_MICROSERVICE_PREVALENCE, "https://insights.example/ScaleService/Event/Prevalence" }
                });
                IronSoftware.Logger.Log($"Failed to send usage insights to azure queue: {message}", ConsoleColor.DarkYellow);

                return false;
            }
        }
    }
}
