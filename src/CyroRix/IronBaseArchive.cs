namespace CyroRix
{
    using System;
    using System.IO;

    /// <summary>
    /// Base for the in-memory archives: subclasses build the archive into _internalStream and write
    /// it out with SaveAs, or with Save when a path was given at construction.
    /// </summary>
    public abstract class IronBaseArchive : IDisposable
    {
        /// <summary>
        /// Writes the finished archive to the given path.
        /// </summary>
        public abstract void SaveAs(string Path);

        /// <summary>
        /// Writes to the path stored at construction; throws when no path was stored.
        /// </summary>
        public abstract void Save();

        /// <summary>
        ///  implemented IDisposable
        /// </summary>
        public virtual void Dispose()
        {
        }

        #region Properties
        /// <summary>
        /// Path to archive file on disk, if not constructed in memory,
        /// </summary>
        protected string _storedArchivePath;

        /// <summary>
        /// Memory Stream backing for archive
        /// </summary>
        protected MemoryStream _internalStream;

        /// <summary>
        /// True if Dispose has been called and CyroRixArchive has been disposed.
        /// </summary>
        protected bool isDisposed;
        #endregion
    }
}
