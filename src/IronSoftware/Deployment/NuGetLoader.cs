/*
 * Builds a lazy sequence of NuGet deployment candidates for one package, all sharing the same
 * runtime folder, version and assembly names. The candidates come in a fixed order: the plain
 * package ID, then the ID with the platform name appended, then extra macOS-only alternatives when
 * running on OSX. Nothing is downloaded here; each candidate does its own work only when its
 * Deploy is called.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace IronSoftware.Deployment
{
    class NuGetLoader : Loader
    {
        private readonly string id;
        private readonly string defaultVersion;
        private readonly string assemblyName;
        private readonly string originalAssemblyName;

        public NuGetLoader(string id, string defaultVersion, string assemblyName, string originalAssemblyName)
        {
            this.id = id;
            this.defaultVersion = defaultVersion;
            this.assemblyName = assemblyName;
            this.originalAssemblyName = originalAssemblyName;
        }

        public IEnumerable<IDeployment> LoadDeployments(string runtimeFolder, Assembly assembly)
        {
            // Because this method is an iterator, this check runs on the first MoveNext, not when
            // LoadDeployments is called.
            if (string.IsNullOrWhiteSpace(runtimeFolder))
            {
                throw new ArgumentException("Invalid runtime folder", nameof(runtimeFolder));
            }

            var platform = Helper.GetPlatformName();
            Logger.Log("Setting up NuGet deployment for package " + this.id, ConsoleColor.DarkYellow);

            // Primary deployment using the plain package ID
            yield return new NuGetDeployment(runtimeFolder, this.id, this.defaultVersion, this.assemblyName, this.originalAssemblyName);

            // Deployment using the platform-specific package ID
            Logger.Log("Setting up NuGet deployment for package " + this.id + "." + platform, ConsoleColor.DarkYellow);
            // The platform name is appended after a dot, so an ID of "Foo" and a platform of "X"
            // give "Foo.X".
            yield return new NuGetDeployment(runtimeFolder, this.id + "." + platform, this.defaultVersion, this.assemblyName, this.originalAssemblyName);

            // Additional fallback deployments for macOS compatibility
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
            {
                var alternativePackageIds = this.GetMacOSAlternativePackageIds(this.id, platform);
                
                foreach (var altId in alternativePackageIds)
                {
                    Logger.Log("Adding fallback deployment for alternative package ID " + altId, ConsoleColor.DarkYellow);
                    yield return new NuGetDeployment(runtimeFolder, altId, this.defaultVersion, this.assemblyName, this.originalAssemblyName);
                }
            }
        }

        /// <summary>
        /// Generate macOS-specific alternative package IDs for cross-platform compatibility
        /// </summary>
        private IEnumerable<string> GetMacOSAlternativePackageIds(string packageId, string platform)
        {
            // The HashSet drops duplicate IDs. It does not promise insertion order, so the
            // fallbacks may be yielded in a different order from the Add calls.
            var alternatives = new HashSet<string>();
            var platformNames = new[] { "MacOs" };

            // Handle known macOS package name variations
            foreach (var platformName in platformNames)
            {
                // The ordinal comparison is case-sensitive, so a platform of "MacOS" still adds
                // "Foo.Native.MacOs".
                if (!string.Equals(platformName, platform, StringComparison.Ordinal))
                {
                    alternatives.Add(packageId + ".Native." + platformName);
                }
            }

            var arch = Helper.GetArch();
            // This is an exact, case-sensitive match against the string Helper.GetArch returns.
            if (arch == "arm64")
            {
                alternatives.Add(packageId + ".MacOS.Arm64");
            }

            // For example, "Lib.MacOS" gives the base ID "Lib" and adds "Lib.Native.MacOs".
            // Replace removes every ".MacOS", and ".macOS" does not match.
            if (packageId.Contains(".MacOS"))
            {
                var baseId = packageId.Replace(".MacOS", "");
                foreach (var platformName in platformNames)
                {
                    alternatives.Add(baseId + ".Native." + platformName);
                }
            }

            return alternatives;
        }
    }
}
