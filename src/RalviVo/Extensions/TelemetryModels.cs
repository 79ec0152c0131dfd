/*
 * Defines the JSON and Azure Table shapes for licensing and telemetry records. Three record types
 * derive from TableEntityBase<T>. That base takes the default partition key from a TableName
 * attribute on T, or from T's type name. It also gives each instance a new GUID row key, the
 * current UTC timestamp and a wildcard ETag, and adds Newtonsoft.Json helpers for single items and
 * lists. Some derived constructors replace the partition key with a formatted time value.
 * LicenseDetails and LicenseUsageLimits are plain JSON models, and TelemetryBootstrapConfigEntity
 * implements ITableEntity directly, without the base class defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Azure;
using Azure.Data.Tables;
using Newtonsoft.Json;

namespace RalviVo.Extensions;

/// <summary>
/// License details returned for a license key.
/// </summary>
internal class LicenseDetails
{
    /// <summary>
    /// The explicit JSON names equal the property names, so renaming a property in code leaves the
    /// wire format unchanged.
    /// </summary>
    [JsonProperty("ProductName")]
    public string ProductName { get; set; }
    [JsonProperty("CustomerOrderInfo")]
    public string CustomerOrderInfo { get; set; }
    [JsonProperty("LicenseType")]
    public string LicenseType { get; set; }
    [JsonProperty("ExpiryString")]
    public string ExpiryString { get; set; }
    [JsonProperty("KeyExpired")]
    public bool KeyExpired { get; set; }

    public override string ToString()
    {
        return JsonConvert.SerializeObject(this, Formatting.Indented);
    }

    /// <summary>
    /// Alternates label texts looked up in StringTable with field values. useAlternateText only
    /// chooses which of two texts follows the license type segment, and KeyExpired never appears in
    /// the summary.
    /// </summary>
    public string ToSummary(bool useAlternateText = false)
    {
        return StringTable.Get(7454) + ProductName
            + StringTable.Get(7429) + CustomerOrderInfo
            + StringTable.Get(7389) + LicenseType
            + StringTable.Get(7360) + (useAlternateText ? StringTable.Get(7331) : StringTable.Get(7354))
            + StringTable.Get(7313) + ExpiryString;
    }
}

/// <summary>
/// Usage limits and current counts for a license.
/// </summary>
internal class LicenseUsageLimits
{
    /// <summary>
    /// The limits and counts are nullable, so a value missing from the JSON stays null instead of
    /// reading as zero.
    /// </summary>
    [JsonProperty("DevLimit")]
    public int? DevLimit { get; set; }
    [JsonProperty("DevCount")]
    public int? DevCount { get; set; }
    [JsonProperty("LocationLimit")]
    public int? LocationLimit { get; set; }
    [JsonProperty("LocationCount")]
    public int? LocationCount { get; set; }
    [JsonProperty("ProjectLimit")]
    public int? ProjectLimit { get; set; }
    [JsonProperty("ProjectCount")]
    public int? ProjectCount { get; set; }
    [JsonProperty("UpgradeUrl")]
    public string UpgradeUrl { get; set; }
}

/// <summary>
/// Azure Table Storage entity with telemetry configuration fields.
/// </summary>
internal class TelemetryBootstrapConfigEntity : ITableEntity
{
    // === Azure Table Storage Required Properties ===
    public string PartitionKey { get; set; }
    /// <summary>
    /// These key properties have no defaults, unlike TableEntityBase, so the caller or a table read
    /// must fill them.
    /// </summary>
    public string RowKey { get; set; }
    public System.DateTimeOffset? Timestamp { get; set; }
    public ETag ETag { get; set; }

    // === Configuration Fields ===
    public int BufferFlushIntervalHours { get; set; }
    public int IdleBatchFlushMinutes { get; set; }
    public int MaPublicKeyLengthBytes { get; set; }
    public string TelemetryEndpoint { get; set; }
}

/// <summary>
/// Base class for table entities with JSON helpers.
/// The table name is taken from the TableName attribute of the entity type, or its type name.
/// </summary>
internal abstract class TableEntityBase<T> : ITableEntity, ITableEntityModel
{
    [JsonIgnore]
    public static string TableName
    {
        get
        {
            // Reflection runs on every read. Because inherit is true, an attribute on a base of T
            // also counts, and a type without the attribute falls back to its own Name.
            object[] attributes = typeof(T).GetCustomAttributes(typeof(TableNameAttribute), true);
            if (attributes.Length == 0)
            {
                return typeof(T).Name;
            }
            return ((TableNameAttribute)attributes.First()).Name;
        }
    }

    [JsonProperty("ProductName")]
    public string ProductName { get; set; } = "";
    [JsonProperty("ProductVersion")]
    public string ProductVersion { get; set; } = "";
    [JsonProperty(PropertyName = "PartitionKey")]
    public string PartitionKey { get; set; } = TableName;
    [JsonProperty(PropertyName = "RowKey")]
    public string RowKey { get; set; } = Guid.NewGuid().ToString();
    [JsonProperty(PropertyName = "Timestamp")]
    public DateTimeOffset? Timestamp { get; set; } = DateTimeOffset.UtcNow;
    [JsonProperty(PropertyName = "ETag")]
    public ETag ETag { get; set; } = ETag.All;
    [JsonProperty(PropertyName = "LicenseKey")]
    public string LicenseKey { get; set; } = "";

    protected TableEntityBase()
    {
    }

    public static T FromJson(string json)
    {
        return JsonConvert.DeserializeObject<T>(json);
    }

    public static List<T> ListFromJson(string json)
    {
        return JsonConvert.DeserializeObject<List<T>>(json);
    }

    /// <summary>
    /// Parses either a JSON array or a single JSON object into a list.
    /// Returns null when the text can be parsed as neither.
    /// </summary>
    public static List<T> FromJsonOrList(string json)
    {
        // A JSON array parses here. An object makes the list parse throw and falls through to the
        // single-item parse, and both attempts swallow every exception.
        try
        {
            return ListFromJson(json);
        }
        catch
        {
        }

        try
        {
            T item = FromJson(json);
            var items = new List<T>();
            // A parse that yields null gives an empty list rather than a list holding null.
            if (item != null)
            {
                items.Add(item);
            }
            return items;
        }
        catch
        {
        }

        // This is reached only when both parses throw, for example on malformed JSON.
        return null;
    }

    public string ToJson(bool indented = false)
    {
        // Serializes the runtime type, so fields added by derived records are included, while the
        // static TableName is not.
        return JsonConvert.SerializeObject(this, indented ? Formatting.Indented : Formatting.None);
    }

    public static string ListToJson(List<T> items, bool indented = false)
    {
        return JsonConvert.SerializeObject(items, indented ? Formatting.Indented : Formatting.None);
    }

    public override string ToString()
    {
        return ToJson(false);
    }
}

/// <summary>
/// API usage record for a single method call.
/// </summary>
[TableName("ApiUsageData")]
internal class ApiUsageData : TableEntityBase<ApiUsageData>, IApiUsageEntity, ITableEntity
{
    [JsonProperty(PropertyName = "MethodName")]
    public string MethodName { get; set; } = "";
    /// <summary>
    /// The default of 1 makes each record stand for a single call unless the count is raised.
    /// </summary>
    [JsonProperty(PropertyName = "Count")]
    public int Count { get; set; } = 1;
    [JsonProperty(PropertyName = "Parameters")]
    public Dictionary<string, object> Parameters { get; set; } = new();

    public ApiUsageData()
    {
    }

    public ApiUsageData(string licenseKey, string methodName, ProductInfo product)
    {
        // The partition becomes the current UTC time rendered with a StringTable format, which
        // groups usage records by that formatted value instead of by table name.
        PartitionKey = DateTime.UtcNow.ToString(StringTable.Get(7292));
        LicenseKey = licenseKey;
        MethodName = methodName;
        ProductName = product?.ProductName ?? "";
        ProductVersion = product != null
            ? new AssemblyName(product.Assembly.FullName ?? "").Version?.ToString() ?? ""
            : "";
    }

    public ApiUsageData(string licenseKey, string methodName, ProductInfo product, Dictionary<string, object> parameters)
        : this(licenseKey, methodName, product)
    {
        // A null dictionary is replaced with an empty one, so HasParameters returns false for it.
        Parameters = parameters ?? new Dictionary<string, object>();
    }

    public bool HasParameters()
    {
        // Parameters has a public setter and can be null after assignment or deserialization, so
        // both checks are needed.
        return Parameters != null && Parameters.Any();
    }
}

/// <summary>
/// Developer seat record with system hardware and OS information.
/// </summary>
[TableName("DevSeatData")]
internal class DevSeatData : TableEntityBase<DevSeatData>
{
    [JsonProperty(PropertyName = "DotnetVersion")]
    public string DotnetVersion { get; set; } = "";
    [JsonProperty(PropertyName = "OsArchitecture")]
    public string OsArchitecture { get; set; } = "";
    [JsonProperty(PropertyName = "ProcessorCount")]
    public int ProcessorCount { get; set; }
    [JsonProperty(PropertyName = "ProcessorArchitecture")]
    public string ProcessorArchitecture { get; set; } = "";
    [JsonProperty(PropertyName = "MachineId")]
    public string MachineId { get; set; } = "";
    [JsonProperty(PropertyName = "IpAddress")]
    public string IpAddress { get; set; } = "";
    [JsonProperty(PropertyName = "ProjectId")]
    public string ProjectId { get; set; } = "";
    [JsonProperty("OsInformation")]
    public string OsInformation { get; set; } = "";
    [JsonProperty("Location")]
    public string Location { get; set; } = "";
    [JsonProperty("TimeZone")]
    public string TimeZone { get; set; } = "";
    [JsonProperty("CustomData")]
    public string CustomData { get; set; } = "";

    public DevSeatData()
    {
    }

    public static DevSeatData Create(string licenseKey, ProductInfo product)
    {
        return Create(licenseKey, product, null);
    }

    /// <summary>
    /// Unlike the ApiUsageData constructor, this dereferences product, so it must not be null. A
    /// null location is stored as an empty string, and PartitionKey and RowKey keep the base
    /// defaults.
    /// </summary>
    public static DevSeatData Create(string licenseKey, ProductInfo product, string location)
    {
        return new DevSeatData
        {
            DotnetVersion = RuntimeInformation.FrameworkDescription ?? "",
            OsArchitecture = RuntimeInformation.OSArchitecture.ToString() ?? "",
            ProcessorCount = Environment.ProcessorCount,
            ProcessorArchitecture = RuntimeInformation.ProcessArchitecture.ToString() ?? "",
            MachineId = DeviceIdentity.GetMachineId(),
            LicenseKey = licenseKey,
            ProductName = product.ProductName,
            ProductVersion = new AssemblyName(product.Assembly.FullName).Version?.ToString() ?? "",
            OsInformation = GetOsInformation(),
            ProjectId = DeviceIdentity.GetProjectId(),
            Location = location ?? "",
            CustomData = DeviceIdentity.GetCustomData()
        };
    }

    /// <summary>
    /// Indented output here, whereas the base ToString gives compact JSON.
    /// </summary>
    public override string ToString()
    {
        return JsonConvert.SerializeObject(this, Formatting.Indented);
    }

    private static string GetOsInformation()
    {
        // When detection returns null, the runtime's own OS version string is used instead.
        OsVersionInfo info = OsVersionInfo.Detect();
        if (info == null)
        {
            return Environment.OSVersion.ToString();
        }

        // A build value selects the three-placeholder format; without one, the two-placeholder
        // format omits it.
        if (!string.IsNullOrEmpty(info.Build))
        {
            return string.Format(StringTable.Get(7279), info.Name, info.Version, info.Build);
        }

        return string.Format(StringTable.Get(7240), info.Name, info.Version);
    }
}

/// <summary>
/// Machine information helper for creating telemetry metadata.
/// </summary>
[TableName("MachineInformation")]
internal class MachineInformation 
{
    [JsonProperty("MachineName")]
    public string MachineName { get; set; }
    [JsonProperty("OSVersion")]
    public string OSVersion { get; set; }
    
    /// <summary>
    /// Not a table entity despite its attribute; machine name and OS version are captured once,
    /// when the object is constructed.
    /// </summary>
    public MachineInformation()
    {
        MachineName = Environment.MachineName;
        OSVersion = Environment.OSVersion.ToString();
    }
    
    public override string ToString()
    {
        return JsonConvert.SerializeObject(this, Formatting.Indented);
    }
}

/// <summary>
/// Batch of telemetry events stored as JSON.
/// </summary>
[TableName("TelemetryData")]
internal class TelemetryData : TableEntityBase<TelemetryData>
{
    [JsonProperty(PropertyName = "MachineId")]
    public string MachineId { get; set; } = string.Empty;
    [JsonProperty(PropertyName = "BatchTimestamp")]
    public DateTime BatchTimestamp { get; set; }
    [JsonProperty(PropertyName = "EventsJson")]
    public string EventsJson { get; set; } = string.Empty;
    [JsonProperty(PropertyName = "EventCount")]
    public int EventCount { get; set; }

    public TelemetryData()
    {
    }

    public TelemetryData(string machineId, DateTime batchTimestamp, string eventsJson, int eventCount, string productVersion)
    {
        // The partition comes from the batch's own timestamp rather than the current time, so a
        // batch's partition follows when its events were gathered. ProductName keeps its empty
        // default.
        PartitionKey = batchTimestamp.ToString(StringTable.Get(7196));
        MachineId = machineId;
        BatchTimestamp = batchTimestamp;
        EventsJson = eventsJson;
        EventCount = eventCount;
        ProductVersion = productVersion;
    }
}
