/*
 * Finds one usable deployment of a native library from an ordered list of candidates, and loads
 * it. Deploy builds candidates from the root directory and from embedded resources, and also from
 * a runtime source when download is requested. It tries each candidate in turn: check that the
 * library file is present (deploying only if it is not), run any deployment-config commands, then
 * load through the subclass's LoadAssemblies. The first success is stored in _resultDeployment, so
 * later Deploy calls return early. When every candidate fails, the collected exceptions are
 * reduced to a single thrown exception by ThrowRelevantException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using RalviVo.Extensions;

namespace IronSoftware.Deployment
{
    /// <summary>
    /// Subclasses supply the library identity (AssemblyName, Name, VersionFactory) and the actual
    /// loading step; this base class only orders and retries candidates.
    /// </summary>
    internal abstract class SmartDeploymentBase : IDeployment, ISmartDeployment
    {
        /// <summary>
        /// The lock is static and is an interned string, so Deploy and Cleanup are serialized
        /// across every instance of every subclass, and across any other code that locks the same
        /// string value.
        /// </summary>
        private static readonly string _padlock = string.Intern(typeof(SmartDeploymentBase).FullName);

        /// <summary>
        /// Stays null until a candidate passes the check, config and load steps; IsDeployed and
        /// Path both derive from it.
        /// </summary>
        private IDeployment _resultDeployment = null;

        /// <summary>
        /// Holds candidates in the order they are tried. It is rebuilt by each Deploy call that
        /// gets past the early return.
        /// </summary>
        public List<IDeployment> Deployments { get; private set; } = new List<IDeployment>();

        /// <summary>
        /// Root path passed to every candidate creator; the constructor rejects null or whitespace.
        /// </summary>
        protected readonly string directory;

        /// <summary>
        /// Set only when the winning candidate has an empty Path and the library directory was
        /// found through whereis.
        /// </summary>
        private string _actualPath = null;

        public abstract string AssemblyName { get; }

        public abstract string Name { get; }

        public abstract BaseVersionFactory VersionFactory { get; }

        /// <summary>
        /// Assembly searched by the candidate creators; it defaults to the one containing this
        /// class.
        /// </summary>
        public virtual Assembly Assembly { get; set; } = typeof(SmartDeploymentBase).Assembly;

        public abstract string GetPlatformSpecificErrorMessage(Exception e);

        public abstract void LoadAssemblies(string path);

        public virtual string OriginalAssemblyName { get; }

        /// <summary>
        /// Used as a wildcard pattern for Directory.EnumerateFiles; for example, Name "Foo" gives
        /// "Foo*.deployment.json".
        /// </summary>
        public virtual string DeploymentConfigFileName { get => Name + "*.deployment.json"; }

        /// <summary>
        /// Falls back to Path when no system library directory was resolved; before deployment,
        /// both are null.
        /// </summary>
        public string ActualPath
        {
            get
            {
                if (_actualPath == null)
                {
                    return Path;
                }
                return _actualPath;
            }
        }

        public bool IsDeployed { get => _resultDeployment != null; }

        public string Path
        {
            get => _resultDeployment?.Path;
        }

        protected SmartDeploymentBase(string directory_in)
        {
            if (string.IsNullOrWhiteSpace(directory_in))
            {
                throw new ArgumentException($"Invalid deployment path '{directory_in}'", nameof(directory_in));
            }

            directory = directory_in;
        }

        /// <summary>
        /// An empty path returns without checking, so a candidate with no directory is treated as
        /// present and goes straight on to loading. A missing file throws FailedToLocateDeployment,
        /// which Deploy uses as its signal to deploy that candidate.
        /// </summary>
        public virtual void CheckAssemblies(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(AssemblyName))
            {
                throw new FailedToLocateDeployment("Invalid assembly name (empty/null) while checking assemblies during deployment");
            }

            if (!Directory.Exists(path))
            {
                throw new FailedToLocateDeployment($"The specified deployment directory '{path}' does not exist");
            }

            // This is a prefix match on the first file the enumeration returns; AssemblyName
            // "libfoo" matches "libfoo.so.1" as well as "libfoo.dll".
            string result = Directory.EnumerateFiles(path, AssemblyName + "*.*", SearchOption.TopDirectoryOnly).FirstOrDefault();
            if (string.IsNullOrWhiteSpace(result))
            {
                throw new FailedToLocateDeployment($"Failed to locate '{AssemblyName}' at '{path}'");
            }

            Logger.Log($"Successfully located '{AssemblyName}' at '{path}'", ConsoleColor.DarkYellow);
        }

        /// <summary>
        /// Every candidate is cleaned up, including ones that never deployed, under the same lock
        /// that Deploy uses.
        /// </summary>
        public void Cleanup()
        {
            lock (_padlock)
            {
                foreach (IDeployment x in Deployments)
                {
                    x.Cleanup();
                }
            }
        }

        public virtual void Deploy()
        {
            Deploy(false);
        }

        /// <summary>
        /// Once a candidate succeeds, every later call only logs and returns, even when download is
        /// now true.
        /// </summary>
        public virtual void Deploy(bool download)
        {
            lock (_padlock)
            {
                Logger.Log($"Creating deployment candidates using root path '{directory}' (download: {download})", ConsoleColor.DarkYellow);
                if (_resultDeployment != null)
                {
                    return;
                }

                // Clearing keeps a retry after a failed call from adding the same candidates
                // twice.
                Deployments.Clear();

                DeploymentCreator creator = null;
                List<IDeployment> candidates = new List<IDeployment>();

                #region Local Deployment Candidates

                creator = new DirectoryCreator(Name);
                candidates = creator.CreateDeployments(directory, Assembly).ToList();
                if (candidates != null && candidates.Count > 0)
                {
                    Deployments.AddRange(candidates);
                }

                // two types of candidates from this method
                creator = new EmbeddedCreator(Name, AssemblyName);
                candidates = creator.CreateDeployments(directory, Assembly).ToList();
                if (candidates != null && candidates.Count > 0)
                {
                    Deployments.AddRange(candidates);
                }

                #endregion Local Deployment Candidates

                #region Local + Remote Deployment Candidate

                // The runtime candidate is built only when download is requested. A missing
                // VersionFactory throws straight out of Deploy before any candidate is tried.
                if (download)
                {
                    if (VersionFactory == null)
                    {
                        throw new NoSuitableDeploymentFound("Invalid deployment version factory");
                    }

                    creator = new RuntimeCreator(VersionFactory.GetRuntimeDeployVersion(), VersionFactory.GetRuntimeCheckVersion(), AssemblyName, OriginalAssemblyName);
                    List<IDeployment> c = creator.CreateDeployments(directory, Assembly).ToList();
                    if (c != null && c.Count > 0)
                    {
                        Deployments.AddRange(c);
                    }
                }
                #endregion Local + Remote Deployment Candidate

                List<Exception> exceptions = new List<Exception>();
                // try to deploy as best as we can
                foreach (IDeployment dep in Deployments)
                {
                    try
                    {
                        bool did_deploy = false;
                        //try to locate the already deployed native library
                        try
                        {
                            // Any exception from the check triggers a deploy, not just
                            // FailedToLocateDeployment. The second check after deploying lets a
                            // still-missing file reach the outer catch blocks.
                            CheckAssemblies(dep.Path);
                        }
                        catch
                        {
                            // Attempt to call the embedded resource deployment
                            Logger.Log($"Attempting deployment for '{Name}' {VersionFactory?.GetComponentDescription()} using '{dep}'", ConsoleColor.DarkYellow);
                            dep.Deploy();
                            did_deploy = true;
                            CheckAssemblies(dep.Path);
                        }

                        // at this point we are assuming the native dep is at least on disk on the target environment
                        // it might not have been verified though
                        // so we execute any deployment instructions if present
                        try
                        {
                            // A missing config file is only a warning. Other exceptions go to the
                            // outer catch blocks; an incompatible config, for example, raises
                            // CurrentPlatformUnsupportedException, which ends the loop.
                            ExecuteDeploymentCommands(dep);
                        }
                        catch (FailToLocateDeploymentConfig e)
                        {
                            Logger.Log($"Warning! Missing deployment configuration file for deployment '{dep}'", e, ConsoleColor.DarkRed);
                        }

                        try
                        {
                            LoadAssemblies(dep.Path);
                        }
                        catch (Exception e)
                        {
                            // If the candidate was deployed in this pass, a load failure fails the
                            // candidate. Otherwise it is deployed once and loaded again, and a
                            // second failure fails the candidate.
                            if (did_deploy) // did we just deploy it and failed to load?
                            {
                                throw e;
                            }
                            else // .. or is this first time we try to load it and deploy it ourselves?
                            {
                                dep.Deploy();    // "To err is human..."
                                LoadAssemblies(dep.Path);
                            }
                        }
                        // uh-oh for linux and osx we need to point to the actual path to load invidual file, let's do this
                        if (string.IsNullOrWhiteSpace(dep.Path))
                        {
                            SetFullPathToSystemLibraryDir();
                        }

                        // The result is recorded only after loading succeeds, so IsDeployed being
                        // true means the libraries were loaded.
                        _resultDeployment = dep;
                        Logger.Log($"Successfully deployed '{Name}' using '{_resultDeployment}'", ConsoleColor.DarkYellow);

                        return;
                    }
                    catch (CurrentPlatformUnsupportedException e)
                    {
                        Logger.Log($"Current operating system / environment not supported by deployment '{dep.Name}' at path '{dep.Path}'", e, ConsoleColor.DarkRed);
                        exceptions.Add(e);
                        // An unsupported platform stops the loop, and the remaining candidates are
                        // never tried.
                        break;
                    }
                    catch (FailedToLocateDeployment e)
                    {
                        Logger.Log($"Failed to locate assembly(s) for deployment '{dep.Name}' at path '{dep.Path}'", e, ConsoleColor.DarkRed);
                        // These failures are recorded and the loop moves on to the next candidate.
                        exceptions.Add(e);
                    }
                    catch (FailedToLoadAssemblies e)
                    {
                        Logger.Log($"Failed to load assembly(s) for deployment '{dep.Name}' at path '{dep.Path}'", e, ConsoleColor.DarkRed);
                        exceptions.Add(e);
                    }
                    catch (FailedToUnpackEmbeddedDependencies e)
                    {
                        Logger.Log($"Failed to unpack embedded for deployment '{dep.Name}' at path '{dep.Path}'", e, ConsoleColor.DarkRed);
                        exceptions.Add(e);
                    }
                    catch (IncorrectAssemblyVersion e)
                    {
                        Logger.Log($"Incorrect assembly version(s) for deployment '{dep.Name}' at path '{dep.Path}'. Uninstall old versions from Program Files and make sure you have the correct 'IronPdf.Native.Chrome' NuGet package installed.", e, ConsoleColor.DarkRed);
                        exceptions.Add(e);
                    }
                    catch (Exception e)
                    {
                        Logger.Log($"Invalid deployment '{dep.Name}' at path '{dep.Path}'", e, ConsoleColor.DarkRed);
                        exceptions.Add(e);
                    }
                }

                // This is reached only when no candidate succeeded, including when the list is
                // empty, in which case the exception list is also empty.
                ThrowRelevantException(exceptions);
            }
        }

        /// <summary>
        /// Parses `whereis` output of the form "name: /dir/file ...". Only the first path after the
        /// first colon is passed to GetDirectoryName. Throws on no output, no colon, or no directory
        /// part. Any other OS is reported as unsupported.
        /// </summary>
        private void SetFullPathToSystemLibraryDir()
        {
            // Android is detected from the OS description text, because it is not tested as its
            // own OSPlatform here.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.OSDescription.ToLower().Contains("android"))
            {
                DeploymentEngine.ExecuteCommand("whereis " + AssemblyName, out string output, true, Environment.CurrentDirectory);
                if (string.IsNullOrWhiteSpace(output))
                {
                    throw new FailedToLoadAssemblies("Failed to execute 'whereis' command for " + AssemblyName);
                }

                string[] split = output.Split(':');
                if (split.Length < 2)
                {
                    throw new FailedToLoadAssemblies("Failed to locate " + AssemblyName + " via 'whereis' command");
                }

                // For example, the output "libfoo: /usr/lib/libfoo.so /usr/share/man/libfoo.3"
                // gives the first token "/usr/lib/libfoo.so", whose directory is "/usr/lib".
                string path = System.IO.Path.GetDirectoryName(split[1].Trim().Split(' ')[0]);
                if (string.IsNullOrWhiteSpace(path))
                {
                    throw new FailedToLoadAssemblies($"Invalid directory '{path}' when parsing path for {AssemblyName}");
                }

                _actualPath = path;
                Logger.Log($"Located system library directory at '{path}'", ConsoleColor.DarkYellow);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // This macOS branch uses the same command and the same parsing as the Linux
                // branch.
                DeploymentEngine.ExecuteCommand("whereis " + AssemblyName, out string output, true, Environment.CurrentDirectory);
                if (string.IsNullOrWhiteSpace(output))
                {
                    throw new FailedToLoadAssemblies("Failed to execute 'whereis' command for " + AssemblyName);
                }

                string[] split = output.Split(':');
                if (split.Length < 2)
                {
                    throw new FailedToLoadAssemblies("Failed to locate " + AssemblyName + " via 'whereis' command");
                }

                string path = System.IO.Path.GetDirectoryName(split[1].Trim().Split(' ')[0]);
                if (string.IsNullOrWhiteSpace(path))
                {
                    throw new FailedToLoadAssemblies($"Invalid directory '{path}' when parsing path for {AssemblyName}");
                }

                _actualPath = path;
                Logger.Log($"Located system library directory at '{path}'", ConsoleColor.DarkYellow);
            }
            else
            {
                throw new NoSuitableDeploymentFound("Error while parsing system library directory: current platform is not supported.");
            }
        }

        /// <summary>
        /// This method always throws, choosing one exception by priority. First comes an
        /// unsupported platform, then a load failure not caused by a missing shared object, then a
        /// wrong version. If every error is a locate or download failure, it builds a composed
        /// NoSuitableDeploymentFound; otherwise it throws an AggregateException of all errors.
        /// </summary>
        private void ThrowRelevantException(List<Exception> exceptions)
        {
            Exception relevantException = null;
            string specialErrorMessage = null;

            if (exceptions.Any(e => e is CurrentPlatformUnsupportedException))
            {
                relevantException = exceptions.First(e => e is CurrentPlatformUnsupportedException);
            }
            else if (exceptions.Any(e => e is FailedToLoadAssemblies && !e.Message.Contains("cannot open shared object file: No such file or directory")))
            {
                relevantException = exceptions.First(e => e is FailedToLoadAssemblies && !e.Message.Contains("cannot open shared object file: No such file or directory"));
                // This bitness hint is thrown as a NoSuitableDeploymentFound, with the load
                // failure kept as its inner exception.
                if (relevantException.Message.Contains("not a valid Win32 application"))
                {
                    if (Environment.Is64BitProcess)
                    {
                        specialErrorMessage = "Attempted to load a 32-bit dll in a 64-bit process or the dll is corrupt. Please check that 'runtimes/win-x64/native/' is being deployed correctly.";
                    }
                    else
                    {
                        specialErrorMessage = "Attempted to load a 64-bit dll in a 32-bit process or the dll is corrupt. Please check that 'runtimes/win-x86/native/' is being deployed correctly.";
                    }
                }
            }
            else if (exceptions.Any(e => e is IncorrectAssemblyVersion))
            {
                relevantException = exceptions.First(e => e is IncorrectAssemblyVersion);
            }
            else if (exceptions.All(e => e is FailedToLocateDeployment || e is FailedToDownloadDependencies || e is DownloadFailedException))
            {
                // first, standard is that it wasn't downloaded, and not there at the start
                string deployment_directories = string.Join(", ", Deployments.Select(d => d.ToString()));
                string msg = $"Unable to locate '{AssemblyName}' in {deployment_directories} nor in an embedded resource.";

                // next, do we even have a downloadable source listed
                if (Deployments.Any(d => d is NuGetDeployment))
                {
                    msg += " Additionally failed to download package at runtime.";
                    
                    // check for download failures and include details
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    {
                        var downloadExceptions = exceptions.OfType<DownloadFailedException>().ToList();
                        if (downloadExceptions.Any())
                        {
                            msg += $"\n\nDownload failure details ({downloadExceptions.Count} attempts):";
                            for (int i = 0; i < downloadExceptions.Count && i < 3; i++) // Show first 3 attempts
                            {
                                msg += $"\n  - {downloadExceptions[i].Message}";
                            }
                        }
                    }
                }

                relevantException = new NoSuitableDeploymentFound(msg);
            }
            else
            {
                relevantException = new AggregateException($"Multiple issues occurred while trying to deploy {Name}", exceptions);
            }

            if (!string.IsNullOrWhiteSpace(specialErrorMessage))
            {
                throw new NoSuitableDeploymentFound(specialErrorMessage, relevantException);
            }
            else
            {
                throw relevantException;
            }
        }

        /// <summary>
        /// Only the top level of the candidate's directory is searched, and the first matching file
        /// is read. No match throws FailToLocateDeploymentConfig, which Deploy treats as a warning.
        /// </summary>
        protected virtual DeploymentConfig GetDeploymentConfiguration(IDeployment deployment)
        {
            string deploymentConfigFilename = Directory.EnumerateFiles(deployment.Path, DeploymentConfigFileName, SearchOption.TopDirectoryOnly).FirstOrDefault();
            if (string.IsNullOrWhiteSpace(deploymentConfigFilename))
            {
                throw new FailToLocateDeploymentConfig(DeploymentConfigFileName, deployment.Path);
            }

            var context = DeploymentConfigContextFactory.CreateContext();
            DeploymentConfigConverter converter = new DeploymentConfigConverter();
            return converter.Read(deploymentConfigFilename, context);
        }

        /// <summary>
        /// The method returns early when there is no config pattern or the candidate has no path,
        /// as with system-library candidates. An incompatible config throws and ends Deploy's loop.
        /// </summary>
        public virtual void ExecuteDeploymentCommands(IDeployment deployment)
        {
            if (deployment == null)
            {
                throw new ArgumentNullException(nameof(deployment), "Invalid (null) deployment while executing deployment commands");
            }

            if (string.IsNullOrWhiteSpace(DeploymentConfigFileName))
            {
                Logger.Log($"Warning! No deployment configuration file specified for deployment '{Name}'", ConsoleColor.DarkYellow);
                return;
            }

            if (string.IsNullOrWhiteSpace(deployment.Path))
            {
                return;
            }

            // A null config is turned into an exception, so the code below always has a config to
            // work with.
            DeploymentConfig config = GetDeploymentConfiguration(deployment) ?? throw new NoSuitableDeploymentFound($"Error while locating deployment configuration for '{Name}'");
            Logger.Log($"Using deployment instructions for '{config.PackageName}' v{config.TargetPackageVersion}", ConsoleColor.DarkYellow);

            if (!config.Compatible)
            {
                throw new CurrentPlatformUnsupportedException(config.PackageName);
            }

            // Verification, install and runtime commands run in that order. A failure in any stage
            // is only logged and does not stop the later stages or the deployment.
            try
            {
                DeploymentEngine.ExecuteVerificationCommands(config, deployment.Path);
            }
            catch (Exception e)
            {
                Logger.Log(e, ConsoleColor.DarkRed);
            }

            // wait - is it already installed maybe?
            try
            {
                DeploymentEngine.ExecuteInstallCommands(config, deployment.Path);
            }
            catch (Exception e)
            {
                Logger.Log(e, ConsoleColor.DarkRed);
            }

            try
            {
                DeploymentEngine.ExecuteRuntimeCommands(config, deployment.Path);
            }
            catch (Exception e)
            {
                Logger.Log(e, ConsoleColor.DarkRed);
            }
        }

        /// <summary>
        /// Produces Name followed by one line per candidate, with the winner marked; for example
        /// "Foo", then "=&gt;* /a", then "=&gt; /b".
        /// </summary>
        public override string ToString()
        {
            return Deployments.Aggregate(new StringBuilder(Name), (sb, x) => sb.AppendLine().Append(string.Format("=>{0} {1}", _resultDeployment == x ? "*" : string.Empty, x))).ToString();
        }
    }
}
