namespace CyroRix
{
    using ICSharpCode.SharpZipLib.Zip;
    using CyroRix.Enum;
    using System;

    /// <summary>
    /// Describes a single entry of a zip archive.
    /// </summary>
    public class Entry
    {
        /// <summary>
        /// Gets or sets the AES Encryption strength. 128 or 256.
        /// </summary>
        public int AESEncryptionStrength { get; set; }
        /// <summary>
        /// Get the key size.
        /// </summary>
        public int AESKeySize { get; set; }
        /// <summary>
        /// Get the number of bytes required to hold the AES header (salt value) and trailer
        /// (password verification value) when the entry is encrypted with a strong algorithm.
        /// </summary>
        /// <remarks>
        /// Not applicable for AES version 2.
        /// </remarks>
        public int AESOverheadSize { get; set; }
        /// <summary>
        /// Get the length of the AES salt value in use for this entry.
        /// </summary>
        public int AESSaltLen { get; set; }
        /// <summary>
        /// Returns true if the compression method is understood and the data descriptor/footer
        /// read (if required). If it returns false the entry cannot be decompressed and ZipInputStream.GetNextEntry()
        /// will throw.
        /// </summary>
        public bool CanDecompress { get; set; }
        /// <summary>
        /// Get a value indicating if the central header for this Zip64 entry requires Zip64
        /// extensions to be used. This only contains the result if ZipOutputSteam.WriteLocalEntryHeader(ZipEntry,
        /// bool) has previously been called, or ZipInputStream.GetNextEntry() has been
        /// successfully called.
        /// </summary>
        public bool CentralHeaderRequiresZip64 { get; set; }
        /// <summary>
        /// Gets or sets the size of the compressed data.
        /// </summary>
        public long CompressedSize { get; set; }
        /// <summary>
        /// Comment for this entry.
        /// </summary>
        /// <value>
        /// Returns null if not defined.
        /// </value>
        public string Comment { get; set; }
        /// <summary>
        /// Holds the zip compression method code, cast into EncryptionMethods by the constructor.
        /// </summary>
        public EncryptionMethods CompressionMethod { get; set; }
        /// <summary>
        /// The CRC-32 value for this entry.
        /// </summary>
        public long Crc { get; set; }
        /// <summary>
        /// Get a value containing a cheap non-cryptographic check value for the entry. This
        /// is primarily used before decompressing as a cheap check of the password.
        /// </summary>
        public int CryptoCheckValue { get; set; }
        /// <summary>
        /// Gets or sets the date and time of this instance.
        /// </summary>
        public DateTime DateTime { get; set; }
        /// <summary>
        /// Gets or sets the date and time of this entry in DOS format.
        /// </summary>
        public long DosTime { get; set; }
        /// <summary>
        /// Get the number of bytes expanded over and above the data size itself, due to AES
        /// encryption. This number of bytes will be present before and after the encrypted
        /// data. 32 = AES 256, 24 = AES 192, 16 = AES 128.
        /// </summary>
        public int EncryptionOverheadSize { get; set; }
        /// <summary>
        /// Attributes found in the external file attribute field is compatibility depend.
        /// </summary>
        /// <value>
        /// The external file attributes as int.
        /// </value>
        /// <remarks>
        /// The attributes can vary between systems are are present in the top 16 bits of
        /// the int.
        /// </remarks>
        public int ExternalFileAttributes { get; set; }
        /// <summary>
        /// Gets or sets the extra data.
        /// </summary>
        public byte[] ExtraData { get; set; }
        /// <summary>
        /// Get/set bit flags for this entry.
        /// </summary>
        /// <remarks>
        /// Bit 0: If set, indicates the file is encrypted
        ///
        /// Bit 3: Only used when entry is added to an output stream The setting indicates
        /// whether or not the crc, compressed and uncompressed sizes are supplied in the
        /// headers before the file contents. Normally this value is automatically set by
        /// the compression method. If you pass data directly to the the ZipOutputStream
        /// you may need to set this value based on local knowledge of the sizes and crc.
        /// This is not the same as the data descriptor
        ///
        /// Bit 11: If set the name and comment fields are required to be encoded using
        /// UTF-8.
        /// </remarks>
        public int Flags { get; set; }
        /// <summary>
        /// Gets a value indicating whether the crc value is available for this instance.
        /// </summary>
        /// <remarks>
        /// Crc will not be available if the origin of this entry was a streaming source.
        /// </remarks>
        public bool HasCrc { get; set; }
        /// <summary>
        /// Get the HostSystem for the entry.
        /// </summary>
        /// <value>
        /// The HostSystem value represented as an integer.
        /// </value>
        public int HostSystem { get; set; }
        /// <summary>
        /// Gets a value indicating whether this entry is encrypted.
        /// </summary>
        public bool IsCrypted { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this entry is a DOS entry.
        /// </summary>
        /// <remarks>
        /// If true, the entry was read from a Zip file created under DOS, which means this
        /// may represent a directory and not strictly a file.
        /// </remarks>
        public bool IsDosEntry { get; set; }
        /// <summary>
        /// Gets a value indicating whether the entry has a file system directory attribute.
        /// </summary>
        /// <remarks>
        /// This may indicate a directory or folder.
        /// </remarks>
        public bool IsDirectory { get; set; }
        /// <summary>
        /// Gets a value indicating whether the entry has a file system file attribute.
        /// </summary>
        /// <remarks>
        /// A file indicates new data should be expected during decompressing.
        /// </remarks>
        public bool IsFile { get; set; }
        /// <summary>
        /// Get/set a value indicating whether entry name and comment text are encoded in
        /// UTF8.
        /// </summary>
        public bool IsUnicodeText { get; set; }
        /// <summary>
        /// Get a value indicating if this entry requires Zip64 extensions to open.
        /// </summary>
        public bool LocalHeaderRequiresZip64 { get; set; }
        /// <summary>
        /// Gets or sets the name of this entry.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Get the offset for use in setting non standard data prior to the start of the
        /// compressed data.
        /// </summary>
        /// <remarks>
        /// Offset is not supported if the descriptor is present or the size is unknown.
        /// </remarks>
        public long Offset { get; set; }
        /// <summary>
        /// Gets/Sets the size of the uncompressed data.
        /// </summary>
        public long Size { get; set; }
        /// <summary>
        /// Get the ZipFile version required to extract this entry, or 0 if unknown.
        /// </summary>
        public int Version { get; set; }
        /// <summary>
        /// Get the version made by for this entry or zero if unknown. The value / 10 indicates
        /// the major version number, and the value mod 10 is the minor version number.
        /// </summary>
        public int VersionMadeBy { get; set; }
        /// <summary>
        /// Get the index into the zip file of the file entry that is deemed to be the zip
        /// file master if this is a spanned archive part.
        /// </summary>
        public long ZipFileIndex { get; set; }

        // Initializes a new instance from a ZipEntry.
        public Entry(ZipEntry zipEntry)
        {
            // Copies every value once at construction; later changes to the source ZipEntry are
            // not reflected, and AESEncryptionStrength, AESOverheadSize, AESSaltLen,
            // CryptoCheckValue and EncryptionOverheadSize are never set here, so they stay 0.
            AESKeySize = zipEntry.AESKeySize;
            CanDecompress = zipEntry.CanDecompress;
            CentralHeaderRequiresZip64= zipEntry.CentralHeaderRequiresZip64;
            Comment = zipEntry.Comment;
            CompressedSize = zipEntry.CompressedSize;
            // The raw compression method is cast straight into EncryptionMethods, so the numeric
            // values of that enum must line up with the zip compression method codes or the
            // property will read wrong.
            CompressionMethod = (EncryptionMethods) zipEntry.CompressionMethod;
            Crc = zipEntry.Crc;
            DateTime = zipEntry.DateTime;
            DosTime = zipEntry.DosTime;
            ExternalFileAttributes = zipEntry.ExternalFileAttributes;
            // The array reference is taken as it comes from ZipEntry, so the Entry and the
            // ZipEntry may share the same byte array.
            ExtraData = zipEntry.ExtraData;
            Flags = zipEntry.Flags;
            HasCrc = zipEntry.HasCrc;
            HostSystem = zipEntry.HostSystem;
            IsCrypted = zipEntry.IsCrypted;
            // The source property is spelled IsDOSEntry while this class uses IsDosEntry; keep the
            // mapping if either name changes.
            IsDosEntry = zipEntry.IsDOSEntry;
            IsDirectory = zipEntry.IsDirectory;
            IsFile = zipEntry.IsFile;
            IsUnicodeText = zipEntry.IsUnicodeText;
            LocalHeaderRequiresZip64 = zipEntry.LocalHeaderRequiresZip64;
            Name = zipEntry.Name;
            Offset = zipEntry.Offset;
            Size = zipEntry.Size;
            Version = zipEntry.Version;
            VersionMadeBy = zipEntry.VersionMadeBy; 
            ZipFileIndex = zipEntry.ZipFileIndex;
        }
    }
}
