/*
 * Loads and frees native libraries and resolves function pointers through a platform loader picked
 * by GetPlatformDefaultLoader: a Kernel32-based loader for the deiajl case and a dl-based loader
 * for every other value. The public virtual methods check arguments or retry, then hand off to the
 * protected Core methods each nested loader overrides. Callers load a library to get a handle,
 * resolve symbols from it and free it. On Unix the loader remembers which dl library it switched
 * to, so all three calls for a handle must go through the same instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using RalviVo.Extensions;

namespace IronSoftware.Deployment
{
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
            // Tries the load at most twice: a first failure is swallowed and retried, and only the
            // second one propagates. For example, if the first call throws and the second returns
            // a handle, that handle is returned.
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
            // Null or empty names are refused before the platform lookup; the handle is passed
            // through unchecked.
            if (string.IsNullOrEmpty(functionName))
                throw new ArgumentException("Parameter must not be null or empty.", nameof(functionName));

            return CoreLoadFunctionPointer(handle, functionName);
        }

        public virtual void FreeNativeLibrary(IntPtr handle)
        {
            // A zero handle names no loaded library, so it is refused before the platform free
            // call.
            if (handle == IntPtr.Zero)
                throw new ArgumentException("Parameter must not be zero.", nameof(handle));

            CoreFreeNativeLibrary(handle);
        }

        public static LibraryLoader GetPlatformDefaultLoader()
        {
            // Only deiajl yields the Windows loader; the five listed values and any unlisted value
            // all fall through to the Unix loader.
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

            /// <summary>
            /// Turns the last Win32 error code into its system text, so it has to run straight
            /// after the failing call, before another native call replaces that code.
            /// </summary>
            public override string GetErrorMessage()
            {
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

                var handle = Kernel32.LoadLibraryEx(
                        path,
                        IntPtr.Zero, // `hFile` isn't currently used
                        Kernel32.LoadLibraryFlags.LOAD_LIBRARY_SEARCH_DEFAULT_DIRS |
                        Kernel32.LoadLibraryFlags.LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR
                    );
                
                // A zero handle means the load failed; the error text is read at once and thrown
                // as nmwsmr, which LoadNativeLibrary catches and retries on the first attempt.
                if (handle == IntPtr.Zero)
                {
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
            /// Set once Libdl can't be loaded; from then on close, symbol lookup and error reads on
            /// this instance go through Libdl2. It is never cleared.
            /// </summary>
            private bool _useLibdl2;
            /// <summary>
            /// Matched against exception messages to tell a missing libdl apart from other
            /// failures.
            /// </summary>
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
                // The first dlopen goes through Libdl; if that throws because libdl itself is
                // missing, the flag is set and the same call is repeated through Libdl2, while any
                // other exception is rethrown.
                try
                {
                    handle = Libdl.dlopen(path, Libdl.RTLD_NOW);
                }
                catch (Exception ex)
                {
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

                // dlopen signals failure by returning zero rather than throwing, so the dlerror
                // text is thrown as nmwsmr and the log names whichever dl library was used.
                if (handle == IntPtr.Zero)
                {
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
                    // Before any switch, the Libdl call itself may throw the missing-libdl error;
                    // Libdl2 is then asked instead, without setting the flag.
                    try
                    {
                        errPtr = Libdl.dlerror();
                    }
                    catch (Exception ex)
                    {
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

                var message = Marshal.PtrToStringAnsi(errPtr);

                return message;
            }

        }

    }
}
