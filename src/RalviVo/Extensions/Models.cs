using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Linq;
using Azure;
using Azure.Data.Tables;
using RalviVo.Extensions;

namespace RalviVo.Extensions
{
    // License information model for API response
    // Summary: Data transfer object for license information returned from the license API
    internal class LicenseInfo
    {
        /// <summary>
        /// Product name of the license
        /// </summary>
        [JsonProperty("ProductName")]
        public string ProductName { get; set; }

        /// <summary>
        /// Customer information
        /// </summary>
        [JsonProperty("CustomerInfo")]
        public string CustomerInfo { get; set; }

        /// <summary>
        /// Order ID
        /// </summary>
        [JsonProperty("OrderId")]
        public string OrderId { get; set; }

        /// <summary>
        /// License type (Perm, etc.)
        /// </summary>
        [JsonProperty("LicenseType")]
        public string LicenseType { get; set; } = nmwsyk.ttjrlk(2840);

        /// <summary>
        /// License expiry date string
        /// </summary>
        [JsonProperty("ExpiryString")]
        public string ExpiryString { get; set; }

        public override string ToString()
        {
            // This produces compact, unindented JSON of all public properties.
            return JsonConvert.SerializeObject(this);
        }
    }

    // Summary: Request model for online license validation API
    internal class LicenseRequest : nmwswo
    {
        /// <summary>
        /// License key (e.g., "PRODUCT.PROFESSIONAL.KEY123")
        /// </summary>
        [JsonProperty("LicenseKey")]
        public string xelrdd { get; set; }

        /// <summary>
        /// If true, only validates the license without activating the machine
        /// </summary>
        [JsonProperty("OnlyValidate")]
        public bool OnlyValidate { get; set; }

        /// <summary>
        /// If true, returns subscription status information
        /// </summary>
        [JsonProperty("GetSubStatus")]
        public bool GetSubStatus { get; set; }

        /// <summary>
        /// Automatically extracted product name from license key prefix
        /// </summary>
        public string ProductName => xelrdd?.Split('.')[0] ?? "";

        /// <summary>
        /// Unique machine identifier
        /// </summary>
        [JsonProperty("MachineId")]
        public string MachineId { get; set; }

        /// <summary>
        /// Project identifier
        /// </summary>
        [JsonProperty("ProjectId")]
        public string ProjectId { get; set; }

        /// <summary>
        /// Human-readable location name (e.g., ExecutingAssemblyFullPath)
        /// </summary>
        [JsonProperty("Location")]
        public string Location { get; set; }

        /// <summary>
        /// Indicates if development environment is detected
        /// </summary>
        [JsonProperty("DevelopmentEnvironmentDetected")]
        public bool? DevelopmentEnvironmentDetected { get; set; }

        /// <summary>
        /// Application build time for version verification
        /// </summary>
        [JsonProperty("BuildTime")]
        public DateTime? BuildTime { get; set; }

        /// <summary>
        /// Factory method to create request with automatic machine and project ID detection
        /// </summary>
        /// <typeparam name="T">Type parameter of the factory</typeparam>
        /// <param name="licenseKey">License key to validate</param>
        /// <param name="location">Human-readable location context</param>
        /// <param name="buildTime">Application build time for version verification</param>
        /// <returns>Configured request object</returns>
        public static LicenseRequest Create<T>(
            string licenseKey,
            string location = null,
            DateTime? buildTime = null)
        {
            // OnlyValidate and GetSubStatus keep their default of false. The machine, project and
            // development-environment values are computed again on every call.
            return new LicenseRequest
            {
                xelrdd = licenseKey,
                MachineId = nmwswl.pjbjty(),
                ProjectId = nmwswl.pjbjua(),
                Location = location,
                BuildTime = buildTime,
                DevelopmentEnvironmentDetected = nmwswu.nnxvjh()
            };
        }

        /// <summary>
        /// Parse query string into Request instance
        /// </summary>
        /// <param name="queryString">Query string (with or without leading '?')</param>
        /// <returns>Parsed Request instance</returns>
        public static LicenseRequest FromQueryString(string queryString)
        {
            RalviVo.Extensions.LicenseRequest request = new RalviVo.Extensions.LicenseRequest();

            // A null queryString throws here. TrimStart removes every leading '?'. An empty string
            // yields one empty pair, which the length check skips, so the result is a request with
            // only default values.
            string[] pairs = queryString.TrimStart('?').Split('&');

            foreach (var pair in pairs)
            {
                var parts = pair.Split('=');

                // Pairs without '=' or with more than one '=' are skipped silently. Values are
                // used as-is with no URL decoding.
                if (parts.Length == 2)
                {
                    string key = parts[0];
                    string value = parts.Length < 2 ? "" : parts[1];

                    // When a key appears more than once, the last occurrence wins. The sub-status
                    // key sets true whenever it is present, whatever its value. The
                    // development-environment value goes through bool.Parse, which throws
                    // FormatException for anything other than true or false, ignoring case.
                    if (key == nmwsyk.ttjrlk(2694)) request.xelrdd = value;
                    else if (key == nmwsyk.ttjrlk(1461)) request.MachineId = value;
                    else if (key == nmwsyk.ttjrlk(1440)) request.ProjectId = value;
                    else if (key == nmwsyk.ttjrlk(1041)) request.Location = value;
                    else if (key == nmwsyk.ttjrlk(1058))
                    {
                        // A build time that cannot be parsed leaves BuildTime null instead of
                        // failing the whole parse. TryParse uses the current culture.
                        if (DateTime.TryParse(value, out DateTime parsed))
                            request.BuildTime = parsed;
                    }
                    else if (key == nmwsyk.ttjrlk(2592)) request.GetSubStatus = true;
                    else if (key == nmwsyk.ttjrlk(2025)) request.DevelopmentEnvironmentDetected = bool.Parse(value);
                }
            }
            return request;
        }

        /// <summary>
        /// Build this instance into a query string
        /// </summary>
        /// <returns>String representation of the instance</returns>
        public string ToQueryString()
        {
            // Null members concatenate as empty text, and a null BuildTime leaves its value empty.
            // Nothing is URL-encoded, so a value containing '&' or '=' will not parse back
            // correctly. OnlyValidate and GetSubStatus are not written, so FromQueryString cannot
            // restore them from this output.
            return nmwsyk.ttjrlk(1612) + xelrdd
                + nmwsyk.ttjrlk(403) + MachineId
                + nmwsyk.ttjrlk(115) + ProjectId 
                + nmwsyk.ttjrlk(92) + Location
                + nmwsyk.ttjrlk(44) + BuildTime?.ToString(nmwsyk.ttjrlk(1018)) 
                + string.Format(nmwsyk.ttjrlk(965), DevelopmentEnvironmentDetected);
        }

        /// <summary>
        /// Serializes the request to JSON for POST body
        /// </summary>
        /// <returns>JSON string representation</returns>
        public override string ToString()
        {
            // Newtonsoft also serializes the get-only ProductName property. The key field is
            // written under the name "LicenseKey" because of its JsonProperty attribute.
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }

    // Summary: License limits for a key
    internal class LicenseLimits
    {
        /// <summary>
        /// License key
        /// </summary>
        [JsonProperty("LicenseKey")]
        public string LicenseKey { get; set; }

        /// <summary>
        /// Development limit
        /// </summary>
        [JsonProperty("DevLimit")]
        public int DevLimit { get; set; }

        /// <summary>
        /// Location limit
        /// </summary>
        [JsonProperty("LocationLimit")]
        public int LocationLimit { get; set; }

        /// <summary>
        /// Project limit
        /// </summary>
        [JsonProperty("ProjectLimit")]
        public int ProjectLimit { get; set; }

        /// <summary>
        /// Upgrade URL
        /// </summary>
        [JsonProperty("UpgradeURL")]
        public string UpgradeUrl { get; set; } = "";
    }

    // Summary: Subscription status aggregate for license validation response
    internal class SubscriptionStatus
    {
        /// <summary>
        /// License key
        /// </summary>
        [JsonProperty("LicenseKey")]
        public string LicenseKey { get; set; }

        /// <summary>
        /// Development limit per plan
        /// </summary>
        [JsonProperty("DevLimit")]
        public int DevLimit { get; set; }

        /// <summary>
        /// Project limit per plan
        /// </summary>
        [JsonProperty("ProjectLimit")]
        public int ProjectLimit { get; set; }

        /// <summary>
        /// Location limit per plan
        /// </summary>
        [JsonProperty("LocationLimit")]
        public int LocationLimit { get; set; }

        /// <summary>
        /// List of machines with their details
        /// </summary>
        [JsonProperty("Machines")]
        public List<MachineDetails> Machines { get; set; } = new List<MachineDetails>();
        
        /// <summary>
        /// Converts a JSON string to a list of SubscriptionStatus objects.
        /// </summary>
        /// <param name="json">The JSON string representing the array of SubscriptionStatus objects.</param>
        /// <returns>A list of SubscriptionStatus objects.</returns>
        public static List<SubscriptionStatus> FromJson(string json)
        {
            // A JSON literal of null yields a null list rather than an empty one, so callers must
            // check for null.
            return JsonConvert.DeserializeObject<List<SubscriptionStatus>>(json);
        }
    }

    // Summary: Machine-specific subscription details
    internal class MachineDetails
    {
        /// <summary>
        /// Unique machine identifier
        /// </summary>
        [JsonProperty("MachineId")]
        public string MachineId { get; set; }

        /// <summary>
        /// Human-readable machine name
        /// </summary>
        [JsonProperty("MachineName")]
        public string MachineName { get; set; }

        /// <summary>
        /// Current IP address
        /// </summary>
        [JsonProperty("IpAddress")]
        public string IpAddress { get; set; }

        /// <summary>
        /// Operating system version string
        /// </summary>
        [JsonProperty("OSVersion")]
        public string OSVersion { get; set; }

        /// <summary>
        /// Activation timestamp for subscription status validation
        /// </summary>
        [JsonProperty("Timestamp")]
        public DateTimeOffset? Timestamp { get; set; }

        /// <summary>
        /// Subscription status indicator
        /// </summary>
        [JsonProperty("Status")]
        public string Status { get; set; }
    }

    // Summary: Table storage entity for license blocks
    // Row Key: unique GUID
    // Domain logic to compute whether the block applies
    internal class LicenseBlock : ITableEntity, nmwswo
    {
        /// <summary>
        /// License key being tracked
        /// </summary>
        [JsonProperty("LicenseKey")]
        public string xelrdd { get; set; }

        /// <summary>
        /// For Deny reason message
        /// </summary>
        [JsonProperty("Message")]
        public string Message { get; set; }

        /// <summary>
        /// Partition key for Azure Table Storage entity
        /// </summary>
        [JsonProperty("PartitionKey")]
        public string PartitionKey { get; set; } = nmwsyk.ttjrlk(7492);

        /// <summary>
        /// Row key for Azure Table Storage entity
        /// </summary>
        [JsonProperty("RowKey")]
        public string RowKey { get; set; } = NewRowKey();

        /// <summary>
        /// Azure Table Storage timestamp
        /// </summary>
        [JsonProperty("Timestamp")]
        public DateTimeOffset? Timestamp { get; set; } = DateTimeOffset.UtcNow;

        /// <summary>
        /// Azure Table Storage ETag
        /// </summary>
        [JsonProperty("ETag")]
        public ETag ETag { get; set; } = ETag.All;

        /// <summary>
        /// License active date
        /// </summary>
        [JsonProperty("DateFrom")]
        public DateTime DateFrom { get; set; } = DateTime.SpecifyKind(new DateTime(1601, 1, 1), DateTimeKind.Utc);

        /// <summary>
        /// License inactive date
        /// </summary>
        [JsonProperty("DateTo")]
        public DateTime DateTo { get; set; } = DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc);

        /// <summary>
        /// Block type classification for license validation logic
        /// </summary>
        /// <remarks>
        /// When null, the type is derived from the range: 1601-01-01 to 9999-12-31 = Permanent, otherwise = TimeRange.
        /// </remarks>
        [JsonProperty("BlockType")]
        public nmwsxj? BlockType { get; set; }

        /// <summary>
        /// Gets the block type - either the explicitly set value or derived from date range.
        /// </summary>
        /// <remarks>
        /// If BlockType is null, derives from date range. The 1601-01-01 is unlikely to occur 
        /// organically for actual license blocks, making it safe as a discriminator for permanent lock.
        /// </remarks>
        private nmwsxj GetBlockType()
        {
            // An explicit BlockType always wins, even when the dates would derive a different
            // type.
            if (BlockType.HasValue)
                return BlockType.Value;

            // Derive from date range for backward compatibility
            DateTime permanentFrom = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            DateTime permanentTo = new DateTime(9999, 12, 31, 23, 59, 59, DateTimeKind.Utc);

            // Only the date part of DateFrom is compared, so any start time on 1601-01-01 counts
            // as the permanent start. The property default is 1601-01-01 00:00 UTC, so an entity
            // left at its defaults matches here.
            bool isPermanentStart = this.DateFrom.Date == permanentFrom.Date;
            // The end check uses >= on dates. DateTime.MaxValue, the default for DateTo, falls on
            // 9999-12-31, so with both dates at their defaults the block is derived as Perm.
            bool isPermanentEnd = this.DateTo.Date >= permanentTo.Date;

            if (isPermanentStart && isPermanentEnd)
                return nmwsxj.lcehxs; // Perm

            return nmwsxj.lcehxq; // TimeRange
        }

        /// <summary>
        /// Checks whether the block applies, depending on its block type.
        /// </summary>
        /// <param name="buildTime">The build time to check</param>
        /// <returns>True if the block applies; false otherwise</returns>
        public bool IsInRange(DateTime? buildTime = null)
        {
            // The type is resolved once, so a null BlockType is derived from the dates only at
            // this point.
            nmwsxj type = GetBlockType();

            switch (type)
            {
                // Both ends are inclusive. DateTime comparison uses ticks only and ignores Kind,
                // so DateFrom and DateTo must hold UTC values for this check against UtcNow to be
                // meaningful.
                case nmwsxj.lcehxq:
                    // Compare current time against locked license UTC time
                    return DateTime.UtcNow >= DateFrom && DateTime.UtcNow <= DateTo;

                case nmwsxj.lcehxs:
                    // Permanent license, always validates true
                    return true;

                // Only the lower bound applies here; DateTo is not consulted. When no build time
                // is supplied, the block is treated as applying.
                case nmwsxj.lcehxr:
                    // compare against build time rather than current time
                    return buildTime.HasValue
                    ? buildTime.Value >= DateFrom
                    : true;

                // Any enum value not listed above, such as a stored integer with no named member,
                // never applies.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Generates a unique row key
        /// </summary>
        /// <returns>GUID string</returns>
        private static string NewRowKey()
        {
            // A new GUID is generated per instance, so each unsaved block gets a distinct RowKey.
            // Deserialized entities overwrite it with the stored value.
            return Guid.NewGuid().ToString();
        }
    }

    // Summary: Table storage entity for per-key license settings
    // Partition Key: UTC creation time by default
    // Row Key: unique GUID
    // Stores limit overrides, whitelist and status information
    internal class LicenseKeySettings : ITableEntity, nmwswo
    {
        /// <summary>
        /// License key being tracked
        /// </summary>
        [JsonProperty("LicenseKey")]
        public string xelrdd { get; set; }

        /// <summary>
        /// Partition key for Azure Table Storage entity
        /// </summary>
        [JsonProperty("PartitionKey")]
        public string PartitionKey { get; set; } = NewPartitionKey();

        /// <summary>
        /// Row key for Azure Table Storage entity
        /// </summary>
        [JsonProperty("RowKey")]
        public string RowKey { get; set; } = NewRowKey();

        /// <summary>
        /// Azure Table Storage timestamp
        /// </summary>
        [JsonProperty("Timestamp")]
        public DateTimeOffset? Timestamp { get; set; } = DateTimeOffset.UtcNow;

        /// <summary>
        /// Azure Table Storage ETag
        /// </summary>
        [JsonProperty("ETag")]
        public ETag ETag { get; set; } = ETag.All;

        /// <summary>
        /// Development limit override for specific key (null = use default)
        /// </summary>
        [JsonProperty("DevLimit")]
        public int? DevLimit { get; set; }

        /// <summary>
        /// Location limit override for specific key (null = use default)
        /// </summary>
        [JsonProperty("LocationLimit")]
        public int? LocationLimit { get; set; }

        /// <summary>
        /// Project limit override for specific key (null = use default)
        /// </summary>
        [JsonProperty("ProjectLimit")]
        public int? ProjectLimit { get; set; }

        /// <summary>
        /// Upgrade URL for specific key
        /// </summary>
        [JsonProperty("UpgradeURL")]
        public string UpgradeUrl { get; set; } = "";

        /// <summary>
        /// Time the notification email was sent
        /// </summary>
        [JsonProperty("EmailSentAt")]
        public DateTimeOffset? EmailSentAt { get; set; } = null;

        /// <summary>
        /// Whitelist flag to allow/exempt specific keys
        /// </summary>
        [JsonProperty("Whitelist")]
        public bool Whitelist { get; set; } = false;

        /// <summary>
        /// Reason for whitelisting the key
        /// </summary>
        [JsonProperty("WhitelistReason")]
        public string WhitelistReason { get; set; }

        /// <summary>
        /// Commercial key status (default, Block, or NFR)
        /// </summary>
        [JsonProperty("Status")]
        [JsonConverter(typeof(StringEnumConverter))]
        public nmwsxl? Status { get; set; } = nmwsxl.akprju;

        /// <summary>
        /// Block date for blocked keys
        /// </summary>
        [JsonProperty("BlockDate")]
        public DateTimeOffset? BlockDate { get; set; }

        /// <summary>
        /// Generates the default partition key from the current UTC time
        /// </summary>
        /// <returns>Formatted UTC time string</returns>
        private static string NewPartitionKey()
        {
            // The key is taken from the time the instance is constructed, so separately created
            // settings usually land in different partitions unless PartitionKey is set explicitly.
            return DateTime.UtcNow.ToString(nmwsyk.ttjrlk(7474));
        }

        /// <summary>
        /// Generates a unique row key
        /// </summary>
        /// <returns>GUID string</returns>
        private static string NewRowKey()
        {
            // A new GUID is generated for each instance, which keeps row keys distinct within a
            // partition.
            return System.Guid.NewGuid().ToString();
        }
        
        /// <summary>
        /// Converts a JSON string to a list of LicenseKeySettings objects.
        /// </summary>
        /// <param name="json">The JSON string representing the array of LicenseKeySettings objects.</param>
        /// <returns>A list of LicenseKeySettings objects.</returns>
        public static List<LicenseKeySettings> FromJson(string json)
        {
            // A JSON literal of null yields a null list rather than an empty one. Entries missing
            // a field keep that property's initializer, including a freshly generated PartitionKey
            // and RowKey.
            return JsonConvert.DeserializeObject<List<LicenseKeySettings>>(json);
        }
    }
}
