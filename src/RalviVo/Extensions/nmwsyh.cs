/*
 * Caches a validity response per machine and project, so a check can be reused until it goes
 * stale. The constructor copies fields from an nmwsxs, maps isValid to one of two static marker
 * strings in unbequ, and stores xtjnfx in cseumx. usnjfz reports true only for an intact record
 * whose response is the valid marker. unbeqw decides whether the cached entry must be refreshed.
 * xpesyh loads a stored entry by a key built from the server's machine and project ids.
 */
using System;
using Newtonsoft.Json;

namespace RalviVo.Extensions
{
    [nmwsxz("DevStatus")]
    [nmwsya(false)]

    internal class nmwsyh : nmwsxy<nmwsyh>
    {
        /// <summary>
        /// One day, applied to cseumw in unbeqw.
        /// </summary>
        private static readonly int cacheLifetimeSeconds = 86400;

        public static readonly string tsjxbd;

        public static readonly string tsjxbe;

        private string machineId;

        private string projectId;

        private string location;

        private string response;

        [JsonProperty("MachineId")]
        public string unbeqr
        {
            get { return this.machineId; }
            set { this.machineId = value; }
        }

        [JsonProperty("ProjectId")]
        public string unbeqs
        {
            get { return this.projectId; }
            set { this.projectId = value; }
        }

        [JsonProperty("Location")]
        public string unbeqt
        {
            get { return this.location; }
            set { this.location = value; }
        }

        [JsonProperty("Response")]
        public string unbequ
        {
            get { return this.response; }
            set { this.response = value; }
        }

        [JsonIgnore]
        public override string usnjga
        {
            get
            {
                // The key joins machine id and project id, so each machine and project pair has
                // one cache entry.
                return this.unbeqr + nmwsyk.ttjrlk(10629) + this.unbeqs;
            }
        }

        [JsonIgnore]
        public override bool unbeqw
        {
            get
            {
                // Without a cseumw timestamp the entry always counts as needing refresh.
                DateTime? dateTime = this.cseumw;
                if (dateTime.HasValue)
                {
                    // For a response equal to the valid marker the result is cseunb. For any other
                    // non-null response that is not the invalid marker the result is true. A null
                    // or invalid-marker response falls through to the age check below.
                    if (unbequ != null && unbequ != tsjxbe)
                    {
                        return unbequ != tsjxbd || this.cseunb;
                    }
                    // Example: cseumw at 10:00 UTC gives true only once UtcNow is past 10:00 the
                    // next day.
                    dateTime = this.cseumw?.AddSeconds(cacheLifetimeSeconds);
                    DateTime utcNow = DateTime.UtcNow;
                    if (dateTime == null)
                    {
                        return false;
                    }
                    return dateTime.GetValueOrDefault() < utcNow;
                }
                return true;
            }
        }

        [JsonIgnore]
        public override bool usnjfz
        {
            get
            {
                // Every field that feeds xtjnfx must be present and match cseumx. Even then, an
                // entry holding the invalid marker reports false.
                if (string.IsNullOrEmpty(this.cseumt) == false)
                {
                    if (string.IsNullOrEmpty(unbequ) == false)
                    {
                        if (string.IsNullOrEmpty(this.cseumu) == false)
                        {
                            if (this.cseumv.HasValue)
                            {
                                if (string.IsNullOrEmpty(this.cseumx) == false)
                                {
                                    if (this.cseumx == this.xtjnfx())
                                    {
                                        return unbequ == tsjxbd;
                                    }
                                }
                            }
                        }
                    }
                }
                return false;
            }
        }

        public nmwsyh()
        {
        }

        public nmwsyh(
            nmwsxs apiServerBase,
            bool isValid, string message, DateTime OurUtcEpirationTime,
            string locationOverride = null )
        {
            this.cseumt = apiServerBase.xelrdd;
            this.unbeqr = apiServerBase.hofsgw;
            this.unbeqs = apiServerBase.hofsgy;
            this.unbeqt = locationOverride ?? apiServerBase.hofsha;
            // Only the two marker strings are written here, and they are the values that unbeqw
            // and usnjfz compare against.
            this.unbequ = (isValid ? tsjxbd : tsjxbe);
            this.cseumu = message;
            this.cseumv = OurUtcEpirationTime;
            // cseumw also feeds xtjnfx, so if it changes after this line, usnjfz returns false
            // until cseumx is recomputed.
            this.cseumx = this.xtjnfx();
        }

        public override string xtjnfx()
        {
            string text = string.Format(nmwsyk.ttjrlk(10631), this.cseumt, this.unbequ, this.cseumu, 
                this.unbeqr, this.unbeqs, this.cseumv, this.cseumw);
            return nmwswn.fcvanm(text);
        }

        internal static nmwsyh xpesyh(string licenseKey, nmwsxs apiServer) => nmwsxy<nmwsyh>.fsxnwx(licenseKey, apiServer.hofsgw + nmwsyk.ttjrlk(10605) + apiServer.hofsgy);

        static nmwsyh()
        {
            // Both markers come from the string table, so the first use of this class also loads
            // that table.
            nmwsyh.tsjxbe = nmwsyk.ttjrlk(10607);
            nmwsyh.tsjxbd = nmwsyk.ttjrlk(10595);
        }
    }
}
