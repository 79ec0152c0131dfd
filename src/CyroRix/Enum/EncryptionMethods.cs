namespace CyroRix.Enum
{
    /// <summary>
    /// How a zip archive is encrypted when it is saved with a password. The value is used as the
    /// AES key size of each entry: 0 keeps the traditional zip encryption.
    /// </summary>
    public enum EncryptionMethods
    {
        /// <summary>
        /// Traditional zip encryption (no AES).
        /// </summary>
        Traditional = 0,

        /// <summary>
        /// AES with a 128 bit key.
        /// </summary>
        AES128 = 128,

        /// <summary>
        /// AES with a 256 bit key.
        /// </summary>
        AES256 = 256
    }
}
