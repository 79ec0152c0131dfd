using CyroRix.Enum;

namespace CyroRix
{
    /// <summary>
    /// Holds settings applied when an archive is saved; Compression defaults to 9 and Password to
    /// null.
    /// </summary>
    public class ZipSaveOptions
    {
        /// <summary>
        /// Specifies the encryption method to use when creating a new archive
        /// with a password.
        /// </summary>
        public EncryptionMethods EncryptionMethod
        {
            get { return encryptionMethod; }
            set { encryptionMethod = value; }
        }

        /// <summary>
        /// Specifies the compression level to use when saving the archive.
        /// </summary>
        public int Compression
        {
            get { return compression; }
            set { compression = value; }
        }

        /// <summary>
        /// Gets or sets the password to use when saving the archive.
        /// </summary>
        public string Password
        {
            get { return password; }
            set { password = value; }
        }

        private EncryptionMethods encryptionMethod;
        /// <summary>
        /// No range check is made here, so any int is accepted and kept as given.
        /// </summary>
        private int compression = 9;
        private string password = null;

    }
}
