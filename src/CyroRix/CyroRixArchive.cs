/*
 * Builds, edits and saves zip archives in memory on top of SharpZipLib. An archive opened from a
 * file, stream or byte array is held as a ZipFile over an in-memory copy, while paths given to Add
 * are only recorded. Nothing reaches disk until SaveAs streams every existing entry and then every
 * recorded file into a fresh ZipOutputStream and writes the bytes out. ZipSaveOptions carries the
 * password, encryption method and compression level that SaveAs applies, so Encrypt,
 * RemoveEncryption and Compression change only what the next save writes. Static helpers create
 * archives from files or folders and extract an archive to a directory, refusing entry paths that
 * would land outside it.
 */
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using CyroRix.Enum;

namespace CyroRix
{
    public class CyroRixArchive : IronBaseArchive
    {
        /// <summary>
        /// In this class it never receives entries; it only holds the compression level that
        /// SaveZipArchiveInternal copies onto the output stream, and a Password mirroring
        /// ZipSaveOptions.
        /// </summary>
        private ICSharpCode.SharpZipLib.Zip.ZipOutputStream zipOutputStream;
        /// <summary>
        /// Holds the existing entries: Entries, Contains and Count read it, Delete, ReplaceEntry
        /// and Comment edit it, and SaveAs reads every entry back out of it.
        /// </summary>
        private ICSharpCode.SharpZipLib.Zip.ZipFile zipFile;
        /// <summary>
        /// File paths queued by Add; their contents are read only when SaveAs runs, so each file
        /// must still exist at that point.
        /// </summary>
        private List<string> ArchiveEntries;

        /// <summary>
        /// Replaced as a whole when SaveAs or Save is given options, so those options stay in force
        /// for later saves too.
        /// </summary>
        private ZipSaveOptions _ZipSaveOptions;

        public ZipSaveOptions ZipSaveOptions
        {
            get { return _ZipSaveOptions; }
            set { _ZipSaveOptions = value; }
        }

        /// <summary>
        /// Starts an empty archive: zipFile reads _internalStream before anything is written to it,
        /// so it has no entries and SaveAs writes only files queued with Add. A Compression outside
        /// 0–9 makes this constructor throw.
        /// </summary>
        public CyroRixArchive(int Compression = 9)
        {
            this.ZipSaveOptions = new ZipSaveOptions();
            ArchiveEntries = new List<string>();
            _internalStream = new MemoryStream();
            zipOutputStream = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(_internalStream);
            zipFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(_internalStream);
            this.Compression(Compression);
        }

        /// <summary>
        /// Copies the file into memory for zipFile, so later Delete/ReplaceEntry/Comment edits
        /// change only that copy until Save. The password is checked by testing the archive with it.
        /// </summary>
        public CyroRixArchive(string ArchivePath, string Password = null)
        {
            this.ZipSaveOptions = new ZipSaveOptions();
            License.CheckLicense();
            ArchiveEntries = new List<string>();
            if (string.IsNullOrWhiteSpace(ArchivePath))
                throw new ArgumentException("(CyroRix) " + ArchivePath + " is not a valid archive");

            _storedArchivePath = ArchivePath;
            _internalStream = new MemoryStream();

            zipOutputStream = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(_internalStream);
            // Because zipFile reads only the memory copy, the source file is closed once this
            // block ends, which lets Save delete and rewrite that same path.
            using (FileStream fileStream = File.OpenRead(ArchivePath))
            {
                MemoryStream memorystream = new MemoryStream();
                fileStream.Seek(0, SeekOrigin.Begin);
                fileStream.CopyTo(memorystream);
                zipFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(memorystream);
                // CopyTo left the position at the end, so it is rewound for ZipInputStream to read
                // the first local header.
                fileStream.Seek(0, SeekOrigin.Begin);
                using (ZipInputStream zipInputStream = new ZipInputStream(fileStream))
                {
                    // Only the first entry is checked: an archive whose first entry is plain is
                    // treated as unencrypted even if later entries are encrypted.
                    var nextEntry = zipInputStream.GetNextEntry();

                    // GetNextEntry returns null for an archive with no entries, which opens as
                    // an unencrypted one.
                    if (nextEntry != null && nextEntry.IsCrypted)
                    {
                        if (string.IsNullOrEmpty(Password))
                            throw new ArgumentNullException("(CyroRix) This Archive has encrypted entries, please supply a valid password to the constructor CyroRixArchive(" + ArchivePath);

                        // The archive is tested with the password applied; a wrong password
                        // fails the test.
                        zipFile.Password = Password;
                        if (!zipFile.TestArchive(true))
                            throw new Exception("(CyroRix) Incorrect password");

                        // Kept so SaveAs re-encrypts the rewritten entries with the same password
                        // unless Encrypt or RemoveEncryption changes it.
                        this.ZipSaveOptions.Password = Password;
                    }
                    else
                    {
                        // A password given for an unencrypted archive is refused rather than
                        // ignored.
                        if (!string.IsNullOrEmpty(Password))
                            throw new ArgumentNullException("(CyroRix) The password supplied: " + ArchivePath + " is not required as this archive has no encrypted entries");
                    }
                }
            }
        }

        /// <summary>
        /// The stream must be seekable: it is rewound, copied into memory for zipFile, rewound
        /// again for the encryption check and closed before returning, so the caller can't use it
        /// afterwards. No path is stored, so Save throws and SaveAs must be used.
        /// </summary>
        public CyroRixArchive(Stream StreamPath, string Password = null)
        {
            this.ZipSaveOptions = new ZipSaveOptions();
            License.CheckLicense();
            ArchiveEntries = new List<string>();
            if (StreamPath == null)
                throw new ArgumentNullException("(CyroRix) The stream used to create was null");

            _internalStream = new MemoryStream();

            zipOutputStream = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(_internalStream);

            MemoryStream memorystream = new MemoryStream();
            StreamPath.Seek(0, SeekOrigin.Begin);
            StreamPath.CopyTo(memorystream);
            zipFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(memorystream);

            StreamPath.Seek(0, SeekOrigin.Begin);
            using (ZipInputStream zipInputStream = new ZipInputStream(StreamPath))
            {
                var nextEntry = zipInputStream.GetNextEntry();

                if (nextEntry != null && nextEntry.IsCrypted)
                {
                    if (string.IsNullOrEmpty(Password))
                        throw new ArgumentNullException("(CyroRix) This Archive has encrypted entries, please supply a valid password to the constructor CyroRixArchive(Stream)");

                    zipFile.Password = Password;
                    if (!zipFile.TestArchive(true))
                        throw new Exception("(CyroRix) Incorrect password");

                    this.ZipSaveOptions.Password = Password;
                }
                else
                {
                    if (!string.IsNullOrEmpty(Password))
                        throw new ArgumentNullException("(CyroRix) The password supplied: is not required as this archive has no encrypted entries");
                }
            }

            StreamPath.Close();
        }

        /// <summary>
        /// No path is stored, so Save throws and only SaveAs can write this archive.
        /// </summary>
        public CyroRixArchive(byte[] Bytes, string Password = null)
        {
            this.ZipSaveOptions = new ZipSaveOptions();
            License.CheckLicense();
            ArchiveEntries = new List<string>();
            if (Bytes == null)
                throw new ArgumentNullException("(CyroRix) The bytes array used to create was null");

            _internalStream = new MemoryStream();
            zipOutputStream = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(_internalStream);

            // This MemoryStream wraps the caller's array instead of copying it.
            MemoryStream memorystream = new MemoryStream(Bytes);
            zipFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(memorystream);

            memorystream.Seek(0, SeekOrigin.Begin);

            ZipInputStream zipInputStream = new ZipInputStream(memorystream);
            var nextEntry = zipInputStream.GetNextEntry();

            if (nextEntry != null && nextEntry.IsCrypted)
            {
                if (string.IsNullOrEmpty(Password))
                    throw new ArgumentNullException("(CyroRix) This Archive has encrypted entries, please supply a valid password to the constructor CyroRixArchive(Byte[])");

                zipFile.Password = Password;
                if (!zipFile.TestArchive(true))
                    throw new Exception("(CyroRix) Incorrect password");

                this.ZipSaveOptions.Password = Password;
            }
            else
            {
                if (!string.IsNullOrEmpty(Password))
                    throw new ArgumentNullException("(CyroRix) The password supplied: is not required as this archive has no encrypted entries");
            }
        }

        /// <summary>
        /// Same as FromFiles with one path, so a folder path also works here.
        /// </summary>
        public static CyroRixArchive FromFile(string FilePath, int Compression = 9)
        {
            return FromFiles(new string[] { FilePath }, Compression);
        }

        /// <summary>
        /// Folders are expanded to the files directly inside them, then each path is queued with
        /// Add; no file contents are read until SaveAs.
        /// </summary>
        public static CyroRixArchive FromFiles(string[] Paths, int Compression = 9)
        {
            Assert.WhiteListed(MethodBase.GetCurrentMethod(), Array.Empty<object>());
            var paths = GetValidFilePathsFromFolderOrFilePath(Paths);
            CyroRixArchive zipArchive = new CyroRixArchive(Compression);
            foreach (string filePath in paths)
            {
                zipArchive.Add(filePath);
            }

            return zipArchive;
        }

        /// <summary>
        /// Goes through the file constructor, so Save later writes back to ArchivePath.
        /// </summary>
        public static CyroRixArchive FromArchive(string ArchivePath, string Password = null)
        {
            Assert.WhiteListed(MethodBase.GetCurrentMethod(), Array.Empty<object>());

            return new CyroRixArchive(ArchivePath, Password);
        }

        /// <summary>
        /// Gives the same result as FromFiles with the one path; a file path is accepted too, since
        /// the helper takes either.
        /// </summary>
        public static CyroRixArchive FromDirectory(string DirectoryPath, int Compression = 9)
        {
            Assert.WhiteListed(MethodBase.GetCurrentMethod(), Array.Empty<object>());

            var AllPaths = GetValidFilePathsFromFolderOrFilePath(new string[] { DirectoryPath });
            CyroRixArchive zipArchive = new CyroRixArchive(Compression);

            foreach (string filePath in AllPaths)
            {
                zipArchive.Add(filePath);
            }

            return zipArchive;
        }

        [Obsolete("AddArchiveEntry is deprecated Please use Add() instead")]
        public void AddArchiveEntry(string EntryFilePath)
        {
            ArchiveEntries.Add(EntryFilePath);
        }

        /// <summary>
        /// Only records the path, with no check here: a missing file or a null surfaces at SaveAs.
        /// Files added this way are written after all existing entries.
        /// </summary>
        public void Add(string EntryFilePath)
        {
            ArchiveEntries.Add(EntryFilePath);
        }

        /// <summary>
        /// Works straight from the file on disk, not through an instance. A wrong or missing
        /// password for encrypted entries shows up as a ZipException while an entry is read and is
        /// rethrown as an ArgumentException; files written before that point stay on disk.
        /// </summary>
        public static void ExtractArchiveToDirectory(string ArchiveSourcePath, string SaveDirectoryPath, string Password = null)
        {
            Assert.WhiteListed(MethodBase.GetCurrentMethod(), Array.Empty<object>());
            if (!File.Exists(ArchiveSourcePath))
                throw new Exception("Could not find " + ArchiveSourcePath + " to extract");

            License.CheckLicense();

            if (Directory.Exists(SaveDirectoryPath) == false)
                Directory.CreateDirectory(SaveDirectoryPath);

            using (System.IO.FileStream filestream = File.OpenRead(ArchiveSourcePath))

            using (ICSharpCode.SharpZipLib.Zip.ZipFile zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(filestream))
            {
                if (!string.IsNullOrEmpty(Password))
                {
                    zip.Password = Password;
                }

                // Directory entries are skipped; their folders are created only when a file inside
                // them is written.
                foreach (ZipEntry zipEntry in zip)
                {
                    if (zipEntry.IsFile)
                    {
                        // Get the path
                        var entryFileName = zipEntry.Name;
                        // The name goes through the containment check, so an entry such as
                        // ../x.txt throws instead of being written.
                        var combinedPath = GetExtractionPath(SaveDirectoryPath, entryFileName);
                        var directoryName = Path.GetDirectoryName(combinedPath);

                        if (directoryName.Length > 0)
                        {
                            Directory.CreateDirectory(directoryName);
                        }

                        // create a buffer to stream to disk
                        byte[] buffer = new byte[4096];
                        try
                        {
                            // get the zip stream to copy from
                            using (Stream extractedZipStream = zip.GetInputStream(zipEntry))
                            {
                                // write to disk
                                using (Stream fs = File.Create(combinedPath))
                                {
                                    StreamUtils.Copy(extractedZipStream, fs, buffer);
                                }
                            }
                        }
                        catch (ZipException ex)
                        {
                            throw new ArgumentException("(CyroRix) Unable to extract encrypted entries, please supply a valid password.", ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the entry under the target folder and throws if the full path falls outside it.
        /// The base gets a trailing separator first so a sibling such as /w/out2 isn't taken as
        /// inside /w/out. Example: target out resolves to /w/out/; entry sub/a.txt gives
        /// /w/out/sub/a.txt and passes, while ../a.txt gives /w/a.txt, which doesn't start with
        /// /w/out/, so it throws. The comparison is ordinal, so case matters.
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

        [Obsolete("SetPassword is deprecated Please Encrypt() instead")]
        public void SetPassword(string Password, EncryptionMethods EncryptionMethods)
        {
            if (string.IsNullOrEmpty(Password))
                throw new ArgumentException("(CyroRix) The password supplied must not be empty");
            this.ZipSaveOptions.Password = Password;
            this.ZipSaveOptions.EncryptionMethod = EncryptionMethods;
            zipOutputStream.Password = this.ZipSaveOptions.Password;
        }

        /// <summary>
        /// Only stores the password and method; entries, existing ones included, are encrypted when
        /// SaveAs rewrites them.
        /// </summary>
        public void Encrypt(string Password, EncryptionMethods EncryptionMethods)
        {
            if (string.IsNullOrEmpty(Password))
                throw new ArgumentException("(CyroRix) The password supplied must not be empty");
            this.ZipSaveOptions.Password = Password;
            this.ZipSaveOptions.EncryptionMethod = EncryptionMethods;
            zipOutputStream.Password = this.ZipSaveOptions.Password;
        }

        /// <summary>
        /// SaveAs then writes every entry unencrypted; existing encrypted entries are still read
        /// because zipFile keeps its own Password from the constructor.
        /// </summary>
        public void RemoveEncryption()
        {
            this.ZipSaveOptions.Password = null;
            zipOutputStream.Password = null;
        }

        /// <summary>
        /// Only 0–9 is accepted; the clamps below leave 1–9 as given and raise 0 to 1. The level
        /// is kept in ZipSaveOptions and goes to zipOutputStream, whose level SaveAs copies to the
        /// stream it writes.
        /// </summary>
        public void Compression(int Compression)
        {
            if (Compression < 0 || Compression > 9)
                throw new ArgumentException(string.Format("The compression value supplied {0} is invalid\nIt must be anumber between 0 and 9", Compression));
            // SaveZipArchiveInternal calls this method again with the stored level, so a
            // ZipSaveOptions passed to SaveAs with a level outside 0–9 makes that save throw here.
            this.ZipSaveOptions.Compression = Compression;

            if (Compression < 1)
                zipOutputStream.SetLevel(1);
            else if (Compression > 9)
                zipOutputStream.SetLevel(9);
            else
                zipOutputStream.SetLevel(Compression);
        }

        /// <summary>
        /// Lists only entries already in zipFile; paths queued with Add are not included.
        /// </summary>
        public System.Collections.Generic.List<Entry> Entries()
        {
            try
            {
                System.Collections.Generic.List<Entry> entries = new System.Collections.Generic.List<Entry>();
                foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry zipEntry in zipFile)
                {
                    Entry entry = new Entry(zipEntry);
                    entries.Add(entry);
                }

                return entries;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }

        public void Delete(string EntryName)
        {
            // The name must match exactly, case included, or it throws before any update starts.
            if (!Contains(EntryName))
            {
                throw new Exception("(CyroRix) Archive does not contain an entry called " + EntryName + ". \n Please supply a valid entry name");
            }

            zipFile.BeginUpdate();
            zipFile.Delete(EntryName);
            zipFile.CommitUpdate();
        }

        /// <summary>
        /// NewEntry is a path to a file on disk that zipFile.Add reads; the new entry's name comes
        /// from that path, not from OldEntry, and the delete and add land in one commit.
        /// </summary>
        public void ReplaceEntry(string OldEntry, string NewEntry)
        {
            if (!Contains(OldEntry))
            {
                throw new Exception("(CyroRix) Archive does not contain an entry called " + OldEntry + ". \n Please supply a valid entry name");
            }

            zipFile.BeginUpdate();
            zipFile.Delete(OldEntry);
            zipFile.Add(NewEntry);
            zipFile.CommitUpdate();
        }

        /// <summary>
        /// Setting it commits straight into zipFile; SaveZipArchiveInternal copies this comment
        /// onto the saved archive.
        /// </summary>
        public string Comment
        {
            get
            {
                return zipFile.ZipFileComment;
            }
            set
            {
                zipFile.BeginUpdate();
                zipFile.SetComment(value);
                zipFile.CommitUpdate();
            }
        }

        /// <summary>
        /// Counts only entries in zipFile, not files queued with Add; the library's long count is
        /// cast to int.
        /// </summary>
        public int Count
        {
            get
            {
                return (int)zipFile.Count;
            }
        }

        /// <summary>
        /// Linear scan with a case-sensitive ordinal match that stops at the first hit; an archive
        /// with no entries gives false.
        /// </summary>
        public bool Contains(string EntryName)
        {
            bool entryExists = false;
            foreach (ZipEntry zipEntry in zipFile)
            {
                if (zipEntry.Name.Equals(EntryName))
                {
                    entryExists = true;
                    break;
                }
                else
                {
                    entryExists = false;
                }
            }
            return entryExists;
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
        /// A given ZipSaveOptions replaces the instance's options for this save and every later
        /// one, not just this call.
        /// </summary>
        public void SaveAs(string Path, ZipSaveOptions ZipSaveOptions = null)
        {
            Assert.WhiteListed(MethodBase.GetCurrentMethod(), Array.Empty<object>());
            License.CheckLicense();
            if (ZipSaveOptions != null)
                this.ZipSaveOptions = ZipSaveOptions;

            if (_internalStream == null)
                throw new ArgumentNullException("(CyroRix) The archive stream is null");

            // The output starts from a copy of _internalStream's bytes, so each save builds a new
            // stream and leaves _internalStream as it was.
            MemoryStream memoryStream = new MemoryStream();

            _internalStream.Seek(0, SeekOrigin.Begin);
            _internalStream.CopyTo(memoryStream);

            var tmpOutputArchiveStream = new ZipOutputStream(memoryStream);

            SaveZipArchiveInternal(tmpOutputArchiveStream);

            //The following 2 lines are absolutely necessary to flush the stream and create a correct zip archive
            tmpOutputArchiveStream.Flush();
            memoryStream.Flush();

            // Finish writes the central directory; only after it are the bytes a complete zip.
            // Close also closes memoryStream, which is why ToArray is used below: it still returns
            // the bytes of a closed MemoryStream.
            tmpOutputArchiveStream.Finish();
            tmpOutputArchiveStream.Close();

            // An existing file at Path is deleted and rewritten; Save depends on this to overwrite
            // the source archive.
            if (File.Exists(Path))
            {
                IronSoftware.Logger.Log($"{Path} already exists, we are overwriting it, Please specify a new file name if you wish to keep both archives  ", ConsoleColor.DarkYellow);
                File.Delete(Path);
            }

            using (var file = new FileStream(Path, FileMode.CreateNew))
            {
                var blob = memoryStream.ToArray();
                file.Write(blob, 0, blob.Length);
                file.Flush(true);
            }
        }

        public void Save(ZipSaveOptions ZipSaveOptions = null)
        {
            // Only archives opened from a file path have a stored path; the others must use
            // SaveAs.
            if (_storedArchivePath == null)
                throw new ArgumentException("There is no stored ZipArchive Path to overwrite in this ZipArchive, Please use SaveAs() and specify a new save path");

            SaveAs(_storedArchivePath, ZipSaveOptions);
        }

        public override void SaveAs(string Path)
        {
            // Passes null so the current ZipSaveOptions are kept.
            SaveAs(Path, null);
        }

        public override void Save()
        {
            Save(null);
        }

        /// <summary>
        /// Chooses what to write from two counts, existing entries in zipFile and queued paths.
        /// With 3 existing entries and 2 Add calls, the 3 are rewritten first and the 2 files
        /// appended after them; with 0 and 0 it throws. The level is reapplied first so the output
        /// matches ZipSaveOptions even after SaveAs replaced them.
        /// </summary>
        private void SaveZipArchiveInternal(ZipOutputStream tmpOutputArchiveStream)
        {
            Compression(this.ZipSaveOptions.Compression);
            tmpOutputArchiveStream.SetLevel(zipOutputStream.GetLevel());
            tmpOutputArchiveStream.SetComment(zipFile.ZipFileComment);

            // Without a password the output keeps none, and AESKeySize is then 0 for every entry.
            if (this.ZipSaveOptions.Password != null)
            {
                tmpOutputArchiveStream.Password = this.ZipSaveOptions.Password;
            }

            //If the archive has entries and no .Add() entries
            if (zipFile.Count > 0 && ArchiveEntries.Count == 0)
            {
                foreach (ZipEntry entry in zipFile)
                {
                    if (entry == null)
                    {
                        throw new ArgumentException(string.Format("Invalid Entry {0} in Archive", entry));
                    }

                    WriteExistingEntriesToStream(entry, tmpOutputArchiveStream);
                }
            }
            //If the archive has entries and .add() entries
            else if (zipFile.Count > 0 && ArchiveEntries.Count > 0)
            {
                foreach (ZipEntry entry in zipFile)
                {
                    if (entry == null)
                    {
                        throw new ArgumentException(string.Format("Invalid Entry {0} in Archive", entry));
                    }

                    WriteExistingEntriesToStream(entry, tmpOutputArchiveStream);
                }

                WriteEntriesToStream(tmpOutputArchiveStream);
            }
            //if the archive doesnt have entries and .add() entries
            else if (zipFile.Count == 0 && ArchiveEntries.Count > 0)
            {
                WriteEntriesToStream(tmpOutputArchiveStream);
            }
            else
            {
                throw new Exception("Cannot save an empty archive: " + zipFile.Name + "Use .Add() to add some entries or create a archive with existing entries");
            }
        }

        /// <summary>
        /// Reads the entry decompressed, and decrypted with zipFile's password, then writes it as a
        /// new entry, so the current options rather than the source's decide its compression and
        /// encryption. Name, date and uncompressed size are carried over. The EncryptionMethods
        /// value is cast straight to the AES key size, and it is 0 when there is no password.
        /// </summary>
        private void WriteExistingEntriesToStream(ZipEntry entry, ZipOutputStream tmpOutputArchiveStream)
        {
            //Write the entry into the stream.

            byte[] buffer = new byte[4096];

            using (Stream entryStream = zipFile.GetInputStream(entry))
            {
                tmpOutputArchiveStream.PutNextEntry(new ZipEntry(entry.Name)
                {
                    DateTime = entry.DateTime,
                    Size = entry.Size,
                    AESKeySize = this.ZipSaveOptions.Password == null ? 0 : (int)this.ZipSaveOptions.EncryptionMethod
                });
                StreamUtils.Copy(entryStream, tmpOutputArchiveStream, buffer);
                tmpOutputArchiveStream.CloseEntry();
            }
        }

        /// <summary>
        /// Each queued path becomes an entry named by its file name alone, so folders are flattened
        /// and two same-named files from different folders get the same entry name. Each file is
        /// opened only here, so a missing one throws partway through the save.
        /// </summary>
        private void WriteEntriesToStream(ZipOutputStream tmpOutputArchiveStream)
        {
            byte[] buffer = new byte[4096];
            //Add Entries
            foreach (string entry in ArchiveEntries)
            {
                if (entry == null)
                {
                    throw new ArgumentException("(CyroRix) The entry file supplied: " + entry + " does not exist");
                }

                var zent = new ZipEntry(Path.GetFileName(entry));
                zent.DateTime = DateTime.Now;
                // As for existing entries, the method applies only when a password is set.
                zent.AESKeySize = this.ZipSaveOptions.Password == null ? 0 : (int)this.ZipSaveOptions.EncryptionMethod;

                // Dynamic lets the library write Zip64 fields only for an entry that needs them.
                tmpOutputArchiveStream.UseZip64 = UseZip64.Dynamic;
                tmpOutputArchiveStream.PutNextEntry(zent);

                using (FileStream fs = File.OpenRead(entry))
                {
                    int sourceBytes;
                    do
                    {
                        // The last pass reads 0 bytes and writes nothing, which ends the loop.
                        sourceBytes = fs.Read(buffer, 0, buffer.Length);
                        tmpOutputArchiveStream.Write(buffer, 0, sourceBytes);
                    } while (sourceBytes > 0);

                    tmpOutputArchiveStream.CloseEntry();
                }
            }
        }

        /// <summary>
        /// Expands folders to the files directly inside them; GetFiles with no options doesn't
        /// descend, so files in subfolders are left out. Example: {a.txt, docs}, where docs holds
        /// x, y and sub/z, gives {a.txt, docs/x, docs/y}. A path that is neither a file nor a
        /// folder throws FileNotFoundException; any other failure, such as access being denied
        /// while listing, becomes a plain Exception with a generic message.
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
    }
}
