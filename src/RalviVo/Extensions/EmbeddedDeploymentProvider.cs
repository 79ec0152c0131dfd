using System;
using System.Collections.Generic;





namespace RalviVo.Extensions
{
    /// <summary>
    /// Handles binaries depending on RID from build (official build)
    /// </summary>
    class EmbeddedDeploymentProvider : IDeploymentProvider
    {
        readonly string _name;
        readonly string _assemblyName;

        /// <summary>
        /// Yields candidate extraction folders from most to least specific; the caller's order of
        /// attempts follows this order.
        /// </summary>
        public static IEnumerable<string> GetBinaryPaths(string basePath)
        {
            // Base path (select specific binary build to extract)
            string arch = RuntimeInfo.GetArchitecture();
            string target_os = RuntimeInfo.GetTargetOS();
            string base_path = System.IO.Path.Combine(basePath, EncryptedStrings.Get(22818), target_os + EncryptedStrings.Get(22774) + arch, EncryptedStrings.Get(22752));

            yield return base_path;//first return selected binary build

            // return all OS (if not specific binary build is presented within zip)
            OS os = RuntimeInfo.GetOS();
            // Skips the generic OS folder when it would duplicate the target OS folder already
            // yielded.
            if(os.Name != target_os) // don't go into this if we already have build for our target OS
            {
                base_path = System.IO.Path.Combine(basePath, EncryptedStrings.Get(22818), os.Name + EncryptedStrings.Get(22774) + arch, EncryptedStrings.Get(22752));
                yield return base_path;
            } 

            // return all extensions for given OS
            foreach(string osext in RuntimeInfo.GetExtensions(os))
            {
                base_path = System.IO.Path.Combine(basePath, EncryptedStrings.Get(22818), os.Name + EncryptedStrings.Get(22721) + osext + EncryptedStrings.Get(22774) + arch, EncryptedStrings.Get(22752));
                yield return base_path;
            }

            // The last candidate is the bare base folder, so extraction can always be attempted
            // somewhere.
            yield return basePath;//fallback base path, just extract contents to root deployment dir (issue 2343)
        }

        public EmbeddedDeploymentProvider(string name, string assemblyName)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException(EncryptedStrings.Get(22842) + name + EncryptedStrings.Get(22813), EncryptedStrings.Get(22760));
            }

            if (string.IsNullOrWhiteSpace(assemblyName))
            {
                throw new ArgumentException(EncryptedStrings.Get(22745) + assemblyName + EncryptedStrings.Get(22813), EncryptedStrings.Get(22760));
            }

            this._name = name;

            this._assemblyName = assemblyName;
        }

        /// <summary>
        /// Lazy: argument checks run only when enumeration begins, not at the call.
        /// </summary>
        public IEnumerable<IDeployment> GetDeployments(string basePath, System.Reflection.Assembly assembly)
        {
            if (string.IsNullOrWhiteSpace(basePath))
            {
                throw new ArgumentException(EncryptedStrings.Get(22723) + basePath + EncryptedStrings.Get(22698), EncryptedStrings.Get(22677));
            }

            if (assembly == null)
            {
                throw new ArgumentNullException(EncryptedStrings.Get(22668), EncryptedStrings.Get(22663));
            }

            IronSoftware.Logger.Log(EncryptedStrings.Get(22612) + RuntimeInfo.GetTargetOS() + EncryptedStrings.Get(22569) + RuntimeInfo.GetArchitecture(), System.ConsoleColor.DarkYellow);

            // One deployment is created per candidate path, each holding the same assembly and
            // names.
            string name = basePath;
            foreach (var binaryPath in GetBinaryPaths(name))
            {
                yield return new IronSoftware.Deployment.EmbeddedResourceDeployment(binaryPath, assembly, this._name, this._assemblyName);
            }
        }
    }
}
