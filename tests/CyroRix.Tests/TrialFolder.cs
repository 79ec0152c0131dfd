using System;
using System.IO;

namespace CyroRixTests
{
    /// <summary>
    /// Base of the archive tests: turns the trial flag on behind the licence check (as a test's own
    /// call may) and gives each test a folder of its own, removed afterwards.
    /// </summary>
    public abstract class TrialFolder : IDisposable
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "cyrorix-" + Guid.NewGuid().ToString("N"));

        protected TrialFolder()
        {
            Directory.CreateDirectory(Folder);
            CyroRix.License.SetTrial(true);
        }

        /// <summary>
        /// Writes a file of the given text into the folder and returns its path.
        /// </summary>
        protected string Write(string name, string text)
        {
            var path = Path.Combine(Folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// 200,000 random letters from a to f: compresses differently at each level.
        /// </summary>
        protected string WriteLetters(string name)
        {
            var random = new Random(7);
            var letters = new char[200000];
            for (int i = 0; i < letters.Length; i++)
                letters[i] = (char)('a' + random.Next(6));
            return Write(name, new string(letters));
        }

        protected string PathOf(string name) => Path.Combine(Folder, name);

        public void Dispose()
        {
            CyroRix.License.SetTrial(false);
            Directory.Delete(Folder, true);
        }
    }
}
