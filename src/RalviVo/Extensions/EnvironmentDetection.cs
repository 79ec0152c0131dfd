/*
 * Classifies the running host from one AppContext entry and the process command line, then turns
 * that into display information and native library locations. PackagePlatform reads the AppContext
 * entry, and each Is* predicate tests it for a prefix; most also fall back to a regex over
 * Environment.CommandLine. GetDisplayEnvironment, GetNativeLibraryPath and GetNativeContentRoot
 * test the predicates and the OS in a fixed precedence: IsDocker/IsKubernetes, IsFunctionsHost,
 * macOS, Linux, then Windows. A process matching several of these takes the earliest branch. The
 * display path calls the EnvironmentInfo detectors and falls through to the next check when one
 * returns null.
 */
using RalviVo.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Text.RegularExpressions;
using static RalviVo.Extensions.EnvironmentInfo;

namespace RalviVo.Extensions
{
    internal abstract class EnvironmentDetection
    {
		/// <summary>
		/// A missing entry, or one that is not a string, yields an empty string, so the StartsWith
		/// checks below never receive null.
		/// </summary>
		static string PackagePlatform{get => AppContext.GetData(nmwsyk.ttjrlk(21749)) as string ?? string.Empty;}
        /// <summary>Gets the name of the current process architecture.</summary>
        public static string GetProcessArchitecture()
        {
            // Arm64 is tested first; any other architecture is reported only by bitness.
            if (RuntimeInformation.ProcessArchitecture == Architecture.Arm64)
            {
                return nmwsyk.ttjrlk(21720);
            }

            return Environment.Is64BitProcess ? nmwsyk.ttjrlk(21718) : nmwsyk.ttjrlk(21702);
        }

        internal static bool IsFunctionsHost()
        {
            if (PackagePlatform.StartsWith(nmwsyk.ttjrlk(21694)))
            {
                return true;
            }

            // Unlike IsDocker and IsKubernetes, this command-line match is case-sensitive.
            return Regex.Match(Environment.CommandLine, nmwsyk.ttjrlk(21675)).Success;
        }

        internal static bool IsDocker()
        {
            if (PackagePlatform.StartsWith(nmwsyk.ttjrlk(21649)))
            {
                return true;
            }

            return Regex.Match(Environment.CommandLine, nmwsyk.ttjrlk(21652), RegexOptions.IgnoreCase).Success;
        }

        internal static bool IsKubernetes()
        {
            if (PackagePlatform.StartsWith(nmwsyk.ttjrlk(21601)))
            {
                return true;
            }

            return Regex.Match(Environment.CommandLine, nmwsyk.ttjrlk(21599), RegexOptions.IgnoreCase).Success;
        }

        internal static bool IsMacOsPackage()
        {
            // Only the AppContext entry is consulted here; callers test the actual OS separately
            // through RuntimeInformation.
            return PackagePlatform.StartsWith(nmwsyk.ttjrlk(21515));
        }

        /// <summary>Gets environment information for display to users in error messages and diagnostic output.</summary>
        /// <returns>
        ///   <see cref="T:RalviVo.Extensions.EnvironmentInfo" /> describing the current environment.</returns>
        public static EnvironmentInfo GetDisplayEnvironment()
        {
            // A detector can return null (DetectLinux does when its release file is missing or
            // cannot be parsed), so each branch falls through to the next check instead of
            // returning.
            if (IsDocker() || IsKubernetes())
            {
                EnvironmentInfo info = DetectContainer();
                if (info != null)
                {
                    return info;
                }
            }

            if (IsFunctionsHost())
            {
                EnvironmentInfo info = DetectFunctionsHost();
                if (info != null)
                {
                    return info;
                }
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || IsMacOsPackage())
            {
                EnvironmentInfo info = DetectMacOs();
                if (info != null)
                {
                    return info;
                }
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                EnvironmentInfo info = DetectLinux();
                if (info != null)
                {
                    return info;
                }
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                EnvironmentInfo info = DetectWindows();
                if (info != null)
                {
                    return info;
                }
            }

            // Used when nothing matched: the same string serves as both id and name, with version
            // 1.0.0.
            return new EnvironmentInfo(
                nmwsyk.ttjrlk(21510),
                nmwsyk.ttjrlk(21510),
                new global::System.Version(1, 0, 0)
            );
        }

        /// <summary>Gets the version strings of an environment, from the most to the least specific.</summary>
        /// <param name="info">The environment detection result.</param>
        /// <returns>The version strings, or nothing if no version is known.</returns>
        public static IEnumerable<string> GetVersionCandidates(EnvironmentInfo info)
        {
            // Example: 10.0.19045 yields "10.0.19045" then "10" (minor is 0); 22.4 yields "22.4"
            // then "22"; 1.0.0 yields only "1". A null info or version yields nothing.
            if (info != null && info.OsVersion != null)
            {
                // A version with a build part yields the three-part string first.
                if (info.OsVersion.Build > 0)
                {
                    // Build is -1 for two-part versions, and ToString(3) throws when Build is
                    // undefined, so the Build > 0 test also guards this call.
                    yield return info.OsVersion.ToString(3);
                }

                if (info.OsVersion.Minor > 0)
                {
                    yield return info.OsVersion.ToString(2);
                }

                yield return info.OsVersion.ToString(1);
            }
        }

        /// <summary>Gets the relative path of the native library for the current environment.</summary>
        /// <returns>The relative path to the native library that should be used in the current environment.</returns>
        public static string GetNativeLibraryPath()
        {
            // Docker is tested before Kubernetes, so a process matching both gets the Docker path.
            if (IsDocker())
            {
                return nmwsyk.ttjrlk(22526);
            }

            if (IsKubernetes())
            {
                return nmwsyk.ttjrlk(22514);
            }

            if (IsFunctionsHost())
            {
                return nmwsyk.ttjrlk(22497);
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || IsMacOsPackage())
            {
                return nmwsyk.ttjrlk(22489);
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                if (!IsFunctionsHost())
                {
                    return nmwsyk.ttjrlk(22493);
                }

                return nmwsyk.ttjrlk(22497);
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return nmwsyk.ttjrlk(22483);
            }

            // Reached only when none of the three OS checks matches; callers get
            // NotSupportedException rather than a null path.
            throw new NotSupportedException(nmwsyk.ttjrlk(22487));
        }

        /// <summary>Gets the content root path containing the native libraries.</summary>
        ///
        /// <returns>Path to the directory containing the platform-specific native libraries.</returns>
        public static string GetNativeContentRoot()
        {
            // Uses the same precedence as GetNativeLibraryPath, so a library path and its content
            // root come from matching branches.
            if (IsDocker())
            {
                return nmwsyk.ttjrlk(22426);
            }


            if (IsKubernetes())
            {
                return nmwsyk.ttjrlk(22430);
            }

            if (IsFunctionsHost())
            {
                return nmwsyk.ttjrlk(22412);
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || IsMacOsPackage())
            {
                if (IsDocker())
                {
                    return nmwsyk.ttjrlk(22426);
                }

                // Chooses between two roots by comparing the string from GetProcessArchitecture
                // with a fixed value.
                return (GetProcessArchitecture() != nmwsyk.ttjrlk(22404))
                    ? nmwsyk.ttjrlk(22394)
                    : nmwsyk.ttjrlk(22384);
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                if (!IsFunctionsHost())
                {
                    return nmwsyk.ttjrlk(22378);
                }

                return nmwsyk.ttjrlk(22412);
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return nmwsyk.ttjrlk(22368);
            }

            throw new NotSupportedException(nmwsyk.ttjrlk(22360));
        }
    }
}
