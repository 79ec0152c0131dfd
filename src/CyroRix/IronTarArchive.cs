/*
 * Builds tar archives in memory with SharpZipLib's TarOutputStream. Each Add reads a file whole
 * and writes its header and data into _internalStream right away; SaveAs then closes the tar
 * stream and writes the buffered bytes to disk, so all Add calls must come before it. Folder paths
 * are expanded to the files directly inside them, and entries are named by file name only. The
 * static ExtractArchiveToDirectory reads a tar from disk entry by entry and writes each file under
 * a target folder, refusing paths that would leave it.
 */
using ICSharpCode.SharpZipLib.Tar;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace CyroRix
{
    public class IronTarArchive : IronBaseArchive
    {
        /// <summary>
        /// Entries are written into _internalStream as they are added, with names encoded in the
        /// system default encoding.
        /// </summary>
        private TarOutputStream tarOutputStream;

        /// <summary>
        /// Empty archive with no stored path, so Save throws and only SaveAs can write it.
        /// </summary>
        public IronTarArchive()
        {
            _internalStream = new MemoryStream();
            tarOutputStream = new TarOutputStream(_internalStream, System.Text.Encoding.Default);
        }

        /// <summary>
        /// ArchivePath becomes the Save() target, or for a folder the folder's path with ".tar"
        /// appended. The path is also read as input: an existing file, or every file under a
        /// folder, is added as an entry of the new archive. It is not parsed as an existing tar.
        /// </summary>
        public IronTarArchive(string ArchivePath)
        {
            if (string.IsNullOrWhiteSpace(ArchivePath))
                throw new ArgumentException("(CyroRix) " + ArchivePath + " must not be empty");

            // Example: the folder C:\data\ becomes C:\data.tar once trailing separators are
            // trimmed. A file path is kept as is, so Save overwrites that input file with the new
            // tar.
            _storedArchivePath = Directory.Exists(ArchivePath) ? ArchivePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + ".tar" : ArchivePath;
            _internalStream = new MemoryStream();
            tarOutputStream = new TarOutputStream(_internalStream, System.Text.Encoding.Default);

            var paths = GetValidFilePathsFromFolderOrFilePath(new string[] { ArchivePath });
            foreach (string filePath in paths)
            {
                Add(filePath);
            }
        }

        public static IronTarArchive FromFile(string FilePath)
        {
            return FromFiles(new string[] { FilePath });
        }

        /// <summary>
        /// Paths are expanded here and again inside Add; for a file path the second pass just
        /// returns it unchanged.
        /// </summary>
        public static IronTarArchive FromFiles(string[] Paths)
        {
            Assert.WhiteListed(MethodBase.GetCurrentMethod(), Array.Empty<object>());
            IronTarArchive tarArchive = new IronTarArchive();
            var paths = GetValidFilePathsFromFolderOrFilePath(Paths);
            foreach (string filePath in paths)
            {
                tarArchive.Add(filePath);
            }

            return tarArchive;
        }

        [Obsolete("AddArchiveEntry is deprecated Please use Add() instead")]
        public void AddArchiveEntry(string EntryFilePath)
        {
            var paths = GetValidFilePathsFromFolderOrFilePath(new string[] { EntryFilePath });
            foreach (string filePath in paths)
            {
                using (FileStream fs = File.OpenRead(filePath))
                {
                    byte[] buffer = new byte[fs.Length];
                    fs.Read(buffer, 0, buffer.Length);

                    TarEntry entry = TarEntry.CreateTarEntry(Path.GetFileName(filePath));
                    entry.Size = buffer.Length;
                    tarOutputStream.PutNextEntry(entry);
                    tarOutputStream.Write(buffer, 0, buffer.Length);
                }
                tarOutputStream.CloseEntry();
            }
        }

        /// <summary>
        /// Writes at once, unlike the zip Add: the whole file is read into memory, then the header
        /// with its size is written, then the data. Size must be set before PutNextEntry because
        /// the header carries it, and CloseEntry pads the entry out to the tar block size.
        /// </summary>
        public void Add(string EntryFilePath)
        {
            Assert.WhiteListed(MethodBase.GetCurrentMethod(), Array.Empty<object>());
            var paths = GetValidFilePathsFromFolderOrFilePath(new string[] { EntryFilePath });
            foreach (string filePath in paths)
            {
                using (FileStream fs = File.OpenRead(filePath))
                {
                    byte[] buffer = new byte[fs.Length];
                    fs.Read(buffer, 0, buffer.Length);

                    TarEntry entry = TarEntry.CreateTarEntry(Path.GetFileName(filePath));
                    entry.Size = buffer.Length;
                    tarOutputStream.PutNextEntry(entry);
                    tarOutputStream.Write(buffer, 0, buffer.Length);
                }
                tarOutputStream.CloseEntry();
            }
        }

        /// <summary>
        /// After each GetNextEntry, tarStream.Read returns that entry's data until it gives 0 at
        /// the entry's end.
        /// </summary>
        public static void ExtractArchiveToDirectory(string ArchiveSourcePath, string SaveDirectoryPath)
        {
            Assert.WhiteListed(MethodBase.GetCurrentMethod(), Array.Empty<object>());
            if (!File.Exists(ArchiveSourcePath))
                throw new Exception("Could not find " + ArchiveSourcePath + " to extract");

            License.CheckLicense();

            if (Directory.Exists(SaveDirectoryPath) == false)
                Directory.CreateDirectory(SaveDirectoryPath);

            using (System.IO.FileStream filestream = File.OpenRead(ArchiveSourcePath))
            using (var tarStream = new TarInputStream(filestream, System.Text.Encoding.Default))
            {
                TarEntry entry;
                while ((entry = tarStream.GetNextEntry()) != null)
                {
                    // An entry whose name ends in a separator has an empty file name, so only its
                    // folder is created.
                    string directoryName = Path.GetDirectoryName(entry.Name);
                    string fileName = Path.GetFileName(entry.Name);

                    // create directory
                    if (directoryName.Length > 0)
                    {
                        // The folder and the file path both pass the containment check, so a name
                        // such as ../x throws.
                        Directory.CreateDirectory(GetExtractionPath(SaveDirectoryPath, directoryName));
                    }

                    if (fileName != String.Empty)
                    {
                        using (System.IO.FileStream outputStream = File.Create(GetExtractionPath(SaveDirectoryPath, entry.Name)))
                        {
                            var size = 2048;
                            var data = new byte[2048];
                            while (true)
                            {
                                size = tarStream.Read(data, 0, data.Length);
                                if (size > 0)
                                {
                                    outputStream.Write(data, 0, size);
                                }
                                else
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same containment check as the zip extractor: a trailing separator is added to the base,
        /// then the resolved path must start with it.
        /// </summary>
        private static string GetExtractionPath(string SaveDirectoryPath, string EntryName)
        {
            string basePath = Path.GetFullPath(SaveDirectoryPath);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                basePath += Path.DirectorySeparatorChar;

            string fullPath = Path.GetFullPath(Path.Combine(basePath, EntryName));
            if (!fullPath.StartsWith(basePath, StringComparison.Ordinal))
                throw new IOException("(CyroRix) The entry " + EntryName + " would be extracted outside of " + SaveDirectoryPath);

            return fullPath;
        }

        /// <summary>
        /// Reads names from the file at the stored path on disk, not from the in-memory stream, so
        /// it lists what was last saved there; it throws when that file is missing or no path is
        /// stored.
        /// </summary>
        public List<string> GetArchiveEntryNames()
        {
            try
            {
                List<string> entryNames = new List<string>();

                using (FileStream fileStream = File.OpenRead(_storedArchivePath))
                using (TarInputStream tarStream = new TarInputStream(fileStream, System.Text.Encoding.Default))
                {
                    TarEntry entry;
                    while ((entry = tarStream.GetNextEntry()) != null)
                    {
                        entryNames.Add(entry.Name);
                    }
                }

                return entryNames;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Same expansion as the zip helper: only files directly inside a folder, and a generic
        /// Exception for any failure other than a missing path.
        /// </summary>
        private static string[] GetValidFilePathsFromFolderOrFilePath(string[] Paths)
        {
            License.CheckLicense();
            try
            {
                List<string> paths = new List<string>();

                foreach (var path in Paths)
                {
                    if (File.Exists(path))
                    {
                        paths.Add(path);
                    }
                    else if (Directory.Exists(path))
                    {
                        var files = Directory.GetFiles(path);
                        foreach (var file in files)
                        {
                            paths.AddRange(GetValidFilePathsFromFolderOrFilePath(new string[] { file }));
                        }
                    }
                    else
                    {
                        throw new FileNotFoundException($"CyroRix: CreateZipFromFilePaths can only take existing files or folders, {path} does not exist");
                    }
                }

                return paths.ToArray();
            }
            catch (FileNotFoundException ex)
            {
                throw new FileNotFoundException(ex.Message);
            }
            catch
            {
                throw new Exception("CyroRix: Not a valid file or folder path");
            }
        }

        /// <summary>
        /// Only sets the flag; later calls return at once.
        /// </summary>
        public override void Dispose()
        {

            if (isDisposed)
                return;

            isDisposed = true;
        }

        /// <summary>
        /// Closing the tar stream writes its end-of-archive blocks, which is why every Add must
        /// come before this.
        /// </summary>
        public override void SaveAs(string Path)
        {
            Assert.WhiteListed(MethodBase.GetCurrentMethod(), Array.Empty<object>());
            if (_internalStream == null)
                throw new ArgumentNullException();

            //The following 2 lines are absolutely necessary to flush the stream and create a correct Tar archive
            tarOutputStream.Flush();
            _internalStream.Flush();

            tarOutputStream.Close();

            // An existing file at Path is deleted and rewritten, which lets Save overwrite its own
            // input file.
            if (File.Exists(Path))
            {
                IronSoftware.Logger.Log($"{Path} already exists, we are overwriting it, Please specify a new file name if you wish to keep both archives  ", ConsoleColor.DarkYellow);
                File.Delete(Path);
            }

            using (var file = new FileStream(Path, FileMode.CreateNew))
            {
                // ToArray still returns the bytes even if the MemoryStream was closed together
                // with the tar stream.
                var bytes = _internalStream.ToArray();
                file.Write(bytes, 0, bytes.Length);
                file.Flush(true);
            }
        }

        /// <summary>
        /// Writes to the path fixed by the path constructor; an archive built without one throws
        /// here.
        /// </summary>
        public override void Save()
        {
            if (_storedArchivePath == null)
                throw new ArgumentException("There is no stored ZipArchive Path to overwrite in this ZipArchive, Please use SaveAs() and specify a new save path");

            SaveAs(_storedArchivePath);
        }
    }
}
