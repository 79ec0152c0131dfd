namespace CyroRix
{
    public partial class IronBZip2Archive
    {
        /// <summary>
        /// Tail of the message for a missing archive file.
        /// </summary>
        private const string PleaseSetValidFilePath = " does not exist, please give the path of an existing archive file";
    }
}
