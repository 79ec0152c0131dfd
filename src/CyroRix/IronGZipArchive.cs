namespace CyroRix
{
    using ICSharpCode.SharpZipLib.Core;
    using ICSharpCode.SharpZipLib.GZip;
    using ICSharpCode.SharpZipLib.Tar;
    using IronSoftware;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;

    /// <summary>
    /// IronGZipArchive contains one or more compressed files and Or folder.
    /// </summary>
    /// <example>
    /// 
    /// <code>
    /// using System.IO;
    /// using CyroRix;
    /// 
    /// // Construct a new Archive
    /// var MyZip = new CyroRix.IronGZipArchive();
    /// // Add a file to the archive
    /// MyZip.Add("C:/Path/To/Archive/File.zip");
    /// // Save Archive to Location
    /// MyZip.SaveAs("C:/Path/To/Save/Archive/Archive.zip");
    /// </code>
    /// </example>
    public partial class IronGZipArchive : IronBaseArchive
    {
        /// <summary>
        /// Constructs a new instance of GZipArchive Class
        /// </summary>
        /// <param name="Compression">Compression ratio between 0 (better compression) and 9 (faster speed).</param>
        public IronGZipArchive(int Compression = 9)
        {
            // Rejects values outside 0 to 9; 0 is then raised to level 1 by the check below, so 0
            // and 1 behave the same. The branch for values above 9 can never be reached after this
            // check.
            if (Compression < 0 || Compression > 9)
                throw new ArgumentException($"invalid_archive_compression: Compression should be between <0-9> where Lower values = better compression and higher values = faster speed. Input was <{Compression}>");
            _internalStream = new MemoryStream();
            // The deflate level is applied right after the stream is created, before any data is
            // written.
            gZipStream = new GZipOutputStream(_internalStream);
            if (Compression < 1)
                gZipStream.SetLevel(1);
            else if (Compression > 9)
                gZipStream.SetLevel(9);
            else
                gZipStream.SetLevel(Compression);
        }

        /// <summary>
        /// Construct a new Zip Archive
        /// </summary>
        /// <param name="ArchivePath">OutPut File destination</param>
        /// <param name="Compression">Compression ratio between 0 (better compression) and 9 (faster speed).</param>
        public IronGZipArchive(string ArchivePath, int Compression = 9)
        {
            if (string.IsNullOrWhiteSpace(ArchivePath))
                throw new ArgumentException("invalid_archive: " + ArchivePath + " Archive can not be empty or null");
            if (Compression < 0 || Compression > 9)
                throw new ArgumentException($"invalid_archive_compression: Compression should be between <0-9> where Lower values = better compression and higher values = faster speed. Input was <{Compression}>");
            _storedArchivePath = ArchivePath;
            _internalStream = new MemoryStream();
            gZipStream = new GZipOutputStream(_internalStream);
            if (Compression < 1)
                gZipStream.SetLevel(1);
            else if (Compression > 9)
                gZipStream.SetLevel(9);
            else
                gZipStream.SetLevel(Compression);
        }

        /// <summary>
        /// Create a IronGZipArchive from a File.
        /// </summary>
        /// <param name="FilePath">File to be Stored and Compressed in new Archive.</param>
        /// <param name="Compression">Compression ratio between 0 (better compression) and 9 (faster speed).</param>
        public static IronGZipArchive FromFile(string FilePath, int Compression = 9)
        {
            // The chosen compression level is passed on to the new archive that FromFiles builds.
            return FromFiles(new string[1] { FilePath }, Compression);
        }

        /// <summary>
        /// Create a IronGZipArchive from a list of Files and Directories.
        /// </summary>
        /// <param name="Paths">Array of Files and Directories to be included in the archive</param>
        /// <param name="Compression">Compression ratio between 0 (better compression) and 9 (faster speed).</param>
        public static IronGZipArchive FromFiles(string[] Paths, int Compression = 9)
        {
            Tracer.Trace(MethodBase.GetCurrentMethod());

            // Every path goes into one gzip stream, so several files come out as a single
            // concatenated file when unpacked.
            IronGZipArchive result = new IronGZipArchive(Compression);
            foreach (string FileName in PopulateOutputFileList(Paths))
            {
                result.Add(FileName);
            }
            return result;
        }

        /// <summary>
        /// Create a IronGZipArchive from a Archive file path..
        /// </summary>
        /// <param name="EntryFilePath">Archive File.</param>
        [Obsolete("AddArchiveEntry is deprecated Please use Add() instead")]
        public void AddArchiveEntry(string EntryFilePath)
        {
            // Identical to Add apart from the tracing call.
            byte[] buffer = new byte[4096];
            foreach (string entryFilePath in PopulateOutputFileList(new[] { EntryFilePath }))
            {
                using (FileStream SourceStream = File.OpenRead(entryFilePath))
                {
                    int bytesRead;
                    do
                    {
                        // The final Read returns 0, which leads to one zero-length Write before
                        // the loop stops.
                        bytesRead = SourceStream.Read(buffer, 0, buffer.Length);
                        gZipStream.Write(buffer, 0, bytesRead);
                    } while (bytesRead > 0);
                }
            }
        }

        /// <summary>
        /// Add a File to The archive.
        /// </summary>
        /// <param name="EntryFilePath">File Path;</param>
        public void Add(string EntryFilePath)
        {
            Tracer.Trace(MethodBase.GetCurrentMethod());

            byte[] buffer = new byte[4096];
            foreach (string entryFilePath in PopulateOutputFileList(new[] { EntryFilePath }))
            {
                using (FileStream SourceStream = File.OpenRead(entryFilePath))
                {
                    int bytesRead;
                    do
                    {
                        bytesRead = SourceStream.Read(buffer, 0, buffer.Length);
                        gZipStream.Write(buffer, 0, bytesRead);
                    } while (bytesRead > 0);
                }
            }
        }

        /// <summary>
        /// Extract GZip archive to a path on Disk.
        /// </summary>
        /// <param name="ArchiveSourcePath">Source File.</param>
        /// <param name="SaveDirectoryPath">Destination File Path.</param>
        public static void ExtractArchiveToDirectory(string ArchiveSourcePath, string SaveDirectoryPath)
        {
            Tracer.Trace(MethodBase.GetCurrentMethod());

            if (!File.Exists(ArchiveSourcePath))
                throw new Exception("invalid_input: " + ArchiveSourcePath + PleaseSetValidFilePath);

            // The licence is checked after the source file is confirmed to exist.
            License.CheckLicense();


            if (!Directory.Exists(SaveDirectoryPath))
                Directory.CreateDirectory(SaveDirectoryPath);

            // Matches "x.tar.gz" (by the inner extension), "x.tgz", and a path whose own extension
            // equals DefaultTarFileExtension.
            if (Path.GetExtension(GetArchiveName(ArchiveSourcePath)) == DefaultTarFileExtension || Path.GetExtension(ArchiveSourcePath) == DefaultTarFileExtension || Path.GetExtension(ArchiveSourcePath) == ".tgz")
            {
                // The usings close the file and the gzip stream even if extraction throws.
                using (var fileStream = File.OpenRead(ArchiveSourcePath))
                using (var stream = new GZipInputStream(fileStream))
                {
                    TarArchive tarArchive = TarArchive.CreateInputTarArchive(stream, Encoding.Default);
                    tarArchive.ExtractContents(SaveDirectoryPath);
                    tarArchive.Close();
                }
            }
            else
            {
                byte[] buffer = new byte[4096];
                using (Stream CompressedInputStream = new FileStream(ArchiveSourcePath, FileMode.Open, FileAccess.Read))
                using (var gZipInputStream = new GZipInputStream(CompressedInputStream))
                using (FileStream OutputStream = File.Create(Path.Combine(SaveDirectoryPath, Path.GetFileNameWithoutExtension(ArchiveSourcePath))))
                    StreamUtils.Copy(gZipInputStream, OutputStream, buffer);
            }
        }

        /// <summary>
        /// Extract TGZ archive to a path on Disk.
        /// </summary>
        /// <param name="ArchiveSourcePath">Source File. (archive.tar.gz/archive.tgz)</param>
        /// <param name="SaveDirectoryPath">Disk directory path, where we will save the extracted directory.</param>
        public static void ExtractTGZArchiveToDirectory(string ArchiveSourcePath, string SaveDirectoryPath)
        {
            // Same as ExtractArchiveToDirectory; tar detection depends only on the file extensions
            // checked there.
            ExtractArchiveToDirectory(ArchiveSourcePath, SaveDirectoryPath);
        }
        #region Private Methods

        /// <summary>
        /// Same expansion rules as the BZip2 version: only files directly inside a folder are
        /// taken, and any path that is neither a file nor a folder throws.
        /// </summary>
        private static string[] PopulateOutputFileList(string[] inputFilePaths)
        {
            License.CheckLicense();

            try
            {
                List<string> fileList = new List<string>();
                foreach (string InputFile in inputFilePaths)
                    if (File.Exists(InputFile))
                    {
                        fileList.Add(InputFile);
                    }
                    else
                    if (Directory.Exists(InputFile))
                    {
                        foreach (string file in Directory.GetFiles(InputFile))
                            fileList.AddRange(PopulateOutputFileList(new[] { file }));
                    }
                    else
                        throw new FileNotFoundException("invalid_file: " + InputFile + " File/Directory Not Found");
                inputFilePaths = fileList.ToArray();
            }
            catch (FileNotFoundException ex)
            {
                throw new FileNotFoundException(ex.Message);
            }
            catch
            {
                throw new Exception("Something went wrong can not Compress File: Please check you have permission to Source File to destination file");
            }

            return inputFilePaths;
        }

        /// <summary>
        /// Removes only the last extension, so "a.tar.gz" becomes "a.tar" for the tar test.
        /// </summary>
        private static string GetArchiveName(string archiveSourcePath)
        {
            return Path.ChangeExtension(archiveSourcePath, null);
        }

        #endregion

        #region  implemented IDisposable

        /// <summary>
        /// Disposes of the Zip Stream used to construct new archive.
        /// </summary>
        public override void Dispose()
        {
            if (isDisposed)
            {
                return;
            }
            // Only sets the flag; the streams are not released here.
            isDisposed = true;
        }
        #endregion
        #region  implemented base

        /// <summary>
        /// SaveAs used to create Zip file from stored entries and data to path on disk
        /// </summary>
        public override void SaveAs(string Path)
        {
            Tracer.Trace(MethodBase.GetCurrentMethod());

            if (_internalStream == null)
                throw new ArgumentNullException();

            gZipStream.Flush();
            _internalStream.Flush();
            // Finish writes the gzip trailer, which holds the CRC and the size; without it the
            // output is truncated. This must come before Close and before ToArray.
            gZipStream.Finish();
            // Closing the gzip stream also closes _internalStream, whose bytes ToArray can still
            // read; after this the instance cannot be saved again or have files added.
            gZipStream.Close();
            if (File.Exists(Path))
            {
                Logger.Log("Warning:" + Path + " Overriding file at path ", ConsoleColor.DarkYellow);
                // The existing file is deleted first because CreateNew fails when the target file
                // exists.
                File.Delete(Path);
            }
            //Save Archive to disk
            using (var fileStream = new FileStream(Path, FileMode.CreateNew))
            {
                var bytes = _internalStream.ToArray();
                fileStream.Write(bytes, 0, bytes.Length);
                //Force file to be written.
                fileStream.Flush(flushToDisk: true);
            }
        }

        /// <summary>
        /// Save an archive to path on disk if created from File.
        /// </summary>
        public override void Save()
        {
            // Only the constructors that take an archive path set _storedArchivePath; FromFile and
            // FromFiles never set it.
            if (_storedArchivePath == null)
                throw new ArgumentException("can_not_save: CyroRix was not constructed from a File and does not have a stored path, Please use SaveAs method instead");
            SaveAs(_storedArchivePath);
        }

        #endregion

        #region Properties
        /// <summary>
        /// Store Stream between calls.
        /// </summary>
        GZipOutputStream gZipStream;
        #endregion
    }
}
