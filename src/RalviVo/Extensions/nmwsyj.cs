/*
 * Caches a trial expiration date per machine, keyed by machine id. It uses the same stored-value
 * check as the other nmwsxy subclasses. The copying constructor takes the machine id from an
 * existing record, sets the license key and date, and then stores xtjnfx in cseumx.
 */
using System;
using Newtonsoft.Json;

namespace RalviVo.Extensions
{
    [nmwsxz("TrialStatusCache")]
    [nmwsya(true)]

    internal class nmwsyj : nmwsxy<nmwsyj>
    {
        private string machineId;

        private DateTime? trialExpirationDate;

        [JsonProperty("MachineId")]
        public string pkpgdt
        {
            get => this.machineId;
            set => this.machineId = value;
        }

        [JsonProperty("TrialExpirationDate")]
        public DateTime? pkpgdu
        {
            get => this.trialExpirationDate;
            set => this.trialExpirationDate = value;
        }

        public override string usnjga
        {
            get
            {
                var value = this.pkpgdt;

                // A missing machine id maps to an empty key instead of null.
                return value ?? "";
            }
        }

        public nmwsyj()
        {
        }

        public nmwsyj(nmwsyj source, string licenseKey, DateTime expirationDate)
        {
            // A null source throws NullReferenceException here.
            this.pkpgdt = source.pkpgdt;
            this.cseumu = licenseKey;
            this.pkpgdu = new DateTime?(expirationDate);
            this.cseumx = this.xtjnfx();
        }

        [JsonIgnore]
        public override bool usnjfz
        {
            get
            {
                // Requires a license key, an expiration date and a stored value that matches a
                // fresh xtjnfx, which reads the key, machine id, date and cseumw.
                if (string.IsNullOrEmpty(this.cseumu) == false)
                {
                    DateTime? dateTime = this.pkpgdu;
                    if (dateTime == null == false)
                    {
                        if (string.IsNullOrEmpty(this.cseumx) == false)
                        {
                            return this.cseumx == xtjnfx();
                        }
                    }
                }

                return false;
            }
        }

        public override string xtjnfx()
        {
            string text = string.Format(nmwsyk.ttjrlk(4183), this.cseumu, this.pkpgdt, this.pkpgdu, this.cseumw);
            return nmwswn.fcvanm(text);
        }
    }
}
