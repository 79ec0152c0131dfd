/*
 * Counts calls to library methods and reports them. RecordCall reduces a method and its arguments
 * to a string key and keeps one nmwsxr entry per key in a dictionary guarded by syncRoot, raising
 * its xelrdf count on repeat calls. Start sets the identifier and product, starts a flush timer
 * and a send timer, and posts pending reports at once. A flush moves entries with a positive count
 * into an ApiUsageReport, clears the dictionary and calls the report's fsxnwz. A send tick fetches
 * reports through nmwsxy and posts each as JSON. Stop disposes both timers and flushes once more.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Instance state is the entry dictionary and the two timers; the exclusion list and the HTTP
    /// client are static and shared by every instance.
    /// </summary>
    internal class ApiUsageTracker : IDisposable
    {
        private static readonly string ApiUrlVariableName = nmwsyk.ttjrlk(5062);
        private static readonly string DefaultApiUrl = nmwsyk.ttjrlk(5030);
        /// <summary>
        /// Holds simple type names, not full names, that IsExpandedType refuses to expand; the
        /// static constructor sets it and ExcludedTypes only ever adds to it.
        /// </summary>
        private static string[] ExcludedTypeNames;
        private static readonly System.Net.Http.HttpClient Client;
        /// <summary>
        /// RecordCall treats this field being non-null as the sign that tracking is running.
        /// </summary>
        private System.Threading.Timer sendTimer;
        private System.Threading.Timer flushTimer;
        private readonly object syncRoot = new object();
        /// <summary>
        /// Keyed by ComposeKey output, so one entry stands for one method with one pattern of
        /// summarized arguments.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, nmwsxr> usageEntries = new System.Collections.Generic.Dictionary<string, nmwsxr>();
        /// <summary>
        /// The defaults are a send every 300000 ms (five minutes) and a flush every 30000 ms
        /// (thirty seconds); each value serves as both due time and period.
        /// </summary>
        private int sendIntervalMs = 300000;
        private int flushIntervalMs = 30000;
        private string userIdentifier;
        private nmwsmn productInfo;
        public string UserIdentifier
        {
            get
            {
                return userIdentifier;
            }
            set
            {
                object obj = this.syncRoot;
                bool flag = false;
                try
                {
                    System.Threading.Monitor.Enter(obj, ref flag);
                    // Entries already recorded are rewritten, so the next flush reports them under
                    // the new identifier.
                    foreach (nmwsxr entry in usageEntries.Values)
                    {
                        entry.xelrdd = value;
                    }
                    // The field is written under the lock, so an entry created meanwhile takes
                    // the new identifier from the property getter.
                    userIdentifier = value;
                }
                finally
                {
                    if (flag)
                    {
                        System.Threading.Monitor.Exit(obj);
                    }
                }
            }
        }
        public nmwsmn ProductInfo
        {
            get
            {
                return productInfo;
            }
            set
            {
                object obj = this.syncRoot;
                bool flag = false;
                try
                {
                    System.Threading.Monitor.Enter(obj, ref flag);
                    foreach (nmwsxr entry in usageEntries.Values)
                    {
                        // A null product sets both fields to empty strings. Otherwise the version
                        // comes from parsing wvfsbs.FullName as an assembly name, and it is empty
                        // when that name has no version.
                        entry.xelrdc = value?.wvfsbu ?? "";
                        entry.quwwev = value != null ? new System.Reflection.AssemblyName(value.wvfsbs.FullName ?? "").Version?.ToString() ?? "" : "";
                    }
                    productInfo = value;
                }
                finally
                {
                    if (flag)
                    {
                        System.Threading.Monitor.Exit(obj);
                    }
                }
            }
        }
        public decimal FlushIntervalSeconds
        {
            get
            {
                return flushIntervalMs / 1000m;
            }
            set
            {
                // Fractions below a millisecond are truncated, so 2.5 gives 2500 and 0.0005 gives
                // 0; a value beyond int range makes the decimal cast throw OverflowException.
                flushIntervalMs = (int)(value * 1000m);
                // Before Start the timer is null, so the new interval takes effect only when Start
                // creates it; after that, Change resets both the due time and the period.
                if (flushTimer != null)
                {
                    flushTimer.Change(flushIntervalMs, flushIntervalMs);
                }
            }
        }
        public decimal SendIntervalSeconds
        {
            get
            {
                return sendIntervalMs / 1000m;
            }
            set
            {
                // Uses the same conversion as FlushIntervalSeconds, so 300 gives the default
                // 300000 ms.
                sendIntervalMs = (int)(value * 1000m);
                if (sendTimer != null)
                {
                    sendTimer.Change(sendIntervalMs, sendIntervalMs);
                }
            }
        }
        /// <summary>
        /// The list is static, so names added here affect every tracker; there is no getter and no
        /// way to remove a name.
        /// </summary>
        public string ExcludedTypes
        {
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    throw new ArgumentException(nmwsyk.ttjrlk(4360));
                }
                // Only letters, digits, commas and whitespace pass, so a value such as "Foo.Bar"
                // is rejected before anything is stored.
                if (value.Any(character => !char.IsLetterOrDigit(character) && character != ',' && !char.IsWhiteSpace(character)))
                {
                    throw new ArgumentException(nmwsyk.ttjrlk(4311));
                }
                // For "Foo, Bar" this yields Foo and Bar, which are merged with the current names;
                // the HashSet drops duplicates.
                var names = value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(name => name.Trim());
                HashSet<string> hashSet = new HashSet<string>(ExcludedTypeNames ?? Array.Empty<string>());
                using (var enumerator = names.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        string current = enumerator.Current;
                        hashSet.Add(current);
                    }
                }
                ExcludedTypeNames = hashSet.ToArray();
            }
        }
        static ApiUsageTracker()
        {
            ExcludedTypeNames = new string[] { nmwsyk.ttjrlk(4937) };
            // One client serves every instance, and each post gives up after ten seconds;
            // PostReportAsync handles that failure.
            Client = new System.Net.Http.HttpClient
            {
                Timeout = System.TimeSpan.FromSeconds(10.0)
            };
        }
        public void Start(string identifier, nmwsmn product)
        {
            // Identifier and product are set first so their setters can stamp any entries left
            // from before. The timers start next, and reports waiting from earlier runs are posted
            // without awaiting the result.
            this.UserIdentifier = identifier;
            this.ProductInfo = product;
            // Calling Start again keeps the existing timers, because both start methods do nothing
            // when their timer exists.
            this.StartFlushTimer();
            this.StartSendTimer();
            this.SendPendingReportsAsync();
        }
        public void Stop()
        {
            // Both timers are nulled, so RecordCall stops counting and a later Start can create
            // them again. The final Flush keeps anything counted since the last tick, and calling
            // Stop twice is harmless.
            if (sendTimer != null)
            {
                sendTimer.Dispose();
                sendTimer = null;
            }
            if (flushTimer != null)
            {
                flushTimer.Dispose();
                flushTimer = null;
            }
            this.Flush();
        }
        public void RecordCall(System.Reflection.MethodBase method, params object[] arguments)
        {
            // Calls are recorded only while the send timer exists, so nothing is counted before
            // Start or after Stop.
            if (sendTimer == null)
            {
                return;
            }
            // The name and the argument summary are built outside the lock; only the dictionary
            // lookup and insert are serialized.
            string methodName = ApiUsageTracker.GetMethodName(method);
            Dictionary<string, object> dictionary = SummarizeArguments(method, arguments);
            string key = this.ComposeKey(methodName, dictionary);
            object obj = this.syncRoot;
            bool flag = false;
            try
            {
                System.Threading.Monitor.Enter(obj, ref flag);
                // A repeat of the same key only raises the entry's xelrdf count. A new key gets a
                // fresh nmwsxr carrying the current identifier, product and summary.
                if (usageEntries.TryGetValue(key, out nmwsxr entry))
                {
                    entry.xelrdf++;
                    return;
                }
                usageEntries.Add(key, new nmwsxr(UserIdentifier, methodName, ProductInfo, dictionary));
            }
            finally
            {
                if (flag)
                {
                    System.Threading.Monitor.Exit(obj);
                }
            }
        }
        public string ComposeKey(string methodName, System.Collections.Generic.Dictionary<string, object> parameters)
        {
            // With no summarized arguments the key is just the method name, which is also what
            // GetCallCount uses when called without parameters.
            if (parameters == null || parameters.Count == 0)
            {
                return methodName;
            }
            // The values are already summarized, so they are written as they are.
            string arg = string.Join(nmwsyk.ttjrlk(4197), parameters.Select(pair => string.Format(nmwsyk.ttjrlk(4931), pair.Key, pair.Value)));
            return methodName + nmwsyk.ttjrlk(4197) + arg;
        }
        public int GetCallCount(string methodName, System.Collections.Generic.Dictionary<string, object> parameters = null)
        {
            // Pairs follow dictionary order. For a match, the caller must pass entries in the
            // order SummarizeArguments added them, holding summarized values such as true rather
            // than the original arguments.
            string key = this.ComposeKey(methodName, parameters);
            object obj = this.syncRoot;
            bool flag = false;
            try
            {
                System.Threading.Monitor.Enter(obj, ref flag);
                // An unknown key counts as zero, and after a flush every key is unknown again
                // because Flush clears the dictionary.
                if (usageEntries.TryGetValue(key, out nmwsxr entry))
                {
                    return entry.xelrdf;
                }
                return 0;
            }
            finally
            {
                if (flag)
                {
                    System.Threading.Monitor.Exit(obj);
                }
            }
        }
        public void Dispose()
        {
            this.Stop();
        }
        private void StartSendTimer()
        {
            if (sendTimer == null)
            {
                sendTimer = new System.Threading.Timer(this.OnSendTimer, null, sendIntervalMs, sendIntervalMs);
            }
        }
        private void StartFlushTimer()
        {
            if (flushTimer == null)
            {
                flushTimer = new System.Threading.Timer(this.OnFlushTimer, null, flushIntervalMs, flushIntervalMs);
            }
        }
        private static string GetMethodName(System.Reflection.MethodBase method)
        {
            // The declaring type's full name is joined to the method name, so overloads share one
            // name and differ only through their argument summaries.
            return method.DeclaringType.FullName + nmwsyk.ttjrlk(4162) + method.Name;
        }
        public System.Collections.Generic.Dictionary<string, object> SummarizeArguments(System.Reflection.MethodBase method, params object[] arguments)
        {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            System.Reflection.ParameterInfo[] parameters = method.GetParameters();
            for (int index = 0; index < parameters.Length; index++)
            {
                System.Reflection.ParameterInfo parameterInfo = parameters[index];
                string name = parameterInfo.Name;
                Type parameterType = parameterInfo.ParameterType;
                // Missing trailing arguments count as null, and null arguments are left out, so
                // Foo(null) and Foo() give the same summary.
                object argument = ((arguments != null && index < arguments.Length) ? arguments[index] : null);
                if (argument != null)
                {
                    // Expanded arguments add their property names to the same dictionary as the
                    // parameter names, so a property named like a parameter overwrites its value.
                    // For Foo(string text, Options options), where Options is a library type with
                    // a Dpi property, the result holds text and Dpi but no options key.
                    if (this.IsExpandedType(parameterType))
                    {
                        ApiUsageTracker.AddPropertyValues(parameterType, argument, dictionary, name);
                    }
                    else
                    {
                        dictionary[name] = ApiUsageTracker.SummarizeValue(argument);
                    }
                }
            }
            return dictionary;
        }
        public bool IsExpandedType(System.Type type)
        {
            // Only types whose namespace has this prefix are broken down into properties. Any
            // other argument is reduced to a single value by SummarizeValue.
            bool inLibraryNamespace = type.Namespace?.StartsWith(nmwsyk.ttjrlk(4164)) ?? false;
            bool isStruct = type.IsValueType && !type.IsPrimitive;
            bool isClass = type.IsClass && !type.IsArray && !type.IsInterface;
            bool isEnum = type.IsEnum;
            // Exclusion is by simple name and applies only to classes, so a struct with an
            // excluded name is still expanded.
            bool isExcluded = type.IsClass && ExcludedTypeNames.Contains(type.Name);
            return inLibraryNamespace && (isStruct || isClass || isEnum) && !isExcluded;
        }
        private static void AddPropertyValues(System.Type type, object value, System.Collections.Generic.Dictionary<string, object> target, string parameterName)
        {
            Dictionary<string, object> dictionary = ApiUsageTracker.SummarizeProperties(type, value, parameterName);
            foreach (KeyValuePair<string, object> keyValuePair in dictionary)
            {
                target[keyValuePair.Key] = keyValuePair.Value;
            }
        }
        public static object SummarizeValue(object value)
        {
            // Each value is reduced to a flag or an enum name, so no argument content is kept.
            // Null gives false, and an empty array, dictionary, collection or string gives false,
            // while a non-empty one gives true. An enum gives its name, and any other value,
            // including 0, gives true.
            return value switch
            {
                null => false,
                bool flag => flag,
                Enum enumValue => enumValue.ToString(),
                Array array => array.Length > 0,
                System.Collections.IDictionary dictionary => dictionary.Count > 0,
                System.Collections.IEnumerable enumerable => enumerable.Cast<object>().Any(),
                _ => true,
            };
        }
        public static System.Collections.Generic.Dictionary<string, object> SummarizeProperties(System.Type type, object value, string parameterName = null)
        {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            if (value != null)
            {
                try
                {
                    // GetProperties returns the public properties, static ones included, and each
                    // getter is run on the argument.
                    System.Reflection.PropertyInfo[] properties = type.GetProperties();
                    for (int num = 0; num < properties.Length; num++)
                    {
                        System.Reflection.PropertyInfo propertyInfo = properties[num];
                        if (ApiUsageTracker.IsSerialized(propertyInfo))
                        {
                            string key = ApiUsageTracker.GetPropertyName(propertyInfo);
                            object propertyValue = ApiUsageTracker.GetPropertyValue(propertyInfo, value);
                            dictionary[key] = propertyValue;
                        }
                    }
                    return dictionary;
                }
                catch (Exception ex)
                {
                    // Any exception from a getter, such as an indexer read without an index,
                    // discards the partial result. It is replaced by a single true entry named
                    // after the parameter, or after the type when no parameter name was given.
                    IronSoftware.Logger.Log(nmwsyk.ttjrlk(4157) + type.FullName + nmwsyk.ttjrlk(4112) + ex.Message + nmwsyk.ttjrlk(5115), ConsoleColor.DarkYellow);
                    dictionary = new Dictionary<string, object>();
                    dictionary[parameterName ?? type.Name] = true;
                    return dictionary;
                }
            }
            return dictionary;
        }
        private static bool IsSerialized(System.Reflection.PropertyInfo property)
        {
            // A property marked with either library's JsonIgnore attribute is left out of the
            // summary.
            return property.GetCustomAttribute<System.Text.Json.Serialization.JsonIgnoreAttribute>() == null && property.GetCustomAttribute<Newtonsoft.Json.JsonIgnoreAttribute>() == null;
        }
        private static string GetPropertyName(System.Reflection.PropertyInfo property)
        {
            // The System.Text.Json name wins over the Newtonsoft one, and the CLR property name is
            // the last resort.
            System.Text.Json.Serialization.JsonPropertyNameAttribute textJsonAttribute = property.GetCustomAttribute<System.Text.Json.Serialization.JsonPropertyNameAttribute>();
            Newtonsoft.Json.JsonPropertyAttribute newtonsoftAttribute = property.GetCustomAttribute<Newtonsoft.Json.JsonPropertyAttribute>();
            string name = textJsonAttribute?.Name;
            if (name == null)
            {
                name = newtonsoftAttribute?.PropertyName;
                if (name == null)
                {
                    name = property.Name;
                }
            }
            return name;
        }
        private static object GetPropertyValue(System.Reflection.PropertyInfo property, object owner)
        {
            if (owner == null)
            {
                return false;
            }
            object value = property.GetValue(owner);
            return ApiUsageTracker.SummarizeValue(value);
        }
        private void OnFlushTimer(object state)
        {
            this.Flush();
        }
        private void OnSendTimer(object state)
        {
            // The task is discarded, so a tick never waits for earlier posts; PostReportAsync
            // catches its own exceptions.
            _ = this.SendPendingReportsAsync();
        }
        private void Flush()
        {
            // The count is checked without the lock as a quick exit, while the report itself is
            // built under the lock.
            if (usageEntries.Count == 0)
            {
                return;
            }
            try
            {
                ApiUsageReport report;
                object obj = this.syncRoot;
                bool flag = false;
                try
                {
                    System.Threading.Monitor.Enter(obj, ref flag);
                    // Entries whose xelrdf count is not above zero are left out of the report, yet
                    // all entries are cleared, so counting starts from nothing after every flush.
                    report = new ApiUsageReport(UserIdentifier, productInfo?.wvfsbu, usageEntries.Values.Where(entry => entry.xelrdf > 0).ToList());
                    usageEntries.Clear();
                }
                finally
                {
                    if (flag)
                    {
                        System.Threading.Monitor.Exit(obj);
                    }
                }
                // fsxnwz runs after the lock is released, so recording is not blocked by it. Its
                // exceptions, like any raised while building the report, are logged rather than
                // thrown on the timer thread.
                report.fsxnwz();
            }
            catch (Exception ex)
            {
                IronSoftware.Logger.Log(nmwsyk.ttjrlk(5117) + ex.Message + nmwsyk.ttjrlk(5060), ConsoleColor.DarkYellow);
            }
        }
        private async System.Threading.Tasks.Task SendPendingReportsAsync()
        {
            // Reports are posted one at a time, and only those that post successfully are passed
            // to fsxnxg.
            System.Collections.Generic.List<ApiUsageReport> pending = nmwsxy<ApiUsageReport>.fsxnww();
            if (pending.Count == 0)
            {
                return;
            }
            IronSoftware.Logger.Log(nmwsyk.ttjrlk(4923), ConsoleColor.DarkYellow);
            foreach (ApiUsageReport report in pending.Where(item => item.ApiUsageDataList != null))
            {
                if (await this.PostReportAsync(report).ConfigureAwait(false))
                {
                    report.fsxnxg();
                }
            }
        }
        private async System.Threading.Tasks.Task<bool> PostReportAsync(ApiUsageReport report)
        {
            // A report with no list is treated as done and returns true, since there is nothing to
            // post.
            if (report.ApiUsageDataList == null)
            {
                IronSoftware.Logger.Log(nmwsyk.ttjrlk(4881), ConsoleColor.DarkYellow);
                return true;
            }
            try
            {
                string json = nmwsxq<nmwsxr>.urotfq(report.ApiUsageDataList, false);
                System.Net.Http.StringContent content = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, nmwsyk.ttjrlk(4847));
                // The URL is read on each post, so a change to the environment variable takes
                // effect on the next post.
                string url = System.Environment.GetEnvironmentVariable(ApiUsageTracker.ApiUrlVariableName) ?? ApiUsageTracker.DefaultApiUrl;
                System.Net.Http.HttpResponseMessage response = await ApiUsageTracker.Client.PostAsync(url, content).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    IronSoftware.Logger.Log(nmwsyk.ttjrlk(4830), ConsoleColor.DarkYellow);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Before logging, the exception text is passed to nmwswu.nnxvjr together with a
                // map keyed by the default URL.
                string message = nmwswu.nnxvjr(ex.Message, new Dictionary<string, string>
                {
                    {
                        ApiUsageTracker.DefaultApiUrl,
                        nmwsyk.ttjrlk(4770)
                    }
                });
                IronSoftware.Logger.Log(nmwsyk.ttjrlk(4745) + message + nmwsyk.ttjrlk(4666), ConsoleColor.DarkYellow);
                return false;
            }
        }
    }
}
