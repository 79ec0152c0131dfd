/*
 * Stores the result of a device check as a table entity keyed by machine id and project id. The
 * full constructor copies identity from a DeviceInfo, stores one of two string-table values as the
 * response, and seals the record with a hash. IsExpired decides whether a stored record should be
 * refreshed, while IsValid accepts only an unaltered record whose response is the success value.
 * FetchFor builds a lookup key from the device's machine and project ids.
 */
using System;
using Azure.Data.Tables;
using Newtonsoft.Json;
namespace RalviVo.Extensions
{
    [TableName("DevStatus")]
    [PartitionKeyAttr(false)]
    internal class DeviceStatus : TableEntityBase<DeviceStatus>
    {
        /// <summary>
        /// Failure records stay current for one day (86400 seconds) after their Timestamp.
        /// </summary>
        private static readonly int ExpirySeconds = 86400;
        public static readonly string SuccessResponse = StringTable.Get(8984);
        public static readonly string FailureResponse = StringTable.Get(8965);
        private string machineId;
        private string projectId;
        private string location;
        private string response;
        [JsonProperty("MachineId")]
        public string MachineId
        {
            get
            {
                return this.machineId;
            }
            set
            {
                this.machineId = value;
            }
        }
        [JsonProperty("ProjectId")]
        public string ProjectId
        {
            get
            {
                return this.projectId;
            }
            set
            {
                this.projectId = value;
            }
        }
        [JsonProperty("Location")]
        public string Location
        {
            get
            {
                return this.location;
            }
            set
            {
                this.location = value;
            }
        }
        [JsonProperty("Response")]
        public string Response
        {
            get
            {
                return this.response;
            }
            set
            {
                this.response = value;
            }
        }
        [JsonIgnore]
        public override string RowKey {
            get
            {
                // The row key joins the machine id and project id with a separator taken from the
                // string table.
                return this.MachineId + StringTable.Get(9062) + this.ProjectId;
            }
        }
        [JsonIgnore]
        public override bool IsExpired {
            get
            {
                if (!this.Timestamp.HasValue)
                    return true;
                // Any non-null response other than the failure value is checked here: the success
                // value expires only when IsOutdated is true, and any other value counts as
                // expired at once. Null and failure responses go on to the time check below.
                if (this.Response != null && this.Response != FailureResponse)
                    return this.Response != SuccessResponse || this.IsOutdated;
                DateTime? expiry;
                DateTime? timestamp = this.Timestamp;
                // Timestamp is known to have a value at this point; a failure stored with
                // Timestamp T counts as expired once UtcNow is later than T plus one day.
                expiry = !timestamp.HasValue ? null : new DateTime?(timestamp.GetValueOrDefault().AddSeconds(ExpirySeconds));
                DateTime now = DateTime.UtcNow;
                if (expiry == null)
                    return false;
                return expiry < now;
            }
        }
        [JsonIgnore]
        public override bool IsValid {
            get
            {
                // Because Response must equal SuccessResponse, a failure record is never valid,
                // even when its hash matches.
                if (!(!string.IsNullOrEmpty(this.LicenseKey) && !string.IsNullOrEmpty(this.Response) && !string.IsNullOrEmpty(this.ProductName) && this.RequestTime != null && !string.IsNullOrEmpty(this.Hash) && this.Hash == this.ComputeHash() && this.Response == SuccessResponse))
                    return false;
                return true;
            }
        }
        public DeviceStatus()
        {
        }
        public DeviceStatus(DeviceInfo device, bool succeeded, string productName, System.DateTime requestTime, string location = null)
        {
            this.LicenseKey = device.LicenseKey;
            this.MachineId = device.MachineId;
            this.ProjectId = device.ProjectId;
            // An explicit location argument takes precedence; a null argument falls back to the
            // device's own location.
            this.Location = location ?? device.Location;
            this.Response = succeeded ? SuccessResponse : FailureResponse;
            this.ProductName = productName;
            this.RequestTime = requestTime;
            this.Hash = this.ComputeHash();
        }
        public override string ComputeHash()
        {
            string hash;
            string content;
            // Location is not part of the hashed content, so changing it does not affect IsValid.
            content = string.Format(StringTable.Get(9056), this.LicenseKey, this.Response, this.ProductName, this.MachineId, this.ProjectId, this.RequestTime, this.Timestamp);
            hash = Hasher.Hash(content);
            return hash;
        }
        internal static DeviceStatus FetchFor(string connection, DeviceInfo device)
        {
            return TableEntityBase<DeviceStatus>.Fetch(connection, device.MachineId + StringTable.Get(8990) + device.ProjectId);
        }
    }
}
