/*
 * Holds a machine id, a license key and a project id for JSON exchange, and ToString returns them
 * as compact JSON.
 */
using Newtonsoft.Json;

namespace RalviVo.Extensions
{
    internal class MachineLicenseData:nmwswo
    {
        [JsonProperty("MachineId")]
        public string MachineId { get; set; }

        [JsonProperty("LicenseKey")]
        public string LicenseKey { get; set; }

        [JsonProperty("ProjectId")]
        public string ProjectId {
            get => projectId;
            set => projectId = value;
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
        /// <summary>
        /// ProjectId starts as an empty string rather than null, so a fresh instance serializes it
        /// as "".
        /// </summary>
        private string projectId = "";
    }
}
