/*
 * Looks up a named application setting by trying several configuration sources in a fixed order
 * until one yields a non-blank value. IronSettings.ReadAppSetting chains the attempts with
 * short-circuit OR, so each Read/Try method reports success only for a non-whitespace value and
 * the first success stops the search. The attempts cover ambient app settings, the ConfigTypes
 * file names, exe configuration at three user levels, the given assembly's configuration, and then
 * recursive scans for JSON and XML config files. JSON files are read through
 * Microsoft.Extensions.Configuration and XML files through XmlReader. Most failures are caught and
 * logged, so a missing setting ends in null, not an exception.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Microsoft.Extensions.Configuration;
using ConfigurationManager = System.Configuration.ConfigurationManager;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Stateless implementation of IronConfig: every method works only from its arguments and the
    /// process's configuration and files.
    /// </summary>
    internal class IronSettings : IronConfig
    {
        #region Public Methods
        /// <summary>
        /// Dispatches on the file format, so callers need not pick between GetValueJson and
        /// GetValueConfig; any other IronConfigTypes value gives an empty string, not null.
        /// </summary>
        public string GetValue(string setting, string filePath, IronConfigTypes type)
        {
            string value;

            switch (type)
            {
                case IronConfigTypes.Json:
                    {
                        value = GetValueJson(setting, filePath);
                        break;
                    }
                case IronConfigTypes.Config:
                    {
                        value = GetValueConfig(setting, filePath);
                        break;
                    }
                default:
                    {
                        value = "";
                        break;
                    }
            }

            return value;
        }

        /// <summary>
        /// Sources are tried in this order: ambient AppSettings, the ConfigTypes names read as
        /// JSON, exe config at the None, PerUserRoaming and PerUserRoamingAndLocal levels, the
        /// given assembly's own exe config, then recursive scans for *.json and then *.config
        /// files. Moving a step changes which value wins when several sources define the same key.
        /// </summary>
        public string ReadAppSetting(string setting, Assembly executingAssembly)
        {
            IronSoftware.Logger.Log("[IronConfig.ReadAppSetting] Looking for '_IRONAPP' setting='" + setting + "'...", ConsoleColor.White);

            bool success =
                ReadAmbientAppSetting(setting, out string settingValue)
                || ReadProjectAppSetting(setting, out settingValue)
                || ReadExecutingAssemblyUserLevelNoneAppSetting(setting, null, ConfigurationUserLevel.None, out settingValue)
                || ReadExecutingAssemblyUserLevelNoneAppSetting(setting, null, ConfigurationUserLevel.PerUserRoaming, out settingValue)
                || ReadExecutingAssemblyUserLevelNoneAppSetting(setting, null, ConfigurationUserLevel.PerUserRoamingAndLocal, out settingValue)
                || ReadExecutingAssemblyUserLevelNoneAppSetting(setting, executingAssembly, ConfigurationUserLevel.None, out settingValue)
                || TryExeConfigJson(setting, executingAssembly, out settingValue)
                || TryExeConfig(setting, executingAssembly, out settingValue);

            // A failed search returns null even when a step left an empty or whitespace value in
            // settingValue.
            return !success ? null : settingValue;
        }
        #endregion

        #region Non-public methods
        /// <summary>
        /// Reads the process-wide AppSettings, so it needs no path or assembly; an exception from
        /// the configuration system is logged and treated as "not found".
        /// </summary>
        private static bool ReadAmbientAppSetting(string setting, out string settingValue)
        {
            settingValue = null;
            try
            {
                settingValue = ConfigurationManager.AppSettings[setting];
                if (!string.IsNullOrWhiteSpace(settingValue)) return true;
            }
            catch (Exception ex)
            {
                IronSoftware.Logger.Log(
                    "[IronConfig.ReadAppSetting] FAIL: Exception looking for '_IRONEXT' setting='" + setting + "', message='" + ex.Message,
                    ConsoleColor.DarkYellow);
            }

            return !string.IsNullOrWhiteSpace(settingValue);
        }

        /// <summary>
        /// Used for two kinds of lookup: with a null assembly it opens the exe configuration for
        /// the given user level; with an assembly and level None it opens that assembly's own
        /// .config beside its Location.
        /// </summary>
        private bool ReadExecutingAssemblyUserLevelNoneAppSetting(string setting, Assembly executingAssembly, ConfigurationUserLevel configurationUserLevel, out string settingValue)
        {
            IronSoftware.Logger.Log("[WindowsIronConfigUserLevel.ReadExecutingAssemblyUserLevelNoneAppSetting] Looking for '_IRONAPP' setting='" + setting + "', assemblyLocation='" + (executingAssembly?.Location ?? "null") + "', configurationUserLevel=" + configurationUserLevel.ToString());

            settingValue = null;
            try
            {
                // The assembly path is used only for level None, because
                // OpenExeConfiguration(string) takes no user level; an assembly passed with
                // another level is ignored.
                System.Configuration.Configuration config = (executingAssembly != null && configurationUserLevel == ConfigurationUserLevel.None)
                    ? ConfigurationManager.OpenExeConfiguration(executingAssembly.Location)
                    : ConfigurationManager.OpenExeConfiguration(configurationUserLevel);

                if (config == null)
                {
                    return false;
                }

                AppSettingsSection appSettings = config?.AppSettings;
                if (appSettings == null)
                {
                    return false;
                }

                // SingleOrDefault throws if the section holds the same key twice; that exception
                // is caught below and logged, and the method then reports failure.
                settingValue = appSettings?.Settings?.OfType<KeyValueConfigurationElement>().SingleOrDefault(p => p.Key == setting)?.Value;
                if (!string.IsNullOrEmpty(settingValue)) return true;

                // GetValueConfig returns "" rather than null in most cases, so the AppSettings
                // fallback is reached only when a matching add element has no value attribute.
                settingValue = GetValueConfig(setting, config?.FilePath) ?? ConfigurationManager.AppSettings[setting];
            }
            catch (Exception ex)
            {
                IronSoftware.Logger.Log(
                    "[IronConfig.ReadAppSetting] FAIL: Exception looking for '_IRONAPP' setting='" + setting + "', message='" + ex.Message + "'",
                    ConsoleColor.DarkYellow);
            }

            return !string.IsNullOrWhiteSpace(settingValue);
        }

        /// <summary>
        /// Each ConfigTypes entry is passed to File.Exists as a literal path relative to the
        /// current directory, and any file that exists is parsed as JSON whatever its extension.
        /// </summary>
        private bool ReadProjectAppSetting(string setting, out string settingValue)
        {
            settingValue = null;
            foreach (string configPath in ConfigTypes.ConfigExts)
            {
                if (File.Exists(configPath))
                {
                    settingValue = GetValue(setting, configPath, IronConfigTypes.Json);
                    if (!string.IsNullOrWhiteSpace(settingValue)) return true;
                }
            }

            return !string.IsNullOrWhiteSpace(settingValue);
        }

        private bool TryExeConfig(string setting, Assembly executingAssembly, out string settingValue)
        {
            settingValue = "";
            try
            {
                List<string> configPaths = new List<string>();
                // GetExeConfigPaths throws if executingAssembly is null or a folder cannot be
                // enumerated; the catch below turns that into a logged failure.
                bool rc = GetExeConfigPaths(IronConfigTypes.Config, executingAssembly, out configPaths);
                if (!rc) return false;

                foreach (string configPath in configPaths)
                {
                    // Files are tried in enumeration order and the first non-blank value wins, so
                    // a matching key in a file found earlier hides the same key in later files.
                    settingValue = GetValueConfig(setting, configPath);
                    if (!string.IsNullOrWhiteSpace(settingValue)) return true;
                }

            }
            catch (Exception ex)
            {
                IronSoftware.Logger.Log(
                    "[IronConfig.ReadExecutingAssemblyExeConfig] FAIL: Exception looking for '_IRONEXT' setting='" + setting + "', message='" + ex.Message,
                    ConsoleColor.DarkYellow);
            }

            return !string.IsNullOrWhiteSpace(settingValue);
        }

        /// <summary>
        /// Same search as TryExeConfig but over *.json files read as JSON; ReadAppSetting runs it
        /// before the XML scan, so JSON values take precedence.
        /// </summary>
        private bool TryExeConfigJson(string setting, Assembly executingAssembly, out string settingValue)
        {
            settingValue = "";
            try
            {
                List<string> configPaths = new List<string>();
                bool rc = GetExeConfigPaths(IronConfigTypes.Json, executingAssembly, out configPaths);
                if (!rc) return false;

                foreach (string configPath in configPaths)
                {
                    settingValue = GetValueJson(setting, configPath);
                    if (!string.IsNullOrWhiteSpace(settingValue)) return true;
                }

            }
            catch (Exception ex)
            {
                IronSoftware.Logger.Log(
                    "[IronConfig.ReadExecutingAssemblyExeConfigJson] FAIL: Exception looking for '_IRONEXT' setting='" + setting + "', message='" + ex.Message,
                    ConsoleColor.DarkYellow);
            }

            return !string.IsNullOrWhiteSpace(settingValue);
        }

        /// <summary>
        /// Collects candidate files recursively under the assembly folder, the current directory
        /// and the AppDomain base directory. When those folders overlap, the same file appears more
        /// than once; duplicates only cost extra reads.
        /// </summary>
        private static bool GetExeConfigPaths(IronConfigTypes configType, Assembly executingAssembly, out List<string> configPaths)
        {
            configPaths = new List<string>();

            // GetExt already returns "*.json" or "*.config", so the pattern becomes "**.json",
            // which EnumerateFiles matches like "*.json".
            configPaths.AddRange(Directory.EnumerateFiles(Path.GetDirectoryName(executingAssembly.Location), "*" + ConfigTypes.ConfigExt.GetExt(configType), SearchOption.AllDirectories));

            configPaths.AddRange(Directory.EnumerateFiles(Directory.GetCurrentDirectory(), "*" + ConfigTypes.ConfigExt.GetExt(configType), SearchOption.AllDirectories));

            configPaths.AddRange(Directory.EnumerateFiles(AppDomain.CurrentDomain.BaseDirectory, "*" + ConfigTypes.ConfigExt.GetExt(configType), SearchOption.AllDirectories));

            // True only when at least one file was found; configPaths was assigned above, so the
            // null test always passes.
            return configPaths != null && configPaths.Count() > 0;
        }

        /// <summary>
        /// Builds a throwaway configuration from one JSON file; setting uses the
        /// Microsoft.Extensions.Configuration key syntax, where ':' separates nested sections. A
        /// missing file gives "", and a missing key gives null from GetValue&lt;string&gt;.
        /// </summary>
        private static string GetValueJson(string setting, string configPath)
        {
            string value = "";

            try
            {
                if (File.Exists(configPath))
                {
                    IConfigurationBuilder builder = new Microsoft.Extensions.Configuration.ConfigurationBuilder().AddJsonFile(configPath);
                    IConfigurationRoot configuration = builder.Build();
                    value = configuration.GetValue<string>(setting);
                }
            }
            catch (Exception ex)
            {
                // Parse errors are logged only in file logging mode, so console runs fail silently
                // with "".
                if (IronSoftware.Logger.LoggingMode == IronSoftware.Logger.LoggingModes.File)
                {
                    IronSoftware.Logger.Log("[IronConfig.GetValueJson] Exception getting setting='" + setting + "', configPath='" + configPath + "', ex.Message='" + ex.Message, ConsoleColor.White);
                }
            }

            return value;
        }

        /// <summary>
        /// Scans every element in the XML file for an "add" element whose key attribute equals
        /// setting, whatever section it sits in.
        /// </summary>
        private static string GetValueConfig(string setting, string configPath)
        {
            string value = "";
            if (string.IsNullOrWhiteSpace(configPath))
            {
                return value;
            }

            try
            {
                XmlReader configReader = XmlReader.Create(configPath);
                while (configReader.Read())
                {
                    if (configReader.Name.Equals("add"))
                    {
                        string keyAttributeValue = configReader.GetAttribute("key");

                        // The scan does not stop at a match, so when the key appears twice the
                        // last add element wins.
                        if (keyAttributeValue == setting)
                        {
                            // GetAttribute returns null when the matching element has no value
                            // attribute, so this method can return null.
                            value = configReader.GetAttribute("value");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (IronSoftware.Logger.LoggingMode == IronSoftware.Logger.LoggingModes.File)
                {
                    IronSoftware.Logger.Log("[IronConfig.GetValueConfig] Exception getting setting='" + setting + "', configPath='" + configPath + "', ex.Message='" + ex.Message, ConsoleColor.White);
                }
            }

            return value;
        }

        #endregion Non-public methods
    }

    /// <summary>
    /// Holds the file-name patterns and extensions used by IronSettings' file lookups.
    /// </summary>
    internal static class ConfigTypes
    {
        public static List<string> ConfigExts
        {
            get { return _configExts; }
        }

        /// <summary>
        /// ReadProjectAppSetting tests these as literal file names, while the recursive scans use
        /// GetExt instead of this list.
        /// </summary>
        private readonly static List<string> _configExts = new List<string> { "*.exe.config", "*.config", "appSettings.json", "*.json" };

        public static class ConfigExt
        {
            public const string Config = "config";
            public const string Json = "json";
            /// <summary>
            /// Maps a config type to a wildcard pattern, "*.json" or "*.config"; any other type
            /// gives null, which would make the callers' pattern "*".
            /// </summary>
            public static string GetExt(IronConfigTypes configType)
            {
                string ext;
                switch (configType)
                {
                    case IronConfigTypes.Json:
                        ext = $"*.{Json}";
                        break;
                    case IronConfigTypes.Config:
                        ext = $"*.{Config}";
                        break;
                    default:
                        ext = null;
                        break;
                }
                return ext;
            }
        }
    }

}
