/*
 * Provides a deployment candidate for a directory that already exists, plus helpers that extract
 * zip archives into a directory. LocalDeployment does nothing on Deploy or Cleanup, uses the given
 * path as both its Name and its Path, and reports itself deployed when that directory exists.
 * ZipUnpacker resolves each entry under the destination and rejects paths that leave it. It skips
 * entries whose existing file already has the same length, and wraps any failure in
 * NoSuitableDeploymentFound.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;

namespace RalviVo.Extensions
{
    // from disk. Locally deployed instances. Zero or more.
    internal class LocalDeployment : IDeployment
    {
        // Important to have both of these variables,
        // but typically they'll be the same value
        private readonly string _name;

        /// <summary>
        /// The shown constructor sets both fields from the same argument.
        /// </summary>
        private readonly string _path;
        /// <summary>
        /// Returns null, so this candidate offers no assembly to search for resources.
        /// </summary>
        public Assembly Assembly => null;
        public string DeploymentName => _name;
        public virtual string ActualPath => Path;
        /// <summary>
        /// Only the directory's existence is checked, not its contents.
        /// </summary>
        public bool IsDeployed => Directory.Exists(Path);
        public string Name => Path;
        public string Path => _path;

        public LocalDeployment(string path)
        {
            _name = path;
            _path = path;
        }

        // nothing to clean up - this is a local deployment
        public void Cleanup()
        {
        }

        // nothing to do - this is a local deployment
        public void Deploy()
        {
        }

        /// <summary>
        /// The message embeds the path and the exception text, then adds a support contact line;
        /// the fourth part passed to the builder is empty.
        /// </summary>
        public string GetPlatformSpecificErrorMessage(Exception e)
        {
            string msg1 = "Failed to deploy library from '" + Path + "' due to the following error:\r\n\r\n";
            string msg2 = "\r\n\r\nPlease consult the documentation or contact:";
            string msg3 = "support@vendor.example";
            string msg4 = string.Empty;
            string message = ErrorMessageBuilder.Build(msg1 + e.Message + msg2, msg3, msg4, null);
            return message;
        }

        public override string ToString()
        {
            return Path ?? "";
        }
    }

    internal class ZipUnpacker
    {
        public static void UnpackFile(string path, string destination)
        {
            // Note: This class is written defensively because we don't want to mid-way
            //       extract unsupported binaries for this OS (eg windows code on a mac)

            // Locks on the interned destination string, so two callers with equal paths block
            // each other.
            var lockpath = string.Intern(destination);
            // Holding this lock during extraction serializes callers that pass equal destination
            // strings.
            lock (lockpath)
            {
                try
                {
                    using (var archive = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        //use System.Io.Compression
                        using (var zipped = new System.IO.Compression.ZipArchive(archive, System.IO.Compression.ZipArchiveMode.Read, leaveOpen: false))
                        {
                            foreach (var fileEntry in zipped.Entries)
                            {
                                string filePath = GetEntryPath(destination, fileEntry.FullName);

                                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(filePath));
                                // Directory entries (empty Name) and zero-length files are never
                                // written, but their parent directories are still created on the
                                // line above.
                                if (fileEntry.Length != 0 && !string.IsNullOrEmpty(fileEntry.Name))
                                {
                                    if (File.Exists(filePath))
                                    {
                                        var fileSize = new FileInfo(filePath).Length;
                                        // Only the length is compared, so an existing 1024-byte
                                        // file is kept when the entry is also 1024 bytes.
                                        if (fileSize == fileEntry.Length) continue;
                                    }
                                    // Passing true overwrites an existing file whose length
                                    // differs.
                                    fileEntry.ExtractToFile(filePath, true);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any error, including a rejected entry path, is wrapped here, and files
                    // extracted before the failure stay on disk.
                    throw new NoSuitableDeploymentFound("Failed to unpack embedded zip file", e);
                }
            }
        }

        /// <summary>
        /// Because leaveOpen is false, disposing the ZipArchive also disposes the caller's stream.
        /// </summary>
        public static void UnpackStream(Stream path, string destination)
        {
            var lockpath = destination;
            lock (lockpath)
            {
                try
                {
                    using (var zipped = new System.IO.Compression.ZipArchive(path, System.IO.Compression.ZipArchiveMode.Read, leaveOpen: false))
                    {
                        foreach (var fileEntry in zipped.Entries)
                        {
                            string filePath = GetEntryPath(destination, fileEntry.FullName);
                            // On non-Windows systems, each ".dll" in the full path becomes ".ro";
                            // for example, "/tmp/x/a.dll" becomes "/tmp/x/a.ro".
                            if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                            {
                                filePath = filePath.Replace(".dll", ".ro");
                            }

                            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(filePath));
                            if (fileEntry.Length != 0 && !string.IsNullOrEmpty(fileEntry.Name))
                            {
                                if (File.Exists(filePath))
                                {
                                    var fileSize = new FileInfo(filePath).Length;
                                    if (fileSize == fileEntry.Length) continue;
                                }
                                fileEntry.ExtractToFile(filePath, true);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    throw new NoSuitableDeploymentFound("Failed to unpack zip package (stream)", e);
                }
            }
        }

        /// <summary>
        /// The trailing separator keeps a sibling such as "/out2" from passing the prefix test for
        /// the root "/out". For example, "lib/a.so" resolves to "/out/lib/a.so", while "../a.so"
        /// resolves outside the root and throws IOException.
        /// </summary>
        private static string GetEntryPath(string destination, string entryName)
        {
            string root = System.IO.Path.GetFullPath(destination);
            if (!root.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(System.IO.Path.AltDirectorySeparatorChar.ToString()))
            {
                root += System.IO.Path.DirectorySeparatorChar;
            }

            string filePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, entryName));
            if (!filePath.StartsWith(root, StringComparison.Ordinal))
            {
                throw new IOException($"Zip entry '{entryName}' is outside the target directory '{root}'");
            }

            return filePath;
        }
    }
}
