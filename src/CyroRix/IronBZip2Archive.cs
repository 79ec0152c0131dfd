namespace CyroRix
{
    using ICSharpCode.SharpZipLib.BZip2;
    using ICSharpCode.SharpZipLib.Core;
    using ICSharpCode.SharpZipLib.Tar;
    using IronSoftware;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;

    public partial class IronBZip2Archive : IronBaseArchive
    {
        /// <summary>
        /// Constructs a new instance of IronBZip2Archive Class
        /// </summary>
        public IronBZip2Archive()
        {
            // The archive is built entirely in memory, so its whole compressed size must fit in
            // RAM until SaveAs runs.
            _internalStream = new MemoryStream();
            bZip2Stream = new BZip2OutputStream(_internalStream);
        }

        /// <summary>
        /// Construct a new BZip2 Zip ZipArchive
        /// </summary>
        /// <param name="ArchivePath">OutPut File destination</param>
        public IronBZip2Archive(string ArchivePath)
        {
            if (string.IsNullOrWhiteSpace(ArchivePath))
                throw new ArgumentException("invalid_archive: " + ArchivePath + " Archive can not be empty or null");
    
            _storedArchivePath = ArchivePath;
            _internalStream = new MemoryStream();
            // The output stream wraps the memory stream; closing it in SaveAs ends the bzip2 data
            // so that it can be read.
            bZip2Stream = new BZip2OutputStream(_internalStream);
        }

        /// <summary>
        /// Create a IronBZip2Archive from a File.
        /// </summary>
        /// <param name="FilePath">File to be Stored and Compressed in new Archive.</param>
        public static IronBZip2Archive FromFile(string FilePath)
        {
            // A single path may also be a folder; FromFiles expands folders into their files.
            return FromFiles(new string[1] { FilePath });
        }

        /// <summary>
        /// Create a IronBZip2Archive from a list of Files and Directories.
        /// </summary>
        /// <param name="Paths">Array of Files and Directories to be included in the archive</param>
        public static IronBZip2Archive FromFiles(string[] Paths)
        {
            Tracer.Trace(MethodBase.GetCurrentMethod());

            IronBZip2Archive result = new IronBZip2Archive();
            // Paths are expanded here, and Add expands each path again; a plain file passes
            // through unchanged.
            foreach (string FileName in PopulateOutputFileList(Paths))
            {
                result.Add(FileName);
            }
            return result;
        }

        /// <summary>
        /// Create a IronBZip2Archive from a Archive file path..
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
                    // Setting ownership means closing the bzip2 stream also closes
                    // _internalStream; SaveAs still reads it afterwards through ToArray, which
                    // works on a closed MemoryStream.
                    bZip2Stream.IsStreamOwner = true;
                    // All files are written into one continuous bzip2 stream with no names or
                    // boundaries, so unpacking gives back one concatenated file.
                    StreamUtils.Copy(SourceStream, bZip2Stream, buffer);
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
                    bZip2Stream.IsStreamOwner = true;
                    StreamUtils.Copy(SourceStream, bZip2Stream, buffer);
                }
            }
        }

        /// <summary>
        /// Extract BZip2 archive to a path on Disk.
        /// </summary>
        /// <param name="ArchiveSourcePath">Source File.</param>
        /// <param name="SaveDirectoryPath">Destination File Path.</param>
        public static void ExtractArchiveToDirectory(string ArchiveSourcePath, string SaveDirectoryPath)
        {
            Tracer.Trace(MethodBase.GetCurrentMethod());

            if (!File.Exists(ArchiveSourcePath))
                throw new Exception("invalid_input: " + ArchiveSourcePath + PleaseSetValidFilePath);

            // The licence is checked only after the source file is confirmed to exist, so a
            // missing file fails before any licence error.
            License.CheckLicense();

            if (!Directory.Exists(SaveDirectoryPath))
                Directory.CreateDirectory(SaveDirectoryPath);

            // Strips the last extension first, so "a.tar.bz2" is tested as "a.tar" and treated as
            // a tar bundle; "a.bz2" is unpacked as a single file.
            if (Path.GetExtension(GetArchiveName(ArchiveSourcePath)) == ".tar")
            {
                // The usings close the file and the bzip2 stream even if extraction throws.
                using (var fileStream = File.OpenRead(ArchiveSourcePath))
                using (var stream = new BZip2InputStream(fileStream))
                {
                    // Encoding.Default sets how entry names in the tar are decoded and depends on
                    // the platform.
                    var tarArchive = TarArchive.CreateInputTarArchive(stream, Encoding.Default);
                    tarArchive.ExtractContents(SaveDirectoryPath);
                    tarArchive.Close();
                }
            }
            else
            {
                byte[] buffer = new byte[4096];
                using (Stream CompressedInputStream = new FileStream(ArchiveSourcePath, FileMode.Open, FileAccess.Read))
                using (var bZip2InputStream = new BZip2InputStream(CompressedInputStream))
                using (FileStream OutputStream = File.Create(Path.Combine(SaveDirectoryPath, Path.GetFileNameWithoutExtension(ArchiveSourcePath))))
                    StreamUtils.Copy(bZip2InputStream, OutputStream, buffer);
            }
        }
        #region Private Methods

        /// <summary>
        /// Turns files and folders into a flat list of file paths. Only the files directly inside a
        /// folder are taken; subfolders are not searched. A path that is neither a file nor a
        /// folder throws FileNotFoundException.
        /// </summary>
        private static string[] PopulateOutputFileList(string[] inputFilePaths)
        {
            // Runs the licence check on every call, including each recursive call for a file
            // inside a folder.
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
                // Throws again with only the message, so the original stack trace is lost.
                throw new FileNotFoundException(ex.Message);
            }
            catch
            {
                // Any other failure, such as an access error, is replaced by a general Exception
                // and the inner cause is dropped.
                throw new Exception("Something went wrong can not Compress File: Please check you have permission to Source File to destination file");
            }

            return inputFilePaths;
        }

        private static string GetArchiveName(string archiveSourcePath)
        {
            // Passing null removes only the last extension: "x.tar.gz" becomes "x.tar".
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
            // Nothing is released here; the streams stay open until SaveAs closes them.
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

            // Closing the bzip2 stream writes its last block; without this the data is cut short.
            // After this call, any further Add or SaveAs on the same instance works on a closed
            // stream.
            bZip2Stream.Flush();
            _internalStream.Flush();
            bZip2Stream.Close();
            if (File.Exists(Path))
            {
                Logger.Log("Warning:" + Path + " Overriding file at path ", ConsoleColor.DarkYellow);
                // Any existing file is deleted first because FileMode.CreateNew throws if the file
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
            if (_storedArchivePath == null)
                throw new ArgumentException("can_not_save: CyroRix was not constructed from a File and does not have a stored path, Please use SaveAs method instead");
            SaveAs(_storedArchivePath);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Store Stream between calls.
        /// </summary>
        BZip2OutputStream bZip2Stream;
        #endregion
    }
}
