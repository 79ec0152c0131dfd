/*
 * Collects telemetry events into a per-instance concurrent queue, moves them into TelemetryRecord
 * objects, and posts stored records as JSON to an HTTP endpoint. LogOperation keeps one call in
 * every SampleInterval, LogResult keeps failures and slow successes, and LogEvent takes
 * caller-built properties; all three pass through Enqueue, which applies count and size caps and
 * creates the instance's timers on the first event it accepts. The flush timer and one static
 * background thread drain the queue through FlushToStorage, while the upload timer and Start call
 * UploadStoredBatchesAsync. Start must run for the background thread to visit the logger, and Stop
 * disposes the timers and does a final flush. Event objects, property dictionaries and the
 * HttpClient are static and shared by all instances.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RalviVo.Extensions
{
    /// <summary>
    /// High-performance audit logger with connection pooling, batching, and async processing
    /// </summary>
    internal class TelemetryLogger : IDisposable
    {
        // ========== STATIC FIELDS ==========
        private static readonly string EndpointVariable;
        private static readonly string DefaultEndpoint;
        private const int MaxQueuedEvents = 100; // Events beyond this count are dropped
        /// <summary>
        /// Enqueue signals the worker at 50 queued events, and the worker flushes any registered
        /// logger holding at least this many, so a signalled logger is always past the threshold.
        /// </summary>
        private const int FlushThreshold = 25;  // Flush threshold
        private const int MaxQueuedSize = 10000; // Maximum total size of queued events
        private const int MaxRetryAttempts = 1;
        /// <summary>
        /// Used both as HttpClient.Timeout and as the per-request cancellation delay in PostAsync.
        /// </summary>
        private const int HttpTimeoutSeconds = 10;  // Timeout in seconds
        private const int SampleInterval = 10;  // Only every n-th operation is recorded

        private readonly string endpoint;

        // Shared HTTP client for all instances
        private static HttpClient sharedHttpClient;

        // Object pools for reduced GC pressure (static, shared across all instances)
        private static readonly ConcurrentQueue<nmwsxv> eventPool;
        private static readonly ConcurrentQueue<Dictionary<string, object>> propertiesPool;
        private static readonly ConcurrentQueue<List<nmwsxv>> batchPool; // Batch pools

        // Cached static values to avoid repeated lookups
        private static readonly string OperationEventType;
        private static readonly string ResultEventType;
        private static readonly string UnknownProductName;

        // Background processing (static, single thread handles all instances)
        private static Thread workerThread;
        /// <summary>
        /// Set by Enqueue when a queue reaches 50 events; the auto-reset wakes one WorkerLoop wait
        /// per Set.
        /// </summary>
        private static readonly AutoResetEvent workSignal;
        private static readonly bool stopRequested;
        /// <summary>
        /// Holds the loggers registered by Start; ProcessActiveLoggers puts back only those not
        /// stopped, so Stop takes a logger off this queue on the next worker pass.
        /// </summary>
        private static readonly ConcurrentQueue<TelemetryLogger> activeLoggers;

        // ========== INSTANCE FIELDS ==========
        private Timer uploadTimer;
        private Timer flushTimer;
        private readonly object timerLock = new object(); // Thread safety for timer creation
        private readonly ConcurrentQueue<nmwsxv> pendingEvents = new ConcurrentQueue<nmwsxv>();
        /// <summary>
        /// Counts every LogOperation call, sampled or not, so the sampling is spread over all calls
        /// to this instance.
        /// </summary>
        private long operationCounter;
        private long failureCounter;
        private long resultCounter;
        /// <summary>
        /// Running sum of the ejaghp sizes of the queued events, raised in Enqueue and lowered in
        /// FlushToStorage.
        /// </summary>
        private int pendingSize;
        private int uploadIntervalMs = 60000; // Default 60 seconds
        private int flushIntervalMs = 10000; // Default 10 seconds

        private static string cachedClientId;
        private string productIdentifier;
        private string sessionName;
        private nmwsmn product;

        public string SessionName
        {
            get { return sessionName; }
            set { sessionName = value; }
        }

        public nmwsmn Product
        {
            get { return product; }
            set { product = value; }
        }

        public decimal FlushIntervalSeconds
        {
            get { return flushIntervalMs / 1000m; }
            set
            {
                // Seconds become milliseconds and the cast truncates, e.g. 2.5 gives 2500 and
                // 0.0015 gives 1; a running timer gets the new period at once, otherwise it
                // applies when the timer is created.
                flushIntervalMs = (int)(value * 1000);
                if (flushTimer != null)
                {
                    flushTimer.Change(flushIntervalMs, flushIntervalMs);
                }
            }
        }    // Default 10 seconds

        public decimal UploadIntervalSeconds
        {
            get { return uploadIntervalMs / 1000m; }
            set
            {
                // Same conversion as FlushIntervalSeconds, e.g. 90 gives 90000 ms; a running
                // upload timer is rescheduled to fire after the new interval.
                uploadIntervalMs = (int)(value * 1000);
                if (uploadTimer != null)
                {
                    uploadTimer.Change(uploadIntervalMs, uploadIntervalMs);
                }
            }
        }  // Default 60 seconds

        private static string ClientId
        {
            get
            {
                // Read without a lock: the value from nmwswl.pjbjty is computed on first use and
                // reused afterwards.
                string cached = cachedClientId;
                if (cached == null)
                {
                    cached = nmwswl.pjbjty();
                    cachedClientId = cached;
                }
                return cached;
            }
        }

        private static HttpClient GetHttpClient()
        {
            if (sharedHttpClient != null)
            {
                return sharedHttpClient;
            }

            // Double-checked creation; eventPool is only an object to lock on, shared with
            // EnsureWorkerThread, so a single HttpClient is built even when first requests race.
            lock (eventPool)
            {
                HttpClient client = sharedHttpClient;
                if (client == null)
                {
                    client = new HttpClient();
                    client.Timeout = TimeSpan.FromSeconds(HttpTimeoutSeconds);
                    sharedHttpClient = client;
                }
                return client;
            }
        }

        public TelemetryLogger()
        {
            // An endpoint set in the environment variable overrides DefaultEndpoint for this
            // instance; the value is read once, at construction.
            string value = Environment.GetEnvironmentVariable(EndpointVariable);
            if (value == null)
            {
                value = DefaultEndpoint;
            }
            endpoint = string.Intern(value);
        }

        public void Start(string name, nmwsmn productInfo)
        {
            SessionName = name;
            Product = productInfo;
            // A null productInfo gives an empty identifier, which FlushToStorage and the upload
            // fallback then use.
            productIdentifier = ((productInfo == null) ? "" : productInfo.wvfscd);
            RegisterForBackgroundFlush();
            // Not awaited; UploadStoredBatchesAsync catches its own exceptions, so Start returns
            // before any stored record is posted.
            UploadStoredBatchesAsync();
        }

        public void Stop()
        {
            // Nulling both fields makes IsStopped true, which is what drops this logger from
            // activeLoggers on the worker's next pass.
            SessionName = null;
            Product = null;
            Timer upload = uploadTimer;
            if (upload != null)
            {
                upload.Dispose();
            }
            uploadTimer = null;
            Timer flush = flushTimer;
            if (flush != null)
            {
                flush.Dispose();
            }
            flushTimer = null;
            // Flushes whatever is still queued after the timers are gone, so events queued before
            // Stop are still handed to a TelemetryRecord.
            FlushToStorage();
        }

        public void Dispose()
        {
            Stop();
        }

        private static nmwsxv RentEvent()
        {
            if (eventPool.TryDequeue(out nmwsxv entry))
            {
                // Resets a pooled event so no type, product, properties or time from its earlier
                // use leaks into the new one.
                entry.ejaghl = null;
                entry.ejaghm = null;
                Dictionary<string, object> ejaghn = entry.ejaghn;
                if (ejaghn != null)
                {
                    ejaghn.Clear();
                }
                entry.ejagho = default(DateTime);
                return entry;
            }
            return new nmwsxv();
        }

        private static void ReturnEvent(nmwsxv entry)
        {
            // Pool is capped near 50 events; the count check and the Enqueue are separate steps,
            // so concurrent returns can slightly exceed it, and extra events are left to the
            // garbage collector.
            if (eventPool.Count < 50)
            {
                eventPool.Enqueue(entry);
            }
        }

        private static Dictionary<string, object> RentProperties()
        {
            if (propertiesPool.TryDequeue(out Dictionary<string, object> properties))
            {
                properties.Clear();
                return properties;
            }
            // Capacity 8 fits the five keys of LogOperation and the six of LogResult without a
            // resize.
            return new Dictionary<string, object>(8);
        }

        private static List<nmwsxv> RentBatch()
        {
            if (batchPool.TryDequeue(out List<nmwsxv> batch))
            {
                batch.Clear();
                return batch;
            }
            return new List<nmwsxv>(FlushThreshold);
        }

        private static void ReturnProperties(Dictionary<string, object> properties)
        {
            // Capped near 20 dictionaries, in the same way as ReturnEvent.
            if (propertiesPool.Count < 20)
            {
                propertiesPool.Enqueue(properties);
            }
        }

        private void RegisterForBackgroundFlush()
        {
            activeLoggers.Enqueue(this);
            EnsureWorkerThread();
        }

        private static void EnsureWorkerThread()
        {
            // Unlocked fast path; the lock below repeats the check so only one worker thread is
            // ever started.
            if (workerThread != null)
            {
                return;
            }

            lock (eventPool)
            {
                if (workerThread != null)
                {
                    return;
                }
                // IsBackground keeps this thread from holding the process open; it loops for the
                // process lifetime and serves every instance.
                workerThread = new Thread(WorkerLoop)
                {
                    Name = nmwsyk.ttjrlk(12019),
                    IsBackground = true
                };
                workerThread.Start();
            }
        }

        private static void WorkerLoop()
        {
            while (!stopRequested)
            {
                try
                {
                    // The 200 ms timeout only lets the loop recheck stopRequested; work is done
                    // only when Enqueue has signalled.
                    if (workSignal.WaitOne(200))
                    {
                        ProcessActiveLoggers();
                    }
                }
                catch
                {
                }
            }
        }

        private static void ProcessActiveLoggers()
        {
            // The whole queue is drained into a local list first, so loggers put back during this
            // pass are not visited twice in it.
            List<TelemetryLogger> list = new List<TelemetryLogger>();
            while (true)
            {
                if (!activeLoggers.TryDequeue(out var logger))
                {
                    break;
                }
                if (!logger.IsStopped)
                {
                    list.Add(logger);
                }
            }
            foreach (TelemetryLogger item in list)
            {
                // Only loggers with at least FlushThreshold (25) queued events are flushed here;
                // smaller queues wait for their own flush timer.
                if (item.pendingEvents.Count >= FlushThreshold)
                {
                    item.FlushToStorage();
                }
                if (!item.IsStopped)
                {
                    activeLoggers.Enqueue(item);
                }
            }
        }

        internal static void ClearPools()
        {
            // Emptying activeLoggers also unregisters running loggers: the worker no longer
            // flushes them until Start registers them again, though their own timers keep running.
            while (eventPool.TryDequeue(out var _))
            {
            }
            while (propertiesPool.TryDequeue(out var _))
            {
            }
            while (batchPool.TryDequeue(out var _))
            {
            }
            while (activeLoggers.TryDequeue(out var _))
            {
            }
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }

        /// <summary>
        /// Stop nulls both fields, so a logger counts as stopped only after stop, or before
        /// Start has set them.
        /// </summary>
        private bool IsStopped => SessionName == null && Product == null;

        public void LogOperation(nmwsmn productInfo, int value, string label, double measurement)
        {
            // Sampling example with SampleInterval 10: calls 1 to 9 return here, call 10 is
            // recorded with sequence 10, the next one recorded is 20.
            long sequence = Interlocked.Increment(ref operationCounter);
            if (sequence % SampleInterval != 0L)
            {
                return;
            }
            try
            {
                nmwsxv entry = RentEvent();
                Dictionary<string, object> properties = RentProperties();
                entry.ejaghl = OperationEventType;
                entry.ejaghm = string.Intern(productInfo.wvfsbu);
                entry.ejaghn = properties;
                entry.ejagho = DateTime.UtcNow;
                properties[string.Intern(nmwsyk.ttjrlk(11988))] = value;
                properties[string.Intern(nmwsyk.ttjrlk(11994))] = string.Intern(label);
                properties[string.Intern(nmwsyk.ttjrlk(11937))] = measurement;
                properties[string.Intern(nmwsyk.ttjrlk(11964))] = sequence;
                properties[string.Intern(nmwsyk.ttjrlk(11980))] = string.Intern(productInfo.wvfscd);
                Enqueue(entry);
            }
            catch
            {
            }
        }

        public void LogResult(nmwsmn productInfo, bool succeeded, int attempts, long elapsedMilliseconds)
        {
            // Fast successes are not recorded, e.g. success at 2999 ms returns here, while success
            // at 3000 ms or any failure goes on.
            if (succeeded && elapsedMilliseconds < 3000)
            {
                return;
            }
            try
            {
                long failures;
                long results;
                // Only failures after at least 3 attempts raise failureCounter; e.g. a failure
                // with 2 attempts, or a slow success, raises resultCounter only and records the
                // current failure count.
                if (!succeeded && attempts >= 3)
                {
                    failures = Interlocked.Increment(ref failureCounter);
                    results = Interlocked.Increment(ref resultCounter);
                }
                else
                {
                    failures = failureCounter;
                    results = Interlocked.Increment(ref resultCounter);
                }
                nmwsxv entry = RentEvent();
                Dictionary<string, object> properties = RentProperties();
                entry.ejaghl = ResultEventType;
                entry.ejaghm = string.Intern(productInfo.wvfsbu);
                entry.ejaghn = properties;
                entry.ejagho = DateTime.UtcNow;
                properties[string.Intern(nmwsyk.ttjrlk(11915))] = succeeded;
                properties[string.Intern(nmwsyk.ttjrlk(11891))] = attempts;
                properties[string.Intern(nmwsyk.ttjrlk(11882))] = elapsedMilliseconds;
                properties[string.Intern(nmwsyk.ttjrlk(11907))] = failures;
                properties[string.Intern(nmwsyk.ttjrlk(11928))] = results;
                properties[string.Intern(nmwsyk.ttjrlk(11878))] = string.Intern(productInfo.wvfscd);
                Enqueue(entry);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The caller's dictionary is stored as is and, once flushed, goes into propertiesPool
        /// where RentProperties clears it for reuse, so the caller should not keep using it after
        /// this call.
        /// </summary>
        public void LogEvent(string eventType, Dictionary<string, object> properties)
        {
            try
            {
                nmwsxv entry = RentEvent();
                entry.ejaghl = string.Intern(eventType);
                nmwsmn productInfo = Product;
                string productName = productInfo?.wvfsbu;
                // Events logged before Start, or after Stop, are tagged with
                // UnknownProductName.
                entry.ejaghm = productName != null ? string.Intern(Product.wvfsbu) : UnknownProductName;
                entry.ejaghn = properties;
                entry.ejagho = DateTime.UtcNow;
                Enqueue(entry);
            }
            catch
            {
            }
        }

        private void Enqueue(nmwsxv entry)
        {
            // At MaxQueuedEvents (100) the event is dropped and its objects go back to the pools.
            if (pendingEvents.Count >= MaxQueuedEvents)
            {
                Recycle(entry);
                return;
            }
            int size = entry.ejaghp;
            // The size is reserved first and rolled back on overflow, e.g. 9,900 queued plus an
            // event of size 200 gives 10,100, which exceeds 10,000, so the total returns to 9,900
            // and the event is dropped.
            if (Interlocked.Add(ref pendingSize, size) > MaxQueuedSize)
            {
                Interlocked.Add(ref pendingSize, -size);
                Recycle(entry);
                return;
            }
            pendingEvents.Enqueue(entry);
            // Timers are created on the first accepted event, not in Start, so an instance that
            // never logs never starts them.
            EnsureFlushTimer();
            EnsureUploadTimer();
            // Wakes the shared worker early instead of waiting for the flush timer.
            if (pendingEvents.Count >= 50)
            {
                workSignal.Set();
            }
        }

        private static void Recycle(nmwsxv entry)
        {
            if (entry.ejaghn != null)
            {
                ReturnProperties(entry.ejaghn);
                // The pooled entry lets go of the dictionary, so clearing it on reuse cannot
                // wipe the properties of an event that rented the dictionary since.
                entry.ejaghn = null;
            }
            ReturnEvent(entry);
        }

        private void EnsureUploadTimer()
        {
            if (uploadTimer != null)
            {
                return;
            }
            // Double-checked under timerLock so concurrent first events create one upload timer.
            lock (timerLock)
            {
                if (uploadTimer == null)
                {
                    uploadTimer = new Timer(OnUploadTimer, null, uploadIntervalMs, uploadIntervalMs);
                }
            }
        }

        private void EnsureFlushTimer()
        {
            if (flushTimer != null)
            {
                return;
            }
            // Same double-checked creation as EnsureUploadTimer, for the flush timer.
            lock (timerLock)
            {
                if (flushTimer == null)
                {
                    flushTimer = new Timer(OnFlushTimer, null, flushIntervalMs, flushIntervalMs);
                }
            }
        }

        private void OnFlushTimer(object state)
        {
            FlushToStorage();
        }

        private void OnUploadTimer(object state)
        {
            // The returned task is discarded; failures are caught inside UploadStoredBatchesAsync.
            UploadStoredBatchesAsync();
        }

        private void FlushToStorage()
        {
            try
            {
                List<nmwsxv> list = new List<nmwsxv>();
                // Each dequeued event's size is subtracted as it leaves, keeping pendingSize equal
                // to what is still queued.
                while (pendingEvents.TryDequeue(out var entry))
                {
                    list.Add(entry);
                    Interlocked.Add(ref pendingSize, -entry.ejaghp);
                }
                if (list.Count == 0)
                {
                    return;
                }
                // The batch carries the cached ClientId and this instance's productIdentifier.
                new TelemetryRecord(list, ClientId, productIdentifier).fsxnwz();
                foreach (nmwsxv item in list)
                {
                    // Entries go back to the pools only after fsxnwz returns; if it throws, the
                    // catch below skips the recycling.
                    Recycle(item);
                }
            }
            catch
            {
            }
        }

        private async Task UploadStoredBatchesAsync()
        {
            try
            {
                List<TelemetryRecord> storedBatches = TelemetryRecord.LoadStoredRecords();
                if (storedBatches.Count == 0)
                {
                    return;
                }
                foreach (TelemetryRecord storedBatch in storedBatches)
                {
                    // Records with no events are skipped and not posted.
                    if (storedBatch.TelemetryEvents == null || storedBatch.TelemetryEvents.Count == 0)
                    {
                        continue;
                    }
                    nmwsxw apiMessage = new nmwsxw
                    {
                        lvrxco = storedBatch.TelemetryEvents,
                        lvrxcp = (storedBatch.ProductVersion ?? productIdentifier),
                        lvrxcq = (storedBatch.MachineId ?? ClientId),
                        lvrxcr = DateTime.UtcNow
                    };
                    // Records are posted one at a time; fsxnxg is called only on records whose
                    // post succeeded, and a failed post leaves the record as it was.
                    if (await PostAsync(apiMessage, endpoint).ConfigureAwait(continueOnCapturedContext: false))
                    {
                        storedBatch.fsxnxg();
                    }
                }
            }
            catch
            {
            }
        }

        private static async Task<bool> PostAsync<T>(T payload, string url)
        {
            try
            {
                // Serialized with Json.NET; the content type comes from nmwsyk.ttjrlk.
                string contentJson = JsonConvert.SerializeObject((object)payload);
                using StringContent content = new StringContent(contentJson, Encoding.UTF8, nmwsyk.ttjrlk(10674));
                using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = content
                };
                using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(HttpTimeoutSeconds));
                // The token and HttpClient.Timeout both allow HttpTimeoutSeconds, so a request
                // ends after about 10 seconds either way.
                HttpResponseMessage response = await GetHttpClient().SendAsync(request, cts.Token).ConfigureAwait(continueOnCapturedContext: false);
                return response.IsSuccessStatusCode;
            }
            catch
            {
                // Timeouts, network errors and serialization errors all come back as false, not as
                // exceptions.
                return false;
            }
        }

        static TelemetryLogger()
        {
            EndpointVariable = nmwsyk.ttjrlk(11862);
            workSignal = new AutoResetEvent(false);
            // stopRequested is readonly and set only here, so WorkerLoop keeps running until the
            // process ends.
            stopRequested = false;
            OperationEventType = string.Intern(nmwsyk.ttjrlk(11804));
            ResultEventType = string.Intern(nmwsyk.ttjrlk(11826));
            UnknownProductName = string.Intern(nmwsyk.ttjrlk(11812));
            eventPool = new ConcurrentQueue<nmwsxv>();
            propertiesPool = new ConcurrentQueue<Dictionary<string, object>>();
            batchPool = new ConcurrentQueue<List<nmwsxv>>();
            activeLoggers = new ConcurrentQueue<TelemetryLogger>();
            DefaultEndpoint = nmwsyk.ttjrlk(11781);
        }
    }
}
