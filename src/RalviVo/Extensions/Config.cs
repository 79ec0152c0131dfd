using System;
using System.Reflection;

namespace RalviVo.Extensions
{
    internal class Config
    {
        private readonly nmwsnf configReader;

        private readonly string globalConfigPath;

        private readonly nmwsne? globalConfigType;

        public Config()
        {
            configReader = new nmwsnc();
        }

        public Config(string globalConfigPath, nmwsne globalConfigType)
            : this()
        {
            this.globalConfigPath = globalConfigPath;
            this.globalConfigType = globalConfigType;
        }

        /// <summary>
        /// Gets the value from the application configuration, the global configuration or the environment variables
        /// </summary>
        /// <param name="key"></param>
        /// <param name="assembly"></param>
        /// <returns></returns>
        public string GetValue(string key, Assembly assembly)
        {
            // Sources are tried in order: app config with local files, then global file, then
            // environment; the first non-empty wins.
            if (!TryGetAppConfigValue(key, assembly, out var value) && !TryGetGlobalValue(key, out value) && !TryGetEnvironmentValue(key, out value))
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// Gets the value from the configuration files in the assembly's parent directory or its own directory
        /// </summary>
        /// <param name="key"></param>
        /// <param name="assembly"></param>
        /// <returns></returns>
        public string GetLocalFileValue(string key, Assembly assembly)
        {
            // Assumes the assembly has a file location with a parent directory; otherwise Parent
            // is null and this throws.
            var directoryInfo = new global::System.IO.DirectoryInfo(global::System.IO.Path.GetDirectoryName(assembly.Location));
            var parentDirectory = directoryInfo.Parent.FullName;
            string value = "";
            // The parent directory is searched before the assembly's own directory, so a parent
            // file overrides a local one.
            foreach (string fileName in nmwsnd.xhwowo)
            {
                if (TryReadFile(key, parentDirectory, fileName, out value))
                {
                    return value;
                }
            }

            foreach (string fileName in nmwsnd.xhwowo)
            {
                if (TryReadFile(key, directoryInfo.FullName, fileName, out value))
                {
                    return value;
                }
            }

            // Returns the last attempt's result, which is empty when no file gave a value.
            return value;
        }

        private bool TryReadFile(string key, string directory, string fileName, out string value)
        {
            value = "";
            if (global::System.IO.File.Exists(global::System.IO.Path.Combine(directory, fileName)))
            {
                value = configReader.lahbtg(key, global::System.IO.Path.Combine(directory, fileName), nmwsne.ilhxdy);
            }

            // Empty counts as not found, so an empty entry lets later files or sources supply the
            // value.
            return !string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Gets the value from the assembly's configuration, falling back to the local configuration files
        /// </summary>
        /// <param name="key"></param>
        /// <param name="assembly"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private bool TryGetAppConfigValue(string key, Assembly assembly, out string value)
        {
            value = configReader.lahbth(key, assembly);
            if (string.IsNullOrEmpty(value))
            {
                value = GetLocalFileValue(key, assembly);
            }

            return !string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Gets the value from the global configuration file
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private bool TryGetGlobalValue(string key, out string value)
        {
            value = "";
#pragma warning disable CA1416
            // Both path and type must be set, which only the two-argument constructor does.
            if (globalConfigPath != null && globalConfigType.HasValue)
            {
                value = configReader.lahbtg(key, globalConfigPath, globalConfigType.Value);
            }
#pragma warning restore CA1416
            return !string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Gets the value from the environment variables
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private bool TryGetEnvironmentValue(string key, out string value)
        {
            value = "";
            // Always true since value was just cleared, so the environment variable is always
            // read.
            if (string.IsNullOrWhiteSpace(value))
            {
                value = Environment.GetEnvironmentVariable(key);
            }

            return !string.IsNullOrEmpty(value);
        }
    }
}
