using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using RalviVo.Extensions;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Yields candidate folders that may hold this platform's native binaries, in the order they
    /// should be tried. Only folders that exist are yielded, except for the single entry built from
    /// null.
    /// </summary>
    internal class NativeDependencyFinder : nmwsmg

    {
        private readonly string _prefix;

        public NativeDependencyFinder(string prefix)

        {
            _prefix = prefix;
        }

        /// <summary>
        /// Yields paths under root in this order: the OS-and-architecture folder, the platform
        /// folder when its name differs, one folder per platform variant, then root itself. Nothing
        /// is checked for existence here, so callers must filter.
        /// </summary>
        public static IEnumerable<string> GetCandidatePaths(
            string root)

        {
            // A null, empty or blank root yields no paths at all, not even root.
            if (string.IsNullOrWhiteSpace(root))
                yield break;
            var architecture = nmwsmm.symflw();
            var operatingSystem = nmwsmm.symfmd();
            yield return Path.Combine(root,
                nmwsyk.ttjrlk(23484),
                operatingSystem + nmwsyk.ttjrlk(23446) + architecture,
                nmwsyk.ttjrlk(23434));
            var platform = nmwsmm.symfmb();
            // Skipped when the platform name matches the operating system, so the same path is not
            // yielded twice.
            if (platform.xxuirh != operatingSystem)
            {
                yield return Path.Combine(root,
                    nmwsyk.ttjrlk(23484),
                    platform.xxuirh + nmwsyk.ttjrlk(23446) + architecture,
                    nmwsyk.ttjrlk(23434));
            }
            foreach (var variant in nmwsmm.symfmc(platform))
            {
                yield return Path.Combine(
                    root,
                    nmwsyk.ttjrlk(23484),
                    platform.xxuirh + nmwsyk.ttjrlk(23431) + variant
                        + nmwsyk.ttjrlk(23446) + architecture,
                    nmwsyk.ttjrlk(23434));
            }

            // Root comes last so that architecture-specific folders win over a flat layout.
            yield return root;
        }

        /// <summary>
        /// Because this is an iterator, the argument checks run on the first MoveNext, not when the
        /// method is called.
        /// </summary>
        public IEnumerable<nmwsme> uxxxen(
            string rootPath,
            Assembly assembly)

        {
            if (string.IsNullOrWhiteSpace(rootPath)) 
                    throw new ArgumentException(
                        nmwsyk.ttjrlk(22571)
                        + rootPath
                        + nmwsyk.ttjrlk(22546),
                        nmwsyk.ttjrlk(23549));
            if (assembly == null)
                throw new ArgumentNullException(
                    nmwsyk.ttjrlk(23540),
                    nmwsyk.ttjrlk(23535));

            IronSoftware.Logger.Log(
                nmwsyk.ttjrlk(23479)
                + nmwsmm.symfmd()
                + nmwsyk.ttjrlk(23432)
                + nmwsmm.symflw(),
                ConsoleColor.DarkYellow);

            var basePath = rootPath;
            // Candidates under this nested folder are tried only after every candidate directly
            // under rootPath.
            string nestedPath = Path.Combine(
                basePath, nmwsyk.ttjrlk(23427));
            string assemblyDirectory = Path.GetDirectoryName(
                assembly.Location);
            // Iterate manually as order matters

            foreach (var  candidate in GetCandidatePaths(basePath)) {
                if (! Directory.Exists(candidate))
                    continue;
                yield return new nmwsmj(candidate);
            }

            foreach (var  candidate in GetCandidatePaths(nestedPath)) {
                if (!Directory.Exists(candidate))
                    continue;
                yield return new nmwsmj(candidate);
            }

            // The comparison is an exact string match, so the same folder spelled with different
            // case or a trailing separator is searched again.
            if (basePath != assemblyDirectory && !string.IsNullOrWhiteSpace(assemblyDirectory))
                foreach (var candidate in GetCandidatePaths(assemblyDirectory))
                {
                    if (!Directory.Exists(candidate))
                        continue;
                    yield return new nmwsmj(candidate);
                }

            // The variable name is upper-cased, so the case of the prefix does not matter.
            var customRoot  = Environment
                .GetEnvironmentVariable(
                    (_prefix + nmwsyk.ttjrlk(23417)).ToUpper()
                    );

            // A set but missing override folder is ignored without an error.
            if (!string.IsNullOrWhiteSpace(customRoot)
                && Directory.Exists(customRoot))
            {
                foreach (var candidate in GetCandidatePaths(customRoot))
                {
                    if (!Directory.Exists(candidate))
                        continue;
                    yield return new nmwsmj(candidate);
                }
            }

            // Linux, or an OS description containing the tested text, gets one extra entry with no
            // folder, placed before the parent-folder candidates.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) 
                || RuntimeInformation.OSDescription.ToLower()
                    .Contains(nmwsyk.ttjrlk(23412)))
            {
                yield return new nmwsmj(null);
            }

            // The parent is taken from rootPath, not from the nested path. A root with no parent
            // ends the enumeration here.
            var parentPath = Directory.GetParent(rootPath)?.FullName;

            if (string.IsNullOrWhiteSpace(parentPath)) yield break;

            foreach (var candidate in GetCandidatePaths(parentPath))
            {
                if (!Directory.Exists(candidate))
                    continue;
                yield return new nmwsmj(candidate);
            }
        }
    }
}
