/*
 * Deploys native dependencies once per deployment type, then runs shell commands and hands back
 * cached deployments. Deploy<T> works out a base directory, builds a T from it, deploys it and
 * adds it to a static cache. GetDeployment<T> only reads from that cache, so it succeeds only
 * after a Deploy<T> call for the same type has finished without error. The three Execute*Commands
 * methods each run one list from a BaseConfig through ExecuteCommand. ExecuteCommand splits each
 * command string into program and arguments, runs it and captures both output streams.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using RalviVo.Extensions;


namespace IronSoftware.Deployment
{
    /// <summary>
    /// Manages lifetime of deployed entities
    /// </summary>
    abstract class DeploymentEngine
    {
        /// <summary>
        /// Shared across all callers; Deploy and GetDeployment lock on it, so concurrent first calls
        /// to Deploy create and deploy one instance of a type.
        /// </summary>
        static readonly List<SmartDeploymentBase> _deploymentCache = new List<SmartDeploymentBase>();

        /// <summary>
        /// Skips execution of the install commands for native dependencies
        /// </summary>
        public static bool SkipInstallCommands  { get; set; } = false;


        /// <summary>
        /// The lock covers the entire try/catch that follows, so the cache lookup, directory
        /// choice, deployment and cache insert happen as one step for all callers.
        /// </summary>
        public static T Deploy<T>(string custom_dir, bool download) where T : SmartDeploymentBase
        {
            lock (_deploymentCache)
            try
            {
                // The lookup matches the exact runtime type T, not subclasses, and skips cached
                // entries whose IsDeployed is false.
                SmartDeploymentBase deployment = _deploymentCache.FirstOrDefault(d => d.GetType() == typeof(T) && d.IsDeployed);
                if (deployment == null)
                {   // If deployment does not exist = create new instance of deployment
                    var basePath = ".";
                    // The base directory comes from the first source that is not blank:
                    // custom_dir, then the AppDomain base directory, then
                    // AppContext.BaseDirectory, then the current directory.
                    if (!string.IsNullOrWhiteSpace(custom_dir))
                    {
                        basePath = custom_dir;
                    }
                    else if (!string.IsNullOrWhiteSpace(AppDomain.CurrentDomain.BaseDirectory))
                    {
                        // On Linux and OSX the AppDomain base directory is not used; the path is
                        // built from the program path instead.
                        switch (OS.GetRuntimeType())
                        {
                            case OS.OSType.Linux:
                            case OS.OSType.OSX:
                                var architecture = RuntimeInfo.GetArchitecture();
                                // Only "x64" is renamed, to "x86_64"; any other architecture
                                // string is used unchanged as the folder name.
                                if(architecture == "x64")
                                {
                                    architecture = "x86_64";
                                }                                    
                                // The program's path (the first command-line argument) is taken,
                                // and "..", "lib" and the architecture are appended.
                                basePath = Path.GetFullPath(Path.Combine(Environment.GetCommandLineArgs()[0], "..", "lib", architecture));
                                // Example: a program path of "/app/tool" on x64 becomes
                                // "/app/tool/../lib/x86_64", which GetFullPath resolves to
                                // "/app/lib/x86_64".
                                break;
                            default:
                                basePath = AppDomain.CurrentDomain.BaseDirectory;
                                break;
                        }

                    }
                    else if (!string.IsNullOrWhiteSpace(AppContext.BaseDirectory))
                    {   // If AppDomain is not used = we're in a dotnet core app
                        basePath = AppContext.BaseDirectory;
                    }
                    else
                    {
                        basePath = Environment.CurrentDirectory;
                    }
                    
                    Logger.Log($"Using deployment directory '{basePath}'", ConsoleColor.DarkYellow);

                    // T must have a constructor that takes a single string base path; otherwise
                    // CreateInstance throws before anything is deployed.
                    deployment = Activator.CreateInstance(typeof(T), basePath) as SmartDeploymentBase;

                    try
                    {
                        // The download flag is passed straight to the deployment, which decides
                        // whether to fetch files.
                        deployment.Deploy(download);
                    }
                    catch (Exception e)
                    {
                        // Any failure during Deploy is wrapped with a platform-specific message.
                        // The instance is not cached in that case, so a later call tries again
                        // with a new instance.
                        throw new OutdatedOperatingSystemException(deployment.GetPlatformSpecificErrorMessage(e), e);
                    }

                    //cache for faster access without FS trip
                    _deploymentCache.Add(deployment);
                }

                // Returns either the cached instance or the one just deployed and cached.
                return (deployment as T);
            }
            catch (NotSupportedException e)
            {
                // Only NotSupportedException is logged before it is rethrown; every other
                // exception is rethrown without logging here.
                Logger.Log(e, ConsoleColor.DarkRed);
                throw e;
            }
            catch(Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Executes console command with inspiration from
        /// https://stackoverflow.com/questions/5519328/executing-batch-file-in-c-sharp
        /// </summary>
        /// <param name="command">Command to execute</param>
        /// <param name="output_str">Return</param>
        /// <param name="wait">Wait for exit</param>
        /// <param name="working_dir">Working dir, e.g. directory where executable is located</param>
        public static int ExecuteCommand(string command, out string output_str, bool wait, string working_dir)
        {
            Logger.Log($"Executing command '{command}' in '{working_dir}'", ConsoleColor.DarkYellow);
            output_str = string.Empty;
            // The command is trimmed first, so leading spaces do not shift the split point.
            command = command.Trim();
            // Example: "chmod +x lib/tool" gives app "chmod" and args "+x lib/tool". A command
            // with no space is run as a program with no arguments, so the program path itself
            // cannot contain a space.
            int first_space = command.IndexOf(' ');
            string app = command;
            string args = string.Empty;
            // After Trim a space can never be at index 0, so this test only separates "no space
            // found" (-1) from a real split point.
            if (first_space > 0)
            {
                app = command.Substring(0, first_space).Trim();
                args = command.Substring(first_space).Trim();
            }

        // Create the process
        using (Process process = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = app,
                    Arguments = args,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    WorkingDirectory = working_dir
                }
            })
            {
                StringBuilder output = new StringBuilder();
                StringBuilder error = new StringBuilder();

                // When waiting, the process exit code is returned once the output streams have
                // closed and the process has exited in time.
                int ret_val = -1;//-1 = nothing executed

                // Use using statements for auto disposal
                using (AutoResetEvent outputWaitHandle = new AutoResetEvent(false))
                using (AutoResetEvent errorWaitHandle = new AutoResetEvent(false))
                {
                    // A null Data value marks the end of standard output; the handle it sets is
                    // what the wait branch below blocks on.
                    process.OutputDataReceived += (sender, e) =>
                    {
                        if (e.Data == null)
                        {
                            // ReSharper disable once AccessToDisposedClosure
                            outputWaitHandle.Set();
                        }
                        else
                        {
                            output.AppendLine(e.Data);
                        }
                    };

                    // Same end-of-stream signalling for standard error, with its own handle.
                    process.ErrorDataReceived += (sender, e) =>
                    {
                        if (e.Data == null)
                        {
                            // ReSharper disable once AccessToDisposedClosure
                            errorWaitHandle.Set();
                        }
                        else
                        {
                            error.AppendLine(e.Data);
                        }
                    };

                    // The handlers are attached before Start, and the asynchronous reads begin
                    // only after Start, because the reads need a started process with redirected
                    // streams.
                    process.Start();

                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    // Without waiting, 0 is returned after 100 ms no matter how the process ends,
                    // and the output holds only what arrived in that time.
                    if (!wait)
                    {
                        ret_val = 0;
                        Thread.Sleep(100);
                    }
                    else if (outputWaitHandle.WaitOne(300000) &&
                             errorWaitHandle.WaitOne(300000) &&
                             process.WaitForExit(300000))
                    {
                        ret_val = process.ExitCode;
                    }
                    else
                    {
                        ret_val = -1;
                    }
                }

                // Standard output comes first, followed by all of standard error; lines from the
                // two streams are not interleaved.
                output_str = output.ToString() + error.ToString();
                return ret_val;
            }
        }


        public static bool ExecuteInstallCommands(BaseConfig config, string path)
        {
            // Returns false only when install commands are skipped or no list is configured;
            // otherwise it returns true even if some commands failed.
            if (SkipInstallCommands || config.InstallCommands == null)
            {
                return false;
            }

            foreach (var command in config.InstallCommands)
            {

                int result = -1;
                // A failing or nonzero-exit command is logged and the loop goes on to the next
                // command, so a single failure does not stop the commands after it.
                try
                {
                    var output = string.Empty;
                    result = ExecuteCommand(command, out output, true, path);
                    Logger.Log(output, ConsoleColor.DarkYellow);
                    if (result != 0) 
                    {
                        throw new InvalidOperationException($"Unexpected return value while executing command '{command}' (output: '{output}')");
                    }
                }
                catch (Exception e)
                {
                    Logger.Log(e, ConsoleColor.DarkRed);
                }
            }
            return true;
        }


        /// <summary>
        /// Runtime commands are started without waiting, so they may still be running after this
        /// method returns; exceptions while starting them are logged per command.
        /// </summary>
        public static bool ExecuteRuntimeCommands(BaseConfig config, string path)
        {
            if (config.RuntimeCommands == null)
            {
                return false;
            }

            foreach (var command in config.RuntimeCommands)
            {

                string output = null;
                int result = -1;
                try
                {
                    result = ExecuteCommand(command, out output, false, path);
                    Logger.Log(output, ConsoleColor.DarkYellow);
                    if (result != 0)
                    {
                        throw new InvalidOperationException($"Unexpected return value while executing command '{command}' (output: '{output}')");
                    }
                }
                catch (Exception e)
                {
                    Logger.Log(e, ConsoleColor.DarkRed);
                }

            }
            return true;
        }


        /// <summary>
        /// Verification commands are waited for, like install commands, but SkipInstallCommands
        /// does not affect them.
        /// </summary>
        public static bool ExecuteVerificationCommands(BaseConfig config, string path)
        {
            if (config.VerificationCommands == null)
            {
                return false;
            }

            foreach (var command in config.VerificationCommands)
            {

                int result = -1;
                try
                {
                    var output = string.Empty;
                    result = ExecuteCommand(command, out output, true, path);
                    Logger.Log(output, ConsoleColor.DarkYellow);
                    if (result != 0)
                    {
                        throw new InvalidOperationException($"Unexpected return value while executing command '{command}' (output: '{output}')");
                    }
                }
                catch (Exception e)
                {
                    Logger.Log(e, ConsoleColor.DarkRed);
                }
            }
            return true;
        }

        public static T GetDeployment<T>() where T : IDeployment
        {
            IDeployment deployment;
            // Only the lookup runs under the lock; the cast and the throw happen outside it.
            lock (_deploymentCache)
                deployment = _deploymentCache.FirstOrDefault(d => d.GetType() == typeof(T) && d.IsDeployed);

            if (deployment != null) 
            {
                // The cast holds because the lookup matched the exact type T.
                return (T)deployment;
            }
            else
            {
                // Thrown when Deploy<T> has not yet completed successfully for this type.
                throw new OutdatedOperatingSystemException($"No valid deployment of type '{typeof(T)}' exists");
            }
        }
    }
}
