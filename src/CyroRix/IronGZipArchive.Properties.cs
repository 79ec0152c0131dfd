namespace CyroRix
{
    public partial class IronGZipArchive
    {
        /// <summary>
        /// Tail of the message for a missing archive file.
        /// </summary>
        private const string PleaseSetValidFilePath = " does not exist, please give the path of an existing archive file";

        /// <summary>
        /// Extension that marks a gzip archive holding a tar bundle.
        /// </summary>
        private const string DefaultTarFileExtension = ".tar";
    }
}
