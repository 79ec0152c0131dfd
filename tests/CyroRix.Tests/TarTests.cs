using System;
using System.IO;
using CyroRix;
using ICSharpCode.SharpZipLib.Tar;
using Xunit;
using Assert = Xunit.Assert;

namespace CyroRixTests
{
    public class TarTests : TrialFolder
    {
        [Fact]
        public void CreateListAndExtract()
        {
            var a = Write("a.txt", "alpha");
            var b = Write("b.txt", "beta");
            IronTarArchive.FromFiles(new[] { a, b }).SaveAs(PathOf("files.tar"));
            IronTarArchive.FromFile(a).SaveAs(PathOf("file.tar"));

            // The path given is both the first entry and the file Save writes.
            var stored = new IronTarArchive(Write("c.txt", "gamma"));
            stored.Add(a);
#pragma warning disable CS0618
            stored.AddArchiveEntry(b);
#pragma warning restore CS0618
            stored.Save();
            // Names follow insertion order, with the constructor's path first.
            Assert.Equal(new[] { "c.txt", "a.txt", "b.txt" }, stored.GetArchiveEntryNames());

            Write("folder/d.txt", "delta");
            var folder = new IronTarArchive(PathOf("folder"));
            folder.Save();
            // Entry names drop the folder's own name.
            Assert.Equal(new[] { "d.txt" }, folder.GetArchiveEntryNames());

            IronTarArchive.ExtractArchiveToDirectory(PathOf("files.tar"), PathOf("out"));
            Assert.Equal("alpha", File.ReadAllText(PathOf("out/a.txt")));
            Assert.Equal("beta", File.ReadAllText(PathOf("out/b.txt")));
            // Save has overwritten c.txt with the tar, whose first entry still holds the text read
            // before that.
            IronTarArchive.ExtractArchiveToDirectory(PathOf("c.txt"), PathOf("out2"));
            Assert.Equal("gamma", File.ReadAllText(PathOf("out2/c.txt")));
        }

        [Fact]
        public void MissingInputAndMissingStoredPathAreRefused()
        {
            Assert.Throws<FileNotFoundException>(() => IronTarArchive.FromFile(PathOf("missing.txt")));
            // Assert.Throws matches the exact type, so a subclass of Exception would fail here.
            Assert.Throws<Exception>(() => IronTarArchive.ExtractArchiveToDirectory(PathOf("missing.tar"), PathOf("out")));
            Assert.Throws<ArgumentException>(() => new IronTarArchive().Save());
        }

        [Fact]
        public void EntryThatLeavesTheFolderIsNotExtracted()
        {
            var tar = PathOf("evil.tar");
            // The tar is built by hand with SharpZipLib to hold a "../" name that would land
            // beside the output folder.
            using (var output = new TarOutputStream(File.Create(tar), System.Text.Encoding.Default))
            {
                var entry = TarEntry.CreateTarEntry("../evil.txt");
                entry.Size = 3;
                output.PutNextEntry(entry);
                output.Write(new byte[] { 1, 2, 3 }, 0, 3);
                output.CloseEntry();
            }

            Assert.Throws<IOException>(() => IronTarArchive.ExtractArchiveToDirectory(tar, PathOf("out")));
            // Extraction throws and writes nothing outside the target.
            Assert.False(File.Exists(PathOf("evil.txt")));
        }
    }
}
