/*
 * Records API usage counts for a license key and product as a table entity, sealed with a hash so
 * a stored record can later be checked for changes. The three-argument constructor sets the row
 * key, copies the license, product and usage list, and only then computes the hash. IsValid
 * recomputes the hash from the current field values and compares it with the stored one, so
 * editing any hashed field afterwards makes the record invalid until Hash is recomputed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Azure.Data.Tables;
using Newtonsoft.Json;
namespace RalviVo.Extensions
{
    [TableName("ApiUsage")]
    [PartitionKeyAttr(true)]
    internal class ApiUsageLog : TableEntityBase<ApiUsageLog>
    {
        [JsonIgnore]
        public override bool IsValid
        {
            get
            {
                // Valid only with a non-empty key and product, at least one usage entry, and a
                // stored hash equal to a fresh ComputeHash; an empty usage list fails even if the
                // hash matches.
                return !string.IsNullOrEmpty(this.LicenseKey) && !string.IsNullOrEmpty(this.ProductName) && this.usageData != null && this.usageData.Count > 0 && this.Hash != null && this.Hash == this.ComputeHash();
            }
        }
        public override string ComputeHash()
        {
            System.Text.StringBuilder builder;
            builder = new System.Text.StringBuilder();
            if (this.usageData != null)
            {
                // Entries are appended in list order with no separator, so reordering the same
                // entries yields a different hash.
                foreach (ApiUsageData item in this.usageData)
                {
                    builder.Append(item.ApiName);
                    builder.Append(item.UsageCount);
                }
            }
            builder.Append(this.LicenseKey);
            builder.Append(this.ProductName);
            builder.Append(this.RequestTime);
            builder.Append(this.Timestamp);
            return Hasher.Hash(builder.ToString());
        }
        /// <summary>
        /// Instances made with the parameterless constructor get a row key from the current local
        /// time; the three-argument constructor replaces it using another string-table format.
        /// </summary>
        private string rowKey = DateTime.Now.ToString(StringTable.Get(9030));
        [JsonProperty("ApiUsageDataList")]
        public List<ApiUsageData> UsageData {
            get
            {
                return this.usageData;
            }
            set
            {
                this.usageData = value;
            }
        }
        private List<ApiUsageData> usageData;
        [JsonIgnore]
        public override string RowKey {
            get
            {
                return this.rowKey;
            }
            set
            {
                this.rowKey = value;
            }
        }
        public ApiUsageLog()
        {
        }
        public ApiUsageLog(string licenseKey, string productName, List<ApiUsageData> usageData)
        {
            this.rowKey = DateTime.Now.ToString(StringTable.Get(9078));
            this.LicenseKey = licenseKey;
            this.ProductName = productName;
            this.usageData = usageData;
            // The hash is computed last, after every field it covers has been assigned.
            this.Hash = this.ComputeHash();
        }
    }
}
