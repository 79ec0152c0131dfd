/*
 * Holds an immutable description of the host (id, display name, OS version and a flavor label) and
 * builds it per platform. Detect classifies the host through DetectEnvironmentType and dispatches
 * to one Detect* factory. GetDisplayEnvironment in EnvironmentDetection calls the same factories
 * directly, in its own order. DetectLinux parses a release file through TryReadOsRelease, while
 * the other factories read Environment.OSVersion. The platform factories other than
 * DetectContainer derive a flavor from fixed lookups on the version. Factories return null when
 * detection fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using RalviVo.Extensions;

namespace RalviVo.Extensions
{
    internal class EnvironmentInfo
    {
        private readonly string name;
        private readonly string id;
        private readonly Version osVersion;
        private readonly string flavor;
        public string Name
        {
            get
            {
                return name;
            }
        }
        public string Id
        {
            get
            {
                return id;
            }
        }
        public global::System.Version OsVersion
        {
            get
            {
                return osVersion;
            }
        }
        public string Flavor
        {
            get
            {
                return flavor;
            }
        }
        /// <summary>
        /// The parameter order is id then name, the reverse of the field order. A null flavor is
        /// stored as empty, so Flavor is never null.
        /// </summary>
        internal EnvironmentInfo(string id, string name, Version osVersion, string flavor = null)
        {
            this.name = name;
            this.id = id;
            this.osVersion = osVersion;
            this.flavor = flavor ?? string.Empty;
        }

        /// <summary>Detects the current environment information.</summary>
        /// <returns>
        ///   <see cref="T:RalviVo.Extensions.EnvironmentInfo" /> containing information about the current environment, or <c>null</c> if detection fails.</returns>
        public static EnvironmentInfo Detect()
        {
            // Unknown returns null, as does any value not listed.
            switch (DetectEnvironmentType())
            {
                case EnvironmentType.Windows:
                    return DetectWindows();
                case EnvironmentType.Linux:
                    return DetectLinux();
                case EnvironmentType.MacOs:
                    return DetectMacOs();
                case EnvironmentType.Container:
                    return DetectContainer();
                case EnvironmentType.FunctionsHost:
                    return DetectFunctionsHost();
                default:
                    return null;
            }
        }

        public override string ToString()
        {
            // string.Format renders a null OsVersion as empty text instead of throwing.
            return nmwsyk.ttjrlk(21979) + this.Name + nmwsyk.ttjrlk(21968) + this.Id + nmwsyk.ttjrlk(21953) + string.Format(nmwsyk.ttjrlk(21954), this.OsVersion) + nmwsyk.ttjrlk(21939) + this.Flavor;
        }

        internal static EnvironmentInfo DetectFunctionsHost()
        {
            // This re-tests the predicate, so calling it directly on any other host returns null.
            if (EnvironmentDetection.IsFunctionsHost())
            {
                global::System.Version version = System.Environment.OSVersion.Version;
                return new EnvironmentInfo(nmwsyk.ttjrlk(21921), nmwsyk.ttjrlk(21882), version, GetFunctionsFlavor(version));
            }

            return null;
        }

        internal static EnvironmentInfo DetectLinux()
        {
            // Returns null when the release file is missing, has no name line, or has no parsable
            // version.
            if (!TryReadOsRelease(out var text, out var ver))
            {
                return null;
            }

            // The id is the lowercased name; for example, a parsed name "Myos" gives the id
            // "myos". GetLinuxFlavor lowercases the name again before matching.
            return new EnvironmentInfo(text?.ToLowerInvariant(), text, ver, GetLinuxFlavor(text, ver));
        }

        internal static EnvironmentInfo DetectMacOs()
        {
            var ver = GetOsVersion();
            // The version comes from Environment.OSVersion, so this returns null only if that
            // property is null.
            if (ver != null)
            {
                return new EnvironmentInfo(nmwsyk.ttjrlk(21874), nmwsyk.ttjrlk(21869), ver, GetMacOsFlavor(ver));
            }

            return null;
        }

        internal static EnvironmentInfo DetectContainer()
        {
            var ver = GetOsVersion();
            if (ver != null)
            {
                return new EnvironmentInfo(nmwsyk.ttjrlk(21860), nmwsyk.ttjrlk(21823), ver);
            }

            return null;
        }

        internal static EnvironmentInfo DetectWindows()
        {
            var ver = GetWindowsVersion();
            if (ver == null)
            {
                return null;
            }

            return new EnvironmentInfo(nmwsyk.ttjrlk(21813), nmwsyk.ttjrlk(21785), ver, GetWindowsFlavor(ver));
        }

        internal static global::System.Version GetWindowsVersion()
        {
            return System.Environment.OSVersion.Version;
        }

        internal static bool TryReadOsRelease(out string name, out global::System.Version version)
        {
            name = null;
            version = null;
            string path = nmwsyk.ttjrlk(21781);
            if (!File.Exists(path))
            {
                return false;
            }

            string[] lines = File.ReadAllLines(path);
            bool result = false;
            // Only lines starting with either of two prefixes reach the loop body; the name and
            // version tests inside use their own prefixes.
            foreach (string item in lines.Where(line =>
                         line.StartsWith(nmwsyk.ttjrlk(21777), StringComparison.OrdinalIgnoreCase) ||
                         line.StartsWith(nmwsyk.ttjrlk(21765), StringComparison.OrdinalIgnoreCase)))
            {
                if (item.StartsWith(nmwsyk.ttjrlk(21745),
                        StringComparison.OrdinalIgnoreCase))
                {
                    // Drops the first three characters, strips quotes, removes a fixed substring
                    // and capitalizes the rest. An empty result becomes a fixed default name.
                    string text = Capitalize(item.Substring(3).Trim('"', '\'')
                        .Replace(nmwsyk.ttjrlk(21734), string.Empty));
                        name = (string.IsNullOrEmpty(text) ? nmwsyk.ttjrlk(21726) : text);
                }

                if (!item.StartsWith(nmwsyk.ttjrlk(21706),
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The value starts after a fixed 11-character prefix; an empty value is replaced
                // by a fixed default.
                string versionText = item.Substring(11).Trim('"', '\'')
                    .Replace(nmwsyk.ttjrlk(21734), string.Empty);
                versionText = ((versionText == string.Empty) ? nmwsyk.ttjrlk(21690) : versionText);
                // When the text lacks a given substring, a fixed suffix is appended before
                // parsing.
                if (versionText.IndexOf(nmwsyk.ttjrlk(21673),
                        StringComparison.OrdinalIgnoreCase) < 0)
                {
                    versionText += nmwsyk.ttjrlk(21660);
                }

                // Each version line overwrites both result and version, so the last one in the
                // file decides. A failed parse leaves version null and result false.
                result = global::System.Version.TryParse(versionText, out version);
            }

            // Success needs both a name line and a last version line that parsed.
            return name != null && result;
        }

        private static string GetFunctionsFlavor(global::System.Version version)
        {
            if (version == null)
            {
                return null;
            }

            // Majors outside 5 to 15 map to null; for example, version 10.0.x selects the entry
            // for 10.
            return version.Major switch
            {
                5 => nmwsyk.ttjrlk(20784),
                6 => nmwsyk.ttjrlk(20745),
                7 => nmwsyk.ttjrlk(20741),
                8 => nmwsyk.ttjrlk(20642),
                9 => nmwsyk.ttjrlk(20635),
                10 => nmwsyk.ttjrlk(20551),
                11 => nmwsyk.ttjrlk(20533),
                12 => nmwsyk.ttjrlk(20517),
                13 => nmwsyk.ttjrlk(20511),
                14 => nmwsyk.ttjrlk(21487),
                15 => nmwsyk.ttjrlk(21454),
                _ => null,
            };
        }

        private static string GetLinuxFlavor(string name, global::System.Version version)
        {
            if (name == null || version == null)
            {
                return null;
            }

            string id = name.ToLowerInvariant();
            // Only two ids have tables; any other name gets a null flavor.
            if (id == nmwsyk.ttjrlk(21402))
            {
                return version.Major switch
                {
                    13 => nmwsyk.ttjrlk(21354),
                    12 => nmwsyk.ttjrlk(21335),
                    11 => nmwsyk.ttjrlk(21302),
                    10 => nmwsyk.ttjrlk(21281),
                    9 => nmwsyk.ttjrlk(21286),
                    8 => nmwsyk.ttjrlk(21278),
                    _ => null,
                };
            }

            if (id == nmwsyk.ttjrlk(21365))
            {
                // Only the listed majors match; for example, 19 or 24 yields null.
                return version.Major switch
                {
                    16 => nmwsyk.ttjrlk(21271),
                    18 => nmwsyk.ttjrlk(21260),
                    20 => nmwsyk.ttjrlk(21253),
                    21 => nmwsyk.ttjrlk(21243),
                    22 => nmwsyk.ttjrlk(21235),
                    23 => nmwsyk.ttjrlk(21213),
                    _ => null,
                };
            }

            return null;
        }

        internal static global::System.Version GetOsVersion()
        {
            return System.Environment.OSVersion.Version;
        }

        private static string GetMacOsFlavor(global::System.Version version)
        {
            // Major 10 is split by minor, so 10.15 and 10.0 each have entries while 10.16 returns
            // null. Majors other than 10 to 14 return null. A null version would throw here.
            return version.Major switch
            {
                14 => nmwsyk.ttjrlk(21178),
                13 => nmwsyk.ttjrlk(21159),
                12 => nmwsyk.ttjrlk(21126),
                11 => nmwsyk.ttjrlk(21105),
                10 => version.Minor switch
                {
                    15 => nmwsyk.ttjrlk(21099),
                    14 => nmwsyk.ttjrlk(21090),
                    13 => nmwsyk.ttjrlk(21083),
                    12 => nmwsyk.ttjrlk(21058),
                    11 => nmwsyk.ttjrlk(21029),
                    10 => nmwsyk.ttjrlk(21011),
                    9 => nmwsyk.ttjrlk(21002),
                    8 => nmwsyk.ttjrlk(28152),
                    7 => nmwsyk.ttjrlk(28139),
                    6 => nmwsyk.ttjrlk(28132),
                    5 => nmwsyk.ttjrlk(28110),
                    4 => nmwsyk.ttjrlk(28065),
                    3 => nmwsyk.ttjrlk(28059),
                    2 => nmwsyk.ttjrlk(28051),
                    1 => nmwsyk.ttjrlk(28040),
                    0 => nmwsyk.ttjrlk(28030),
                    _ => null,
                },
                _ => null,
            };
        }

        private static string GetWindowsFlavor(global::System.Version version)
        {
            // Windows gets no flavor; the constructor turns this null into an empty string.
            return null;
        }

        private static string Capitalize(string value)
        {
            // For example, "mYOS" becomes "Myos". An empty string comes back unchanged, and null
            // throws.
            if (value.Length > 0)
            {
                return char.ToUpperInvariant(value[0]).ToString() + value.Substring(1).ToLowerInvariant();
            }

            return value.ToUpperInvariant();
        }

        public static EnvironmentType DetectEnvironmentType()
        {
            // Containers are tested first, then the functions host, then an environment-variable
            // test for Windows, then file probes for Linux and macOS.
            if (EnvironmentDetection.IsDocker() || EnvironmentDetection.IsKubernetes())
            {
                return EnvironmentType.Container;
            }

            if (EnvironmentDetection.IsFunctionsHost())
            {
                return EnvironmentType.FunctionsHost;
            }

            string environmentVariable = Environment.GetEnvironmentVariable(nmwsyk.ttjrlk(27947));
            // Windows requires the variable to be set, to contain a fixed substring and to name an
            // existing directory.
            if (!string.IsNullOrEmpty(environmentVariable) && environmentVariable.Contains(nmwsyk.ttjrlk(27943)) && Directory.Exists(environmentVariable))
            {
                return EnvironmentType.Windows;
            }

            // If this file exists but its text lacks the expected prefix, the result is Unknown
            // and the macOS probe below is never reached.
            if (File.Exists(nmwsyk.ttjrlk(27934)))
            {
                string text = File.ReadAllText(nmwsyk.ttjrlk(27934));
                if (text.StartsWith(nmwsyk.ttjrlk(27910), StringComparison.OrdinalIgnoreCase))
                {
                    return EnvironmentType.Linux;
                }

                return EnvironmentType.Unknown;
            }

            if (File.Exists(nmwsyk.ttjrlk(27848)))
            {
                // The file's existence is the deciding test here, since DetectMacOs needs only a
                // non-null OS version.
                if (DetectMacOs() != null)
                {
                    return EnvironmentType.MacOs;
                }

                return EnvironmentType.Unknown;
            }

            return EnvironmentType.Unknown;
        }

        /// <summary>
        /// Detect maps Unknown to null.
        /// </summary>
        public enum EnvironmentType
        {
            Windows,
            Linux,
            FunctionsHost,
            MacOs,
            Container,
            Unknown
        }
    }
}
