using IronSoftware;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


namespace RalviVo.Extensions
{
    /// <summary>
    /// One usage event as serialized into a batch; every property starts non-null except where a
    /// caller assigns null.
    /// </summary>
    internal class TelemetryEvent
    {
        [JsonProperty("event_type")]
        public string EventType
        {
            get
            {
                return eventType;
            }
            set
            {
                eventType = value;
            }
        }

        [JsonProperty("product")]
        public string Product
        {
            get
            {
                return product;
            }
            set
            {
                product = value;
            }
        }

        [JsonProperty("properties")]
        public Dictionary<string, object> Properties
        {
            get
            {
                return properties;
            }
            set
            {
                properties = value;
            }
        }

        [JsonProperty("timestamp")]
        public DateTime Timestamp
        {
            get
            {
                return timestamp;
            }
            set
            {
                timestamp = value;
            }
        }

        /// <summary>
        /// Rough byte estimate, not the serialized length: 50 fixed, two per character of event
        /// type and product name, plus per property two per key character and a flat 20 for the
        /// value. Example: event type "open" (4), product "qr" (2) and one property "k" give 50 + 8
        /// + 4 + 22 = 84.
        /// </summary>
        [JsonIgnore]
        public int EstimatedSize
        {
            get
            {
                int size = 50 + (EventType?.Length ?? 0) * 2 + (Product?.Length ?? 0) * 2;
                if (Properties != null)
                {
                    foreach (var property in Properties)
                    {
                        // Property values are not measured, so large values are undercounted by
                        // the same flat 20.
                        size += (property.Key?.Length ?? 0) * 2 + 20;
                    }
                }
                return size;
            }
        }

        private string eventType = string.Empty;
        private string product = string.Empty;
        private Dictionary<string, object> properties = new Dictionary<string, object>();
        private DateTime timestamp = DateTime.UtcNow;
    }

    /// <summary>
    /// Group of events sent together with the version and machine they came from; the batch time is
    /// taken when the object is built, not when it is sent.
    /// </summary>
    internal class TelemetryBatch
    {
        private List<TelemetryEvent> events = new List<TelemetryEvent>();

        [JsonProperty("events")]
        public List<TelemetryEvent> Events
        {
            get { return events; }
            set { events = value; }
        }

        private DateTime batchTimestamp = DateTime.UtcNow;
        private string productVersion;
        private string machineId;

        [JsonProperty("product_version")]
        public string ProductVersion
        {
            get
            {
                return productVersion;
            }

            set
            {
                productVersion = value;
            }
        }

        [JsonProperty("machine_id")]
        public string MachineId
        {
            get
            {
                return machineId;
            }

            set
            {
                machineId = value;
            }
        }

        [JsonProperty("batch_timestamp")]
        public DateTime BatchTimestamp
        {
            get
            {
                return batchTimestamp;
            }

            set
            {
                batchTimestamp = value;
            }
        }
    }

    /// <summary>
    /// Marks a class with a product tag; nothing in these files reads it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    internal class ProductTagAttribute : Attribute
    {
        public string Tag
        {
            get { return tag; }
        }

        private readonly string tag;

        public ProductTagAttribute(string tag)
        {
            this.tag = tag;
        }
    }

    /// <summary>
    /// This is a naive implementation of a licensing system.
    /// Allows the license manager to save on respective locations
    /// on a each platform.
    /// 
    /// This supports multiple licenses being stored at once.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    internal abstract class LicenseBase<T> where T :   LicenseBase<T>
    {
        /// <summary>
        /// This is a string representing the licensee's key. If the license is free,
        /// then there is no need to set this.
        /// </summary>
        [JsonProperty("LicenseKey")]
        public string LicenseKey
        {
            get { return licenseKey; }
            set { licenseKey = value; }
        }
        private string licenseKey;

        /// <summary>
        /// This property is the license product, i.e
        /// SCHEDULE or REACH..
        /// </summary>
        [JsonProperty("ProductName")]
        public string ProductName
        {
            get { return productName; }
            set { productName = value; }
        }
        private string productName;

        /// <summary>
        /// Stores the expiration date for the given
        /// licensee.
        /// </summary>
        [JsonProperty("ExpirationDate")]
        public DateTime? ExpirationDate
        {
            get { return expirationDate; }
            set { expirationDate = value; }
        }
        private DateTime? expirationDate;

        /// <summary>
        /// If this date gets too old, this means that the license
        /// needs to be queried again to determine if the license
        /// is still active or not
        /// </summary>
        [JsonProperty("LastCheck")]
        public DateTime? LastCheck
        {
            get { return lastCheck; }
            set { lastCheck = value; }
        }
        private DateTime? lastCheck;

        /// <summary>
        /// Checksum, string based (JSON) representation of 'all' of the account storage. 
        /// If this changes at all without using the method, then the boolean is no longer usable as they will
        /// just remove the local file to go to a free library.
        /// </summary>
        [JsonProperty("Checksum")]
        public string Checksum
        {
            get { return checksum; }
            set { checksum = value; }
        }
        /// <summary>
        /// Decided by each license type; LoadAll and Load drop licenses for which this is false.
        /// </summary>
        [JsonIgnore]
        public abstract bool IsValid
        {
            get;
        }
        private string checksum;

        /// <summary>
        /// The file location this license was loaded from or last saved to.
        /// </summary>
        [JsonIgnore]
        public string FileLocation
        {
            get { return fileLocation; }
            private set { fileLocation = value; }
        }
        private string fileLocation;

        /// <summary>
        /// Returns the JSON representation of the Usage's values without
        /// the "sensitive" checksum value that is used to make sure that the stored 
        /// license has not been modified.
        /// </summary>
        /// <returns></returns>
        public abstract string GetJsonWithoutChecksum();

        /// <summary>
        /// Optional leading part of the file name used by Save and GetFilePath; empty means no
        /// leading part and no separator.
        /// </summary>
        [JsonIgnore]
        public virtual string FilePrefix
        {
            get { return filePrefix; }
            set { filePrefix = value; }
        }
        private string filePrefix = "";

        /// <summary>
        /// Returns true/false if this license is a license that is
        /// encrypted on the machine.
        /// </summary>
        [JsonIgnore]
        public static bool IsEncrypted
        {
            // Looked up by reflection on every access, and the attribute may come from a base
            // class; no attribute means plain text.
            get
            {
                var attributes = typeof(T).GetCustomAttributes(typeof(EncryptedLicenseAttribute), true);
                return attributes.Length > 0 && ((EncryptedLicenseAttribute)attributes.First()).IsEncrypted;
            }
        }

        /// <summary>
        /// This property gets the prefix that is used when
        /// saving/loading this type of license. For instances,
        /// this would return 'Schedule' or 'Reach'
        /// </summary>
        [JsonIgnore]
        public static string Prefix
        {
            // Without a LicensePrefixAttribute the type name with one fixed text removed is used,
            // so renaming the class changes the file names and hides licenses already on disk.
            get
            {
                var attributes = typeof(T).GetCustomAttributes(typeof(LicensePrefixAttribute), true);
                return attributes.Length == 0 ?
                        typeof(T).Name.Replace(nmwsyk.ttjrlk(8131), "") : ((LicensePrefixAttribute)attributes.First()).Prefix;
            }
        }

        /// <summary>
        /// True/False if the license is considered 'expired' based
        /// on the expiration date of the Usage
        /// </summary>
        [JsonIgnore]
        public bool IsExpired
        {
            // A license with no expiration date never expires. Both sides are compared as UTC, so
            // ExpirationDate must be stored in UTC.
            get { return ExpirationDate != null && ExpirationDate < DateTime.UtcNow; }
        }

        /// <summary>
        /// If this returns 'true', the license should be verified again.
        /// </summary>
        [JsonIgnore]
        public virtual bool NeedsRecheck
        {
            // A null LastCheck makes the comparison false, so a license never checked is not
            // reported as needing a recheck. Stale means older than one day.
            get { return LastCheck < DateTime.UtcNow.AddDays(-1); }
        }

        /// <summary>
        /// Returns only licenses of this type that load, have not expired and pass IsValid; a
        /// missing directory gives an empty list, never null.
        /// </summary>
        public static List<T> LoadAll()
        {
            string directory = GetLicenseDirectory();
            if (!Directory.Exists(directory))
            {
                Logger.Log(nmwsyk.ttjrlk(8096) + directory + nmwsyk.ttjrlk(8074), ConsoleColor.DarkYellow);

                return new List<T>();
            }

            var licenses = new List<T>();
            // Filtering by file name ending keeps other license types stored in the same directory
            // out of the result.
            var files = Directory.GetFiles(directory).Where(file => file.EndsWith(Prefix + nmwsyk.ttjrlk(6130) + LicenseKeyExtension)).ToList();
            foreach (var file in files)
            {
                var license = LoadFromFile(file);
                if (license != null && license.IsValid)
                {
                    licenses.Add(license);
                }
            }
            return licenses;
        }

        /**
         * Helper methods for saving and loading each license type
         **/

        /// <summary>
        /// Load a license for this type based on the filename and product name
        /// </summary>
        public static T Load(string name, string prefix = "")
        {
            string path = BuildFilePath(name, prefix);
            var license = LoadFromFile(path);
            if (license == null)
            {
                return null;
            }

            if (!license.IsValid)
            {
                Logger.Log(nmwsyk.ttjrlk(8061) + Prefix + nmwsyk.ttjrlk(8023), ConsoleColor.DarkYellow);

                return null;
            }
            return license;
        }

        /// <summary>
        /// If this license is 'marked' as a license that is
        /// encrypted when saved, then that encryption will
        /// be removed at this stage.
        ///
        /// </summary>
        public static T LoadFromFile(string path)
        {
            // Expired licenses are refused here, so every loader built on this one never returns
            // an expired license.
            if (!File.Exists(path))
            {
                Logger.Log(nmwsyk.ttjrlk(7994) + Prefix + nmwsyk.ttjrlk(7996), ConsoleColor.DarkYellow);

                return null;
            }

            string json = IsEncrypted ? ReadEncrypted(path) : ReadPlain(path);
            LicenseBase<T> license = Deserialize(json);
            if (license == null)
            {
                return null;
            }

            if (license.IsExpired)
            {
                Logger.Log(nmwsyk.ttjrlk(7994) + Prefix + nmwsyk.ttjrlk(7960), ConsoleColor.DarkYellow);

                return null;
            }

            // Set only after a successful load, so DeleteFile works on licenses that came from
            // disk or were saved.
            license.FileLocation = path;
            return license as T;
        }

        /// <summary>
        /// Saves the license to the location derived from its product name. If the product name is null or
        /// empty, then the save attempt is aborted, and appropriate warning is given.
        /// </summary>
        public void Save()
        {
            if (string.IsNullOrEmpty(ProductName))
            {
                Logger.Log(nmwsyk.ttjrlk(7874) + Prefix + nmwsyk.ttjrlk(7839), ConsoleColor.DarkYellow);
                return;
            }

            string path = BuildFilePath(ProductName, FilePrefix);
            SaveTo(path);
        }

        /// <summary>
        /// Saves the current license (which may be a 'free' Usage of no value), to the location specified at the 'path',
        /// which is a full file location.
        /// </summary>
        public void SaveTo(string path)
        {
            // Checked again here because SaveTo can be called directly with a path.
            if (string.IsNullOrEmpty(ProductName))
            {
                Logger.Log(nmwsyk.ttjrlk(7831) + Prefix + nmwsyk.ttjrlk(7772), ConsoleColor.DarkYellow);
                return;
            }

            // LastCheck must be set before the checksum is built, so the checksum covers the new
            // time; swapping these lines makes the saved checksum stale.
            LastCheck = DateTime.UtcNow;
            Checksum = GetJsonWithoutChecksum();

            string json = Serialize();
            if (string.IsNullOrEmpty(json))
            {
                Logger.Log(nmwsyk.ttjrlk(7747) + Prefix + nmwsyk.ttjrlk(7714), ConsoleColor.DarkYellow);
                return;
            }

            // Errors while writing are logged inside the writers and not rethrown, so FileLocation
            // is set even when the write failed.
            if (IsEncrypted)
            {
                WriteEncrypted(json, path);
                FileLocation = path;
                return;
            }
            WritePlain(json, path);
            FileLocation = path;
        }

        /// <summary>
        /// This method attempts to deserialize 'json', which is serialized JSON, into
        /// the 'T' type. If that fails, null is returned. otherwise, returns the deserialized 'T' type.
        /// </summary>
        public static T Deserialize(string json)
        {
            if (json == null)
            {
                Logger.Log(nmwsyk.ttjrlk(7687) + Prefix + nmwsyk.ttjrlk(6639), ConsoleColor.DarkYellow);
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception ex)
            {
                Logger.Log(nmwsyk.ttjrlk(7687) + Prefix + nmwsyk.ttjrlk(6602) + ex.Message + nmwsyk.ttjrlk(6567), ConsoleColor.DarkYellow);
                return null;
            }
        }

        /// <summary>
        /// Serializes this instance of the license to a JSON string
        ///
        /// Returns the JSON representation of the string.
        /// </summary>
        public string Serialize()
        {
            return JsonConvert.SerializeObject(this, Formatting.None);
        }

        /// <summary>
        /// Clears all of the license within the platform's storage.
        /// No argument since each license type is stored in the same 
        /// directory.
        /// </summary>
        public static void ClearAll()
        {
            string directory = GetLicenseDirectory();
            if (!Directory.Exists(directory))
            {
                Logger.Log(nmwsyk.ttjrlk(6553) + directory + nmwsyk.ttjrlk(6535), ConsoleColor.DarkYellow);
                return;
            }

            foreach (string file in Directory.GetFiles(directory))
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    Logger.Log(nmwsyk.ttjrlk(6504) + file + nmwsyk.ttjrlk(6472) + ex.Message + nmwsyk.ttjrlk(6445), ConsoleColor.DarkYellow);
                }
            }
        }

        /// <summary>
        /// This method deletes all instances of this license type, the file extented as shown by
        ///  the 'LicenseKeyExtension' variable.
        /// </summary>
        public static void DeleteAllOfType()
        {
            string directory = GetLicenseDirectory();
            if (!Directory.Exists(directory))
            {
                Logger.Log(nmwsyk.ttjrlk(6367) + directory + nmwsyk.ttjrlk(6342), ConsoleColor.DarkYellow);
                return;
            }

            foreach (string file in Directory.GetFiles(directory))
            {
                try
                {
                    if (File.Exists(file) && file.EndsWith(Prefix + nmwsyk.ttjrlk(6272) + LicenseKeyExtension))
                    {
                        File.Delete(file);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(nmwsyk.ttjrlk(7104) + file + nmwsyk.ttjrlk(7086) + ex.Message + nmwsyk.ttjrlk(7049), ConsoleColor.DarkYellow);
                }
            }
        }

        /// <summary>
        /// Deletes the license that corresponds to this name. In turn, this
        /// causes the program to move into the 'non-licensed' state.
        /// </summary>
        public static void Delete(string name, string prefix = "")
        {
            if (string.IsNullOrEmpty(name))
            {
                Logger.Log(nmwsyk.ttjrlk(7041) + Prefix + nmwsyk.ttjrlk(7004), ConsoleColor.DarkYellow);
                return;
            }

            string path = BuildFilePath(name, prefix);
            if (!File.Exists(path))
            {
                Logger.Log(nmwsyk.ttjrlk(6998) + path + nmwsyk.ttjrlk(6961), ConsoleColor.DarkYellow);
                return;
            }

            try
            {
                File.Delete(path);
            }
            catch (Exception ex)
            {
                Logger.Log(nmwsyk.ttjrlk(6942) + path + nmwsyk.ttjrlk(6871) + ex.Message + nmwsyk.ttjrlk(6835), ConsoleColor.DarkYellow);
            }
        }

        /// <summary>
        /// Deletes this usage instance from the file location that the object was created with
        ///
        /// </summary>
        public void DeleteFile()
        {
            if (string.IsNullOrEmpty(FileLocation))
            {
                Logger.Log(nmwsyk.ttjrlk(6830), ConsoleColor.DarkYellow);
                return;
            }

            if (!File.Exists(FileLocation))
            {
                Logger.Log(nmwsyk.ttjrlk(6799) + FileLocation + nmwsyk.ttjrlk(6760), ConsoleColor.DarkYellow);
                return;
            }

            try
            {
                File.Delete(FileLocation);
            }
            catch (Exception ex)
            {
                Logger.Log(nmwsyk.ttjrlk(6739) + FileLocation + nmwsyk.ttjrlk(6706) + ex.Message + nmwsyk.ttjrlk(6687), ConsoleColor.DarkYellow);
            }
        }

        private static string GetLicenseDirectory()
        {
            return nmwswu.nnxvjf(nmwsyk.ttjrlk(6675));
        }

        /// <summary>
        /// Shape: optional prefix and separator, then the name (a fixed text when null), separator,
        /// type Prefix, separator, extension. Load, Save and Delete all build names here, so any
        /// change here hides existing files.
        /// </summary>
        private static string GetFileName(string name, string prefix)
        {
            return (string.IsNullOrEmpty(prefix) ? "" : prefix + nmwsyk.ttjrlk(6661)) + (name ?? nmwsyk.ttjrlk(5620)) + nmwsyk.ttjrlk(6661) + Prefix + nmwsyk.ttjrlk(6661) + LicenseKeyExtension;
        }

        public string GetFilePath()
        {
            return BuildFilePath(ProductName, FilePrefix);
        }

        private static string BuildFilePath(string name, string prefix)
        {
            string directory = GetLicenseDirectory();
            string fileName = GetFileName(name, prefix);

            string path = Path.Combine(directory, fileName);
            return path;
        }

        /// <summary>
        /// This is how encrypted licenses are loaded: the file is read as bytes
        /// and decrypted into its JSON text.
        /// </summary>
        private static string ReadEncrypted(string path)
        {
            try
            {
                // Reads the whole file into one buffer in a single Read call; any exception is
                // logged and null returned, which Deserialize then turns into a warning.
                using (var stream = new FileStream(path, FileMode.Open))
                {
                    byte[] data = new byte[stream.Length];
                    stream.Read(data, 0, data.Length);
                    return nmwswu.nnxvjp(data);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(nmwsyk.ttjrlk(5606) + Prefix + nmwsyk.ttjrlk(5565) + ex.Message + nmwsyk.ttjrlk(5500), ConsoleColor.DarkYellow);
            }
            return null;
        }

        /// <summary>
        /// This is how 'unecrypted' licenses are loaded, since they do not need to modify the
        /// data in any way, and can simply read the file as is
        /// </summary>
        private static string ReadPlain(string path)
        {
            try
            {
                return System.IO.File.ReadAllText(path);
            }
            catch (Exception ex)
            {
                Logger.Log(nmwsyk.ttjrlk(5465) + Prefix + nmwsyk.ttjrlk(5448) + ex.Message + nmwsyk.ttjrlk(5420), ConsoleColor.DarkYellow);
            }
            return null;
        }

        /// <summary>
        /// This is how licenses are written to disk if the implementation requires
        /// encryption.
        /// </summary>
        private static void WriteEncrypted(string json, string path)
        {
            // Encoding runs outside the try, so an error there reaches the caller. FileMode.Create
            // replaces an existing file, and unlike WritePlain this does not create a missing
            // directory.
            var data = nmwswu.nnxvjn(json);
            try
            {
                using (var stream = new FileStream(path, FileMode.Create))
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(nmwsyk.ttjrlk(5397) + path + nmwsyk.ttjrlk(5357) + ex.Message + nmwsyk.ttjrlk(5291), ConsoleColor.DarkYellow);
            }
        }

        /// <summary>
        /// This method writes any license data that should not need to be encrypted in any way to disk.
        /// </summary>
        private void WritePlain(string json, string path)
        {
            try
            {
                // Creates the license directory on first save so WriteAllText does not fail on a
                // new machine.
                string directory = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory) && !System.IO.Directory.Exists(directory))
                {
                    System.IO.Directory.CreateDirectory(directory);
                }
                System.IO.File.WriteAllText(path, json);
            }
            catch (Exception ex)
            {
                Logger.Log(nmwsyk.ttjrlk(5286) + path + nmwsyk.ttjrlk(5244) + ex.Message + nmwsyk.ttjrlk(5196), ConsoleColor.DarkYellow);
            }
        }

        /// <summary>
        /// Shared by every T, since all license types live in one directory and differ only in the
        /// Prefix part of the name.
        /// </summary>
        public static readonly string LicenseKeyExtension = nmwsyk.ttjrlk(5171);
        public static readonly string AlternateKey = nmwsyk.ttjrlk(5166);
        public static readonly string DefaultKey = nmwsyk.ttjrlk(6137);
    }
}
