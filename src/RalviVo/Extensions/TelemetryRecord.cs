/*
 * Stores a batch of nmwsxv events together with a machine id and product version, and checks them
 * with the same stored-value pattern as the other nmwsxy subclasses. The constructor sets cseumv
 * to seven days from now and stores xtjnfx in cseumx; usnjfz recomputes and compares it. Each
 * instance gets its own storage key from the local time plus part of a new GUID. LoadStoredRecords
 * reads every stored record through the base class and then deletes matching files in a directory
 * whose creation time is more than seven days in the past, ignoring any I/O failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace RalviVo.Extensions
{
    [nmwsxz("Telemetry")]
    [nmwsya(false)]
    internal class TelemetryRecord : nmwsxy<TelemetryRecord>
    {
        private List<nmwsxv> telemetryEvents;

        private string machineId;

        private string productVersion;

        [JsonProperty("TelemetryEvents")]
        public List<nmwsxv> TelemetryEvents
        {
            get => this.telemetryEvents;
            set => this.telemetryEvents = value;
        }

        [JsonProperty("MachineId")]
        public string MachineId
        {
            get => this.machineId;
            set => this.machineId = value;
        }

        [JsonProperty("ProductVersion")]
        public string ProductVersion
        {
            get => this.productVersion;
            set => this.productVersion = value;
        }

        [JsonIgnore]
        public override bool usnjfz
        {
            get
            {
                List<nmwsxv> list = this.TelemetryEvents;
                if (list == null == false && list.Count > 0 && this.cseumx == null == false)
                {
                    return this.cseumx == xtjnfx();
                }

                return false;
            }
        }

        [JsonIgnore]
        public override string usnjga
        {
            get => this.storageKey;
            set => this.storageKey = value;
        }

        /// <summary>
        /// Runs once per instance, including instances created by deserialization, so two records
        /// made in the same instant still differ by their GUID fragment.
        /// </summary>
        private string storageKey = CreateStorageKey();

        private static string CreateStorageKey()
        {
            DateTime now = DateTime.Now;
            Guid guid = Guid.NewGuid();
            // Every Guid.ToString format gives at least 32 characters, so taking the first 8
            // cannot fail.
            string text = guid.ToString(nmwsyk.ttjrlk(10596)).Substring(0, 8);
            return string.Format(nmwsyk.ttjrlk(10598), now, text);
        }

        public override string xtjnfx()
        {
            var stringBuilder = new System.Text.StringBuilder();
            if (this.TelemetryEvents != null)
            {
                foreach (nmwsxv telemetryEvent in this.TelemetryEvents)
                {
                    stringBuilder.Append(telemetryEvent.ejaghl);
                    stringBuilder.Append(telemetryEvent.ejaghm);
                    // Ticks are used instead of a formatted date, so the text does not depend on
                    // culture or date format.
                    stringBuilder.Append(telemetryEvent.ejagho.Ticks);
                    if (telemetryEvent.ejaghn != null)
                    {
                        // Sorting the property pairs by key makes the result independent of the
                        // dictionary's enumeration order. For example, {b:2, a:1} and {a:1, b:2}
                        // both append "a1b2".
                        foreach (KeyValuePair<string, object> keyValuePair in from pair in telemetryEvent.ejaghn
                                                                              orderby pair.Key
                                                                              select pair)
                        {
                            stringBuilder.Append(keyValuePair.Key);
                            object value = keyValuePair.Value;
                            // A null value appends nothing, so a null value and an empty-string
                            // value produce the same text.
                            stringBuilder.Append(value?.ToString());
                        }
                    }
                }
            }

            // Unlike ApiUsageReport, usnjfz here does not require cseumt or cseumu to be
            // non-empty. They only feed this value.
            stringBuilder.Append(this.MachineId);
            stringBuilder.Append(this.ProductVersion);
            stringBuilder.Append(this.cseumt);
            stringBuilder.Append(this.cseumu);
            stringBuilder.Append(this.cseumv);
            stringBuilder.Append(this.cseumw);
            string text = stringBuilder.ToString();
            return nmwswn.fcvanm(text);
        }

        public TelemetryRecord()
        {
        }

        public TelemetryRecord(List<nmwsxv> telemetry, string machineId, string productVersion)
        {
            this.TelemetryEvents = telemetry;
            this.MachineId = machineId;
            this.ProductVersion = productVersion;
            this.cseumu = nmwsyk.ttjrlk(10562);
            // Gives the record a seven-day window measured from creation in UTC, which matches the
            // age limit used by DeleteOldTelemetryFiles.
            this.cseumv = new DateTime?(DateTime.UtcNow.AddDays(7.0));
            this.cseumx = this.xtjnfx();
        }

        public static List<TelemetryRecord> LoadStoredRecords()
        {
            // Loading happens before deletion, so files past the age limit are still returned in
            // this call and are gone only from the next load.
            List<TelemetryRecord> list = nmwsxy<TelemetryRecord>.fsxnww();
            DeleteOldTelemetryFiles();
            return list;
        }

        private static void DeleteOldTelemetryFiles()
        {
            try
            {
                // A missing directory ends the cleanup silently, with nothing to delete.
                string directory = nmwswu.nnxvjf(nmwsyk.ttjrlk(10536));
                if (!Directory.Exists(directory))
                {
                    return;
                }

                string[] files = Directory.GetFiles(directory);
                List<string> list = (from file in files
                                     where file.EndsWith(nmwsyk.ttjrlk(4199))
                                     select file).ToList<string>();

                // The inner try lets a file that cannot be read or deleted be skipped without
                // stopping the rest. The outer try also swallows errors from listing the
                // directory.
                foreach (string text in list)
                {
                    try
                    {
                        FileInfo fileInfo = new FileInfo(text);
                        // Removes files created more than seven days ago, both times in UTC.
                        if (fileInfo.CreationTimeUtc < DateTime.UtcNow.AddDays(-7.0))
                        {
                            File.Delete(text);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }
    }
}
