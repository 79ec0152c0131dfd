using System;
using System.IO;
using CyroRix;
using Xunit;
using Assert = Xunit.Assert;

namespace CyroRixTests
{
    /// <summary>
    /// gzip and bzip2: one compressed file, or a compressed tar bundle.
    /// </summary>
    public class CompressedFileTests : TrialFolder
    {
        /// <summary>
        /// WriteLetters must give compressible text, or level 1 and level 9 could come out the same
        /// size.
        /// </summary>
        [Fact]
        public void GZipCreateAtALevelAndExtract()
        {
            var letters = WriteLetters("letters.txt");
            IronGZipArchive.FromFile(letters, 1).SaveAs(PathOf("fast.txt.gz"));
            IronGZipArchive.FromFiles(new[] { letters }, 9).SaveAs(PathOf("small.txt.gz"));
            Assert.True(new FileInfo(PathOf("fast.txt.gz")).Length > new FileInfo(PathOf("small.txt.gz")).Length);

            IronGZipArchive.ExtractArchiveToDirectory(PathOf("small.txt.gz"), PathOf("out"));
            // The extracted file takes the archive's name minus ".gz", so small.txt.gz becomes
            // small.txt.
            Assert.Equal(File.ReadAllText(letters), File.ReadAllText(PathOf("out/small.txt")));

            var a = Write("a.txt", "alpha");
            var added = new IronGZipArchive(5);
            added.Add(a);
#pragma warning disable CS0618
            // The same file is added a second time. Both inputs end up one after the other in the
            // single gzip stream, which extracts as "alphaalpha".
            added.AddArchiveEntry(a);
#pragma warning restore CS0618
            added.SaveAs(PathOf("twice.gz"));
            // Level 0 is accepted, and the path given is where Save writes.
            var stored = new IronGZipArchive(PathOf("stored.gz"), 0);
            stored.Add(a);
            stored.Save();

            IronGZipArchive.ExtractArchiveToDirectory(PathOf("twice.gz"), PathOf("out"));
            IronGZipArchive.ExtractArchiveToDirectory(PathOf("stored.gz"), PathOf("out"));
            Assert.Equal("alphaalpha", File.ReadAllText(PathOf("out/twice")));
            Assert.Equal("alpha", File.ReadAllText(PathOf("out/stored")));
        }

        [Fact]
        public void GZipTarBundleIsExtracted()
        {
            IronTarArchive.FromFiles(new[] { Write("a.txt", "alpha"), Write("b.txt", "beta") }).SaveAs(PathOf("bundle.tar"));
            IronGZipArchive.FromFile(PathOf("bundle.tar")).SaveAs(PathOf("bundle.tar.gz"));

            // A gzip that holds a tar unpacks to the tar's files, not to one .tar file.
            IronGZipArchive.ExtractArchiveToDirectory(PathOf("bundle.tar.gz"), PathOf("out"));
            IronGZipArchive.ExtractTGZArchiveToDirectory(PathOf("bundle.tar.gz"), PathOf("tgz"));
            File.Copy(PathOf("bundle.tar.gz"), PathOf("bundle.tgz"));
            // The short .tgz extension is accepted as well.
            IronGZipArchive.ExtractTGZArchiveToDirectory(PathOf("bundle.tgz"), PathOf("short"));
            Assert.Equal("alpha", File.ReadAllText(PathOf("out/a.txt")));
            Assert.Equal("beta", File.ReadAllText(PathOf("tgz/b.txt")));
            Assert.Equal("beta", File.ReadAllText(PathOf("short/b.txt")));
        }

        [Fact]
        public void GZipErrorsAreRefused()
        {
            // Levels outside 0..9 are refused at construction.
            Assert.Throws<ArgumentException>(() => new IronGZipArchive(10));
            Assert.Throws<ArgumentException>(() => new IronGZipArchive(PathOf("x.gz"), -1));
            Assert.Throws<ArgumentException>(() => new IronGZipArchive().Save());
            Assert.Throws<FileNotFoundException>(() => IronGZipArchive.FromFile(PathOf("missing.txt")));
            // A missing archive gives a plain Exception carrying "invalid_input", not
            // FileNotFoundException.
            Assert.Contains("invalid_input", Assert.Throws<Exception>(() => IronGZipArchive.ExtractArchiveToDirectory(PathOf("missing.gz"), PathOf("out"))).Message);
        }

        [Fact]
        public void BZip2CreateAndExtract()
        {
            var a = Write("a.txt", "alpha");
            IronBZip2Archive.FromFile(a).SaveAs(PathOf("file.txt.bz2"));
            var stored = new IronBZip2Archive(PathOf("stored.bz2"));
            stored.Add(a);
#pragma warning disable CS0618
            stored.AddArchiveEntry(a);
#pragma warning restore CS0618
            stored.Save();

            IronBZip2Archive.ExtractArchiveToDirectory(PathOf("file.txt.bz2"), PathOf("out"));
            IronBZip2Archive.ExtractArchiveToDirectory(PathOf("stored.bz2"), PathOf("out"));
            Assert.Equal("alpha", File.ReadAllText(PathOf("out/file.txt")));
            // As with gzip, the two added inputs are joined into one output file.
            Assert.Equal("alphaalpha", File.ReadAllText(PathOf("out/stored")));
        }

        [Fact]
        public void BZip2TarBundleIsExtracted()
        {
            IronTarArchive.FromFiles(new[] { Write("a.txt", "alpha"), Write("b.txt", "beta") }).SaveAs(PathOf("bundle.tar"));
            IronBZip2Archive.FromFiles(new[] { PathOf("bundle.tar") }).SaveAs(PathOf("bundle.tar.bz2"));

            IronBZip2Archive.ExtractArchiveToDirectory(PathOf("bundle.tar.bz2"), PathOf("out"));
            Assert.Equal("alpha", File.ReadAllText(PathOf("out/a.txt")));
            Assert.Equal("beta", File.ReadAllText(PathOf("out/b.txt")));
        }

        [Fact]
        public void BZip2ErrorsAreRefused()
        {
            // Save with no stored path is refused, as for gzip.
            Assert.Throws<ArgumentException>(() => new IronBZip2Archive().Save());
            Assert.Throws<FileNotFoundException>(() => IronBZip2Archive.FromFile(PathOf("missing.txt")));
            Assert.Contains("invalid_input", Assert.Throws<Exception>(() => IronBZip2Archive.ExtractArchiveToDirectory(PathOf("missing.bz2"), PathOf("out"))).Message);
        }
    }
}
