/*
 * Carries a license key's status, limits and flags as nullable fields, so a JSON reply can leave
 * any of them out. ToString serializes the object back to compact JSON.
 */
using Newtonsoft.Json;

namespace RalviVo.Extensions
{
    internal class LicenseStatusData : nmwswo
    {
        [JsonProperty("LicenseKey")]
        public string LicenseKey { get; set; }

        [JsonProperty("Status")]
        public nmwsxl? Status { get; set; }

        [JsonProperty("DevLimit")]
        public int? DevLimit { get; set; }

        [JsonProperty("LocationLimit")]
        public int? LocationLimit { get; set; }

        [JsonProperty("ProjectLimit")]
        public int? ProjectLimit { get; set; }

        [JsonProperty("UpgradeURL")]
        public string UpgradeUrl { get; set; }

        [JsonProperty("Whitelist")]
        public bool? Whitelist { get; set; }

        [JsonProperty("WhitelistReason")]
        public string WhitelistReason { get; set; }

        [JsonProperty("Overuse")]
        public bool? Overuse { get; set; }

        [JsonProperty("EmailSent")]
        public bool? EmailSent { get; set; }

        /// <summary>
        /// Default serializer settings keep nulls, so unset fields are written as JSON null rather
        /// than being dropped.
        /// </summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
