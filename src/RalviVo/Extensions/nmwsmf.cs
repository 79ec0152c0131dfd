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
namespace IronSoftware.Deployment
{
    /// <summary>
    /// Wraps the OS loader. Subclasses supply the raw load, free and symbol calls, and the public
    /// methods add argument checks and one retry.
    /// </summary>
    internal abstract class LibraryLoader
    {
        public abstract string GetErrorMessage();

        protected abstract IntPtr CoreLoadNativeLibrary(string path);
        protected abstract void CoreFreeNativeLibrary(IntPtr handle);
        protected abstract IntPtr CoreLoadFunctionPointer(IntPtr handle,
            string functionName);

        public virtual IntPtr LoadNativeLibrary(string path)
        {
            var handle = IntPtr.Zero;
            // The load is tried twice. A first failure is swallowed, and only the second attempt's
            // exception reaches the caller.
            for (var attempt = 0; attempt < 2; attempt++)
                try
                {
                    handle = CoreLoadNativeLibrary(path);
                    break;
                }
                catch
                {
                    if (attempt == 1) throw;
                }

            return handle;
        }

        public virtual IntPtr LoadFunctionPointer(IntPtr handle, string functionName)
        {
            if (string.IsNullOrEmpty(functionName))
                throw new ArgumentException("Parameter must not be null or empty.", nameof(functionName));

            return CoreLoadFunctionPointer(handle, functionName);
        }

        public virtual void FreeNativeLibrary(IntPtr handle)
        {
            // A zero handle is rejected before it reaches the OS free call.
            if (handle == IntPtr.Zero)
                throw new ArgumentException("Parameter must not be zero.", nameof(handle));

            CoreFreeNativeLibrary(handle);
        }

        /// <summary>
        /// Only deiajl gets the Windows loader. Every other value, including ones not listed, falls
        /// through to the Unix loader.
        /// </summary>
        public static LibraryLoader GetPlatformDefaultLoader()
        {
            switch (nmwsml.rmoiax())
            {
                case nmwsml.gicogr.deiajl:
                {
                    return new Win32LibraryLoader();
                }
                case nmwsml.gicogr.deiajm:
                case nmwsml.gicogr.deiajn:
                case nmwsml.gicogr.deiajo:
                case nmwsml.gicogr.deiajp:
                case nmwsml.gicogr.deiajq:
                default:
                {
                    return new UnixLibraryLoader();
                }
            }
        }

        private class Win32LibraryLoader : LibraryLoader
        {
            protected override void CoreFreeNativeLibrary(IntPtr handle)
            {
                Kernel32.FreeLibrary(handle);
            }

            protected override IntPtr CoreLoadFunctionPointer(IntPtr handle, string functionName)
            {
                return Kernel32.GetProcAddress(handle, functionName);
            }

            public override string GetErrorMessage()
            {
                // Reads the thread's last Win32 error, so this must run straight after the failing
                // call.
                string message =
                    new System.ComponentModel.Win32Exception(
                        Marshal.GetLastWin32Error()).Message;
                return message;
            }
            protected override IntPtr CoreLoadNativeLibrary(
                string path)
            {
                Logger.Log(
                    string.Format(
                        "Attempting to load Windows library '{0}'", path), 
                        ConsoleColor.DarkYellow
                );

                // Dependencies of the library are also searched for in the library's own folder,
                // besides the default directories.
                var handle = Kernel32.LoadLibraryEx(
                        path,
                        IntPtr.Zero, // `hFile` isn't currently used
                        Kernel32.LoadLibraryFlags.LOAD_LIBRARY_SEARCH_DEFAULT_DIRS |
                        Kernel32.LoadLibraryFlags.LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR
                    );
                
                if (handle == IntPtr.Zero)
                {
                    // The error is read before logging, because the logging call could replace the
                    // last-error value.
                    string errorMessage = GetErrorMessage();

                    Logger.Log(
                        string.Format(
                            "Error while loading '{0}' via Kernel32 : '{1}'", 
                            path, errorMessage),
                        ConsoleColor.DarkYellow
                    );

                    throw new nmwsmr(errorMessage);

                }

                return handle;
            }
        }

        private class UnixLibraryLoader : LibraryLoader
        {
            /// <summary>
            /// Once set, this stays set for the life of this loader, and every later dlopen, dlsym,
            /// dlclose and dlerror call goes through Libdl2.
            /// </summary>
            private bool _useLibdl2;
            private const string ERR_LIBDL = "Unable to load shared library 'libdl' or one of its dependencies.";

            protected override void CoreFreeNativeLibrary(IntPtr handle)
            {
                if (_useLibdl2)
                    Libdl2.dlclose(handle);
                else
                    Libdl.dlclose(handle);
            }

            protected override IntPtr CoreLoadNativeLibrary(string path)
            {
                Logger.Log(
                    string.Format(
                        "Attempting to load Unix library '{0}'", path),
                    ConsoleColor.DarkYellow
                );
                IntPtr handle;
                try
                {
                    // RTLD_NOW resolves all symbols at load time, so unresolved symbols fail here
                    // rather than at the first call.
                    handle = Libdl.dlopen(path, Libdl.RTLD_NOW);
                }
                catch (Exception ex)
                {
                    // Only a failure to load libdl itself triggers the Libdl2 fallback. Any other
                    // exception is rethrown.
                    if (ex.Message.Contains(ERR_LIBDL))
                    {
                        _useLibdl2 = true;
                        handle = Libdl2.dlopen(path, Libdl.RTLD_NOW);
                    }
                    else
                    {
                        throw ex;
                    }
                }

                if (handle == IntPtr.Zero)
                {
                    // dlerror reports the most recent failure, so it is read before anything else
                    // runs.
                    string errorMessage = GetErrorMessage();

                    Logger.Log(
                        string.Format(
                            "Error while loading '{0}' via {2} : '{1}'",
                            path, errorMessage, (_useLibdl2 ? "libdl2" : "libdl")),
                        ConsoleColor.DarkYellow
                    );

                    throw new nmwsmr(errorMessage);
                }

                Logger.Log(string.Format("Unix library '{0}' load result {1}",
                    path, handle), ConsoleColor.DarkYellow);
                return handle;
            }

            /// <summary>
            /// A missing symbol comes back as IntPtr.Zero rather than as an exception.
            /// </summary>
            protected override IntPtr CoreLoadFunctionPointer(IntPtr handle, string functionName)
            {
                IntPtr ptr;
                if (_useLibdl2)
                    ptr = Libdl2.dlsym(handle, functionName);
                else
                    ptr = Libdl.dlsym(handle, functionName);

                return ptr;
            }

            public override string GetErrorMessage()
            {
                IntPtr errPtr;
                if (_useLibdl2)
                {
                    errPtr = Libdl2.dlerror();
                }
                else
                {
                    try
                    {
                        errPtr = Libdl.dlerror();
                    }
                    catch (Exception ex)
                    {
                        // This fallback reads the error through Libdl2 but leaves _useLibdl2
                        // unchanged.
                        if (ex.Message.Contains(ERR_LIBDL))
                        {
                            errPtr = Libdl2.dlerror();
                        }
                        else
                        {
                            throw ex;
                        }
                    }
                }

                // When dlerror has nothing to report, errPtr is IntPtr.Zero and the message is
                // null.
                var message = Marshal.PtrToStringAnsi(errPtr);

                return message;
            }

        }

    }
}
