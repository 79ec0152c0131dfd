/*
 * Builds a platform-specific file path from a library name and an optional directory and wraps it
 * in a NativeLibrary. The name is checked first, then the suffix chosen by nmwsml.rmoiax is
 * appended, and a given directory must already hold the file. A static dictionary keyed by library
 * name is searched before a new library is created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace RalviVo.Extensions
{
    internal class NativeLibraryProvider
    {

        static readonly Dictionary<string, IronSoftware.Deployment.NativeLibrary>
            LoadedLibraries =
                new Dictionary<string, IronSoftware.Deployment.NativeLibrary>();

        public IronSoftware.Deployment.NativeLibrary LoadLibrary(string libraryName, string directory = null)
        {
            if (string.IsNullOrWhiteSpace(libraryName)) throw new ArgumentException(
                nmwsyk.ttjrlk(23404),
                nmwsyk.ttjrlk(23367));

            string libraryPath;
            if (string.IsNullOrWhiteSpace(directory))
            {
                // Without a directory only the suffixed name is passed on, so the search is left
                // to the platform loader.
                libraryPath = libraryName + GetLibrarySuffix();
            }
            else
            {
                libraryPath =
                    Path.Combine(directory, libraryName 
                                         + GetLibrarySuffix());
                if (!File.Exists(libraryPath))
                    throw new nmwsms(
                        nmwsyk.ttjrlk(23354) + libraryPath +
                        nmwsyk.ttjrlk(23316));
            }

            IronSoftware.Deployment.NativeLibrary library;
            // The cache is keyed by the bare name, without suffix or directory.
            if (!LoadedLibraries.TryGetValue(libraryName, out library))
                library = CreateNativeLibrary(libraryPath);

            return library;
        }

        protected virtual string GetLibrarySuffix() 
        {
            // deiajm, deiajn, deiajq and any unlisted value share one suffix, while deiajl and the
            // deiajo/deiajp pair each get their own.
            switch (nmwsml.rmoiax())
            {
                case nmwsml.gicogr.deiajl:
                    return nmwsyk.ttjrlk(23318);
                case nmwsml.gicogr.deiajm:
                case nmwsml.gicogr.deiajn:
                    return nmwsyk.ttjrlk(23309);
                case nmwsml.gicogr.deiajo:
                case nmwsml.gicogr.deiajp:
                    return nmwsyk.ttjrlk(23297);
                case nmwsml.gicogr.deiajq:
                default: 
                    return nmwsyk.ttjrlk(23309);
            }
        }

        protected virtual IronSoftware.Deployment.NativeLibrary CreateNativeLibrary(
                                        string libraryPath)
        {
            var library = new IronSoftware.Deployment.NativeLibrary(libraryPath);
            // The discarded read of Handle is kept for its side effect and happens before the
            // success message is logged.
            _ = library.Handle;
            
            IronSoftware.Logger.Log(
                nmwsyk.ttjrlk(23302) 
                + libraryPath
                + nmwsyk.ttjrlk(23248),
                ConsoleColor.DarkYellow);
            return library;
        }
    }
}
