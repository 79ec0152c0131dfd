/*
 * Caches a trial expiration date for a machine and product as a table entity keyed by machine id.
 * The copying constructor takes only the machine id from an existing record, sets the product and
 * new expiry date, and then computes the hash. IsValid requires a product, an expiry date and a
 * stored hash that matches a fresh computation, so editing any hashed field afterwards makes the
 * record invalid.
 */
using System;
using Azure.Data.Tables;
using Newtonsoft.Json;
namespace RalviVo.Extensions
{
    [TableName("TrialStatusCache")]
    [PartitionKeyAttr(true)]
    internal class TrialStatusCache : TableEntityBase<TrialStatusCache>
    {
        private string machineId;
        private DateTime? trialExpirationDate;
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
        [JsonProperty("TrialExpirationDate")]
        public DateTime? TrialExpirationDate
        {
            get
            {
                return this.trialExpirationDate;
            }
            set
            {
                this.trialExpirationDate = value;
            }
        }
        public override string RowKey {
            get
            {
                // A null machine id gives an empty row key.
                return this.MachineId ?? "";
            }
        }
        public TrialStatusCache()
        {
        }
        public TrialStatusCache(TrialStatusCache source, string productName, System.DateTime trialExpirationDate)
        {
            // Only MachineId is copied from source; its license key, hash and other fields are not
            // carried over.
            this.MachineId = source.MachineId;
            this.ProductName = productName;
            this.TrialExpirationDate = trialExpirationDate;
            this.Hash = this.ComputeHash();
        }
        [JsonIgnore]
        public override bool IsValid {
            get
            {
                // Unlike the other entities, no license key is required, and MachineId is not
                // checked although it is part of the hash.
                return !string.IsNullOrEmpty(this.ProductName) && this.TrialExpirationDate != null && !string.IsNullOrEmpty(this.Hash) && this.Hash == this.ComputeHash();
            }
        }
        public override string ComputeHash()
        {
            string hash;
            string content;
            // The hash covers product, machine id, expiry date and Timestamp, so changing any of
            // them after hashing makes IsValid false.
            content = string.Format(StringTable.Get(8961), this.ProductName, this.MachineId, this.TrialExpirationDate, this.Timestamp);
            hash = Hasher.Hash(content);
            return hash;
        }
    }
}
