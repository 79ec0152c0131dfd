/*
 * Azure Table entity for one API usage record: license key, product and method name, call count
 * and a parameter dictionary, under a partition key the caller must set.
 */
using System;
using System.Collections.Generic;
using Azure;
using Azure.Data.Tables;
namespace RalviVo.Extensions;

/// <summary>
/// Azure Table entity for API usage events.
/// </summary>
internal class ApiUsageEvents : IApiUsageEntity, ITableEntity
{
    public string PartitionKey { get; set; }
    /// <summary>
    /// Each instance gets a fresh GUID, so records in one partition get distinct row keys.
    /// </summary>
    public string RowKey { get; set; } = Guid.NewGuid().ToString();
    public DateTimeOffset? Timestamp { get; set; }
    public ETag ETag { get; set; }
    public string LicenseKey { get; set; }
    public string ProductName { get; set; }
    public string MethodName { get; set; }
    public int Count { get; set; }
    public Dictionary<string, object> Parameters { get; set; } = new();
}
