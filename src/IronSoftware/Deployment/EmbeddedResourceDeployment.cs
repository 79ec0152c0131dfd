using System;
using System.IO;
using RalviVo.Extensions;

namespace IronSoftware.Deployment
{
    /// <summary>
    /// Unpacks embedded resource assemblies into pre-defined location on target.
    /// </summary>
    class EmbeddedResourceDeployment : IDeployment
    {
        readonly string _assemblyName;
        /// <summary>
        /// Returns the path where the native library  has been unpacked to.
        /// </summary>
        public string ActualPath => Path;
        /// <summary>
        /// Gets the assembly where the deployment is embedded.
        /// </summary>
        public System.Reflection.Assembly Assembly { get; }
        /// <summary>
        /// Gets the deployment status.
        /// </summary>
        public bool IsDeployed { get; private set; }
        /// <summary>
        /// Name of the entity deployed.
        /// </summary>
        public string Name { get; }
        /// <summary>
        /// Path used for deployment.
        /// </summary>
        public string Path { get; private set; }

        public EmbeddedResourceDeployment(string path, System.Reflection.Assembly assembly, string name, string assemblyName)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Invalid embedded resource deployment path", nameof(path));
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Invalid embedded resource name", nameof(name));
            }
            if (string.IsNullOrWhiteSpace(assemblyName))
            {
                throw new ArgumentException("Invalid embedded resource assembly name", nameof(assemblyName));
            }
            // A null assembly throws ArgumentException, not ArgumentNullException.
            Assembly = assembly ?? throw new ArgumentException("Invalid embedded resource assembly", nameof(assembly));
            Name = name;
            _assemblyName = assemblyName;
            Path = path;
        }

        public void Cleanup()
        {
            
        }

        /// <summary>
        /// The resource name uses the target OS and architecture, not the folder, so every
        /// candidate path unpacks the same archive, for example "name.linux-x64.zip".
        /// </summary>
        public void Deploy()
        {
            if (string.IsNullOrWhiteSpace(Path))
            {
                throw new NullReferenceException("Invalid embedded resource deployment path");
            }

            // Creates the folder, including missing parents, before extraction; this succeeds if
            // it already exists.
            Directory.CreateDirectory(Path);

            string arch = RuntimeInfo.GetArchitecture();
            string os = RuntimeInfo.GetTargetOS();

            string resourceName  = $"{Name}.{os}-{arch}.zip";
            
            EmbeddedResources.Extract(resourceName, Assembly, Path);

            // Set only after extraction returns, so a failed extract leaves this false and keeps
            // the entry out of the cache lookups.
            IsDeployed = true;

            Logger.Log($"Successfully deployed embedded resource '{Name}' to '{Path}'", ConsoleColor.DarkYellow);
        }

        public override string ToString()
        {
            return $"Embedded resource ({Assembly.FullName}: {Name}) to path '{Path}'";
        }
    }
}
