using System;
using System.IO;
using System.Linq;
using CyroRix;
using CyroRix.Enum;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;
using Assert = Xunit.Assert;

namespace CyroRixTests
{
    public class ZipTests : TrialFolder
    {
        /// <summary>
        /// Sorting makes the comparison independent of entry order in the archive.
        /// </summary>
        private string[] Names(string zip, string password = null) =>
            new CyroRixArchive(zip, password).Entries().Select(e => e.Name).OrderBy(n => n).ToArray();

        private string Extracted(string zip, string name, string password = null)
        {
            // Each call gets a new folder, so repeated extractions never meet earlier files.
            var dir = PathOf("out-" + Guid.NewGuid().ToString("N"));
            CyroRixArchive.ExtractArchiveToDirectory(zip, dir, password);
            return File.ReadAllText(Path.Combine(dir, name));
        }

        [Fact]
        public void CreateFromFilesFolderAndAdd()
        {
            var a = Write("in/a.txt", "alpha");
            var b = Write("in/b.txt", "beta");

            CyroRixArchive.FromFile(a).SaveAs(PathOf("file.zip"));
            CyroRixArchive.FromFiles(new[] { a, b }).SaveAs(PathOf("files.zip"));
            // A folder's files are stored under names relative to that folder.
            CyroRixArchive.FromDirectory(PathOf("in")).SaveAs(PathOf("dir.zip"));
            // The int is the compression level.
            var added = new CyroRixArchive(5);
            added.Add(a);
#pragma warning disable CS0618
            added.AddArchiveEntry(b);
#pragma warning restore CS0618
            added.SaveAs(PathOf("added.zip"));

            Assert.Equal(new[] { "a.txt" }, Names(PathOf("file.zip")));
            Assert.Equal(new[] { "a.txt", "b.txt" }, Names(PathOf("files.zip")));
            Assert.Equal(new[] { "a.txt", "b.txt" }, Names(PathOf("dir.zip")));
            Assert.Equal(new[] { "a.txt", "b.txt" }, Names(PathOf("added.zip")));
            Assert.Equal("beta", Extracted(PathOf("added.zip"), "b.txt"));
        }

        [Fact]
        public void ChosenLevelReachesTheSavedArchive()
        {
            var letters = WriteLetters("letters.txt");
            CyroRixArchive.FromFile(letters, 0).SaveAs(PathOf("0.zip"));
            CyroRixArchive.FromFile(letters, 1).SaveAs(PathOf("1.zip"));
            CyroRixArchive.FromFile(letters, 9).SaveAs(PathOf("9.zip"));
            CyroRixArchive.FromFile(letters).SaveAs(PathOf("o1.zip"), new ZipSaveOptions { Compression = 1 });
            CyroRixArchive.FromFile(letters).SaveAs(PathOf("o9.zip"), new ZipSaveOptions { Compression = 9 });

            long Size(string name) => new FileInfo(PathOf(name)).Length;
            Assert.Equal(Size("0.zip"), Size("1.zip"));
            // The level given to FromFile reaches the written file.
            Assert.True(Size("1.zip") > Size("9.zip"));
            // The level in ZipSaveOptions reaches the written file too.
            Assert.True(Size("o1.zip") > Size("o9.zip"));
            Assert.Equal(File.ReadAllText(letters), Extracted(PathOf("1.zip"), "letters.txt"));
        }

        [Fact]
        public void LevelOutsideZeroToNineIsRefused()
        {
            var a = Write("a.txt", "alpha");
            Assert.Throws<ArgumentException>(() => CyroRixArchive.FromFile(a, 10));
            Assert.Throws<ArgumentException>(() => new CyroRixArchive().Compression(-1));
            var archive = CyroRixArchive.FromFile(a);
            // The save-options level is checked only at save time, after the archive already holds
            // an entry.
            Assert.Throws<ArgumentException>(() => archive.SaveAs(PathOf("x.zip"), new ZipSaveOptions { Compression = 10 }));
        }

        [Fact]
        public void MissingInputAndEmptyArchiveAreRefused()
        {
            Assert.Throws<FileNotFoundException>(() => CyroRixArchive.FromFile(PathOf("missing.txt")));
            // An archive with no entries cannot be saved; the type is exactly Exception.
            Assert.Throws<Exception>(() => new CyroRixArchive().SaveAs(PathOf("empty.zip")));
            Assert.Throws<Exception>(() => CyroRixArchive.ExtractArchiveToDirectory(PathOf("missing.zip"), PathOf("out")));
        }

        [Fact]
        public void OpenEditAndSaveBack()
        {
            var zip = PathOf("edit.zip");
            CyroRixArchive.FromFiles(new[] { Write("a.txt", "alpha"), Write("b.txt", "beta") }).SaveAs(zip);
            var replacement = Write("c.txt", "gamma");

            var archive = CyroRixArchive.FromArchive(zip);
            Assert.Equal(2, archive.Count);
            Assert.True(archive.Contains("a.txt"));
            archive.Comment = "edited";
            Assert.Equal("edited", archive.Comment);
            archive.Delete("a.txt");
            archive.ReplaceEntry("b.txt", replacement);
            // Deleting a name that is no longer present throws.
            Assert.Throws<Exception>(() => archive.Delete("a.txt"));
            archive.Save();

            var names = Names(zip);
            Assert.Equal("edited", new CyroRixArchive(zip).Comment);
            Assert.Single(names);
            // Only the end of the replaced entry's name is checked. The full name from the archive
            // is then used to extract.
            Assert.EndsWith("c.txt", names[0]);
            Assert.Equal("gamma", Extracted(zip, names[0]));
            // The same archive must open from a path, a stream and a byte array.
            using (var stream = File.OpenRead(zip))
                Assert.Equal(1, new CyroRixArchive(stream).Count);
            Assert.Equal(1, new CyroRixArchive(File.ReadAllBytes(zip)).Count);
        }

        [Fact]
        public void EmptyArchiveOpens()
        {
            var zip = PathOf("empty.zip");
            // The empty zip is written with SharpZipLib, since this library refuses to save one.
            using (var output = new ZipOutputStream(File.Create(zip)))
                output.Finish();

            Assert.Equal(0, new CyroRixArchive(zip).Count);
            using (var stream = File.OpenRead(zip))
                Assert.Equal(0, new CyroRixArchive(stream).Count);
            Assert.Equal(0, new CyroRixArchive(File.ReadAllBytes(zip)).Count);
        }

        [Fact]
        public void SaveWithoutStoredPathIsRefused()
        {
            var archive = CyroRixArchive.FromFile(Write("a.txt", "alpha"));
            // FromFile stores no target path, so only SaveAs can write this archive.
            Assert.Throws<ArgumentException>(() => archive.Save());
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void RightPasswordOpensAndWrongOneIsRefused(int files)
        {
            // The range keeps the first one or two paths, so both a single-entry and a multi-entry
            // archive are checked.
            var paths = new[] { Write("a.txt", "alpha"), Write("b.txt", "beta") }[..files];
            var zip = PathOf("secret.zip");
            var archive = CyroRixArchive.FromFiles(paths);
            archive.Encrypt("pw", EncryptionMethods.AES256);
            archive.SaveAs(zip);

            Assert.Equal(files, new CyroRixArchive(zip, "pw").Count);
            Assert.Equal(files, new CyroRixArchive(File.ReadAllBytes(zip), "pw").Count);
            // A wrong password gives a plain Exception with this exact message from the path,
            // stream and byte constructors alike.
            Assert.Equal("(CyroRix) Incorrect password", Assert.Throws<Exception>(() => new CyroRixArchive(zip, "bad")).Message);
            Assert.Equal("(CyroRix) Incorrect password", Assert.Throws<Exception>(() => new CyroRixArchive(File.OpenRead(zip), "bad")).Message);
            Assert.Equal("(CyroRix) Incorrect password", Assert.Throws<Exception>(() => new CyroRixArchive(File.ReadAllBytes(zip), "bad")).Message);
            // Opening an encrypted archive without a password throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => new CyroRixArchive(zip));
            Assert.Equal("alpha", Extracted(zip, "a.txt", "pw"));
            // On extraction a wrong password gives ArgumentException instead.
            Assert.Throws<ArgumentException>(() => Extracted(zip, "a.txt", "bad"));
        }

        [Fact]
        public void PasswordIsSetAndRemoved()
        {
            var zip = PathOf("secret.zip");
            var archive = CyroRixArchive.FromFile(Write("a.txt", "alpha"));
#pragma warning disable CS0618
            archive.SetPassword("pw", EncryptionMethods.Traditional);
#pragma warning restore CS0618
            archive.SaveAs(zip);
            Assert.True(new CyroRixArchive(zip, "pw").Entries()[0].IsCrypted);

            var opened = new CyroRixArchive(zip, "pw");
            opened.RemoveEncryption();
            opened.SaveAs(PathOf("plain.zip"));
            // Once encryption is removed, passing a password to the plain archive throws.
            Assert.Throws<ArgumentNullException>(() => new CyroRixArchive(PathOf("plain.zip"), "pw"));
            Assert.Equal("alpha", Extracted(PathOf("plain.zip"), "a.txt"));

            var aes = CyroRixArchive.FromFile(Write("b.txt", "beta"));
            aes.Encrypt("pw", EncryptionMethods.AES256);
            // Removing encryption before the first save leaves the output plain.
            aes.RemoveEncryption();
            aes.SaveAs(PathOf("aes-removed.zip"));
            Assert.Equal("beta", Extracted(PathOf("aes-removed.zip"), "b.txt"));
        }

        [Fact]
        public void OpenedArchiveTakesANewPassword()
        {
            var zip = PathOf("secret.zip");
            var archive = CyroRixArchive.FromFile(Write("a.txt", "alpha"));
            archive.Encrypt("old", EncryptionMethods.AES256);
            archive.SaveAs(zip);

            var opened = new CyroRixArchive(zip, "old");
            // The new password and method replace the old ones, and the old password is then
            // refused.
            opened.Encrypt("new", EncryptionMethods.AES128);
            opened.SaveAs(PathOf("renewed.zip"));
            Assert.Equal("alpha", Extracted(PathOf("renewed.zip"), "a.txt", "new"));
            Assert.Equal("(CyroRix) Incorrect password", Assert.Throws<Exception>(() => new CyroRixArchive(PathOf("renewed.zip"), "old")).Message);
        }

        [Fact]
        public void EntryThatLeavesTheFolderIsNotExtracted()
        {
            var zip = PathOf("evil.zip");
            using (var output = new ZipOutputStream(File.Create(zip)))
            {
                // A hand-built "../" entry would escape the output folder if extracted as named.
                output.PutNextEntry(new ZipEntry("../evil.txt"));
                output.Write(new byte[] { 1, 2, 3 }, 0, 3);
            }

            // Extraction throws IOException and leaves nothing outside the target.
            Assert.Throws<IOException>(() => CyroRixArchive.ExtractArchiveToDirectory(zip, PathOf("out")));
            Assert.False(File.Exists(PathOf("evil.txt")));
        }
    }
}
