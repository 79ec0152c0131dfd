using System;
using System.IO;
using CyroRix;

namespace CyroRix.Example
{
    /// <summary>
    /// Zips the files and folders given, lists the archive and extracts it again. Without a licence
    /// key the licence check refuses, and the notice it gives is printed.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: CyroRix.Example <output folder> <file or folder>...");
                return 1;
            }

            Console.WriteLine("Licensed: " + License.IsLicensed);
            try
            {
                Directory.CreateDirectory(args[0]);
                var zipPath = Path.Combine(args[0], "example.zip");
                CyroRixArchive.FromFiles(args[1..]).SaveAs(zipPath);

                foreach (var entry in new CyroRixArchive(zipPath).Entries())
                    Console.WriteLine(entry.Name + "  " + entry.Size + " bytes");

                var extracted = Path.Combine(args[0], "extracted");
                CyroRixArchive.ExtractArchiveToDirectory(zipPath, extracted);
                Console.WriteLine("Extracted to " + extracted);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 2;
            }
        }
    }
}
