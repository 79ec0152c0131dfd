/*
 * Holds a list of nmwsxr usage entries with two identifying strings, and verifies them against a
 * stored value in cseumx. The constructor fills the fields and then stores the result of xtjnfx.
 * usnjfz later rebuilds that value and compares it. xtjnfx concatenates every entry's xelrde and
 * xelrdf, then cseumt, cseumu, cseumv and cseumw, and passes the text to nmwswn.fcvanm.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace RalviVo.Extensions
{
    [nmwsxz("ApiUsage")]
    [nmwsya(true)]

    internal class ApiUsageReport : nmwsxy<ApiUsageReport>
    {
        private List<nmwsxr> apiUsageDataList;

        [JsonProperty("ApiUsageDataList")]
        public List<nmwsxr> ApiUsageDataList
        {
            get => this.apiUsageDataList;
            set => this.apiUsageDataList = value;
        }

        /// <summary>
        /// The parameterless constructor keeps this initializer's key. The other constructor
        /// replaces it with a key from a different format string, because field initializers run
        /// before the constructor body.
        /// </summary>
        private string storageKey = DateTime.Now.ToString(nmwsyk.ttjrlk(10661));

        public ApiUsageReport()
        {
        }

        public ApiUsageReport(string licenseKey, string hardwareMachineId, 
            List<nmwsxr> apiUsageDataList)
        {
            this.storageKey = DateTime.Now.ToString(nmwsyk.ttjrlk(10645));
            this.cseumt = licenseKey;
            this.cseumu = hardwareMachineId;
            this.ApiUsageDataList = apiUsageDataList;
            // Must stay last, since xtjnfx reads every field assigned above it.
            this.cseumx = this.xtjnfx();
        }

        [JsonIgnore]
        public override bool usnjfz
        {
            get
            {
                // A record reports valid only when both strings are non-empty, the list has at
                // least one entry, cseumx is set and it equals a fresh xtjnfx result; an empty
                // list always yields false.
                if (string.IsNullOrEmpty(this.cseumt) == false && string.IsNullOrEmpty(this.cseumu) == false)
                {
                    List<nmwsxr> list = this.ApiUsageDataList;
                    if (list == null == false && list.Count > 0 && this.cseumx == null == false)
                    {
                        return this.cseumx == xtjnfx();
                    }
                }
                return false;
            }
        }

        [JsonIgnore]
        public override string usnjga
        {
            get
            {
                return this.storageKey;
            }
            set
            {
                this.storageKey = value;
            }
        }

        public override string xtjnfx()
        {
            StringBuilder stringBuilder = new StringBuilder();
            // A null list contributes nothing, so only the four trailing fields feed the result.
            if (this.ApiUsageDataList == null == false)
            {
                foreach (nmwsxr usage in this.ApiUsageDataList)
                {
                    stringBuilder.Append(usage.xelrde);
                    stringBuilder.Append(usage.xelrdf);
                }
            }
            // Reordering or adding appended values changes the result, so every previously stored
            // cseumx would stop matching.
            stringBuilder.Append(this.cseumt);
            stringBuilder.Append(this.cseumu);
            stringBuilder.Append(this.cseumv);
            stringBuilder.Append(this.cseumw);
            string text = stringBuilder.ToString();
            return nmwswn.fcvanm(text);
        }
    }
}
