using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace RalviVo.Extensions
{
    internal class LicenseFileLocator
    {
        /// <summary>
        /// Any failure, including the file not being found, is reported as false rather than
        /// thrown.
        /// </summary>
        public static bool CheckLicenseFile(string fileName, string licenseKey)
        {
            string filePath = FindFile(fileName, true);
            try
            {
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    LicenseFileVerifier.Verify(fileStream, licenseKey);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Find a file recursively
        /// </summary>
        internal static string FindFile(string fileName, bool copyIfFoundIntoCwd = true)
        {
            string filename = Path.GetFileName(fileName); // get the name without path
            if (File.Exists(fileName)) // can we get the file as it was named
                return fileName;

            try
            {
                var path = Path.GetDirectoryName(fileName); // try and get a path, and if we have one, make it fully qualified
                // A bare file name has no directory part, so the search starts from the current
                // directory.
                path = string.IsNullOrWhiteSpace(path) ? "." : path;
                if (path != null && Directory.Exists(Path.GetFullPath(path))) // we have a path, so convert it to fully qualified
                {
                    // search for the file recursively and pick the first one (if any)
                    var matches = FindFiles(Path.GetFullPath(path), filename, true);
                    if (matches.Count() > 0)
                        return matches.Select(Path.GetFullPath).First();
                }
            }
            catch
            {
            }

            try
            {
                var currentDirectory = Directory.GetCurrentDirectory(); // get the CWD
                if (currentDirectory != null && Directory.Exists(Path.GetFullPath(currentDirectory))) // convert it to fully qualified
                {
                    // search for the file recursively and pick the first one (if any)
                    var matches = FindFiles(Path.GetFullPath(currentDirectory), filename, true);
                    if (matches.Count() > 0)
                        return matches.Select(Path.GetFullPath).First();
                }
            }
            catch
            {
            }

            try
            {
                var assemblyDirectory = AppDomain.CurrentDomain.BaseDirectory;
                if (assemblyDirectory != null && Directory.Exists(Path.GetFullPath(assemblyDirectory))) // convert it to fully qualified
                {
                    // search for the file recursively and pick the first one (if any)
                    var matches = FindFiles(Path.GetFullPath(assemblyDirectory), filename, true);
                    if (matches.Count() > 0)
                        return matches.Select(Path.GetFullPath).First();
                }
            }
            catch
            {
            }

            try
            {
                var assemblyDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase);
                if (assemblyDirectory != null && Directory.Exists(Path.GetFullPath(assemblyDirectory))) // convert it to fully qualified
                {
                    // search for the file recursively and pick the first one (if any)
                    var matches = FindFiles(Path.GetFullPath(assemblyDirectory), filename, true);
                    if (matches.Count() > 0)
                        return matches.Select(Path.GetFullPath).First();
                }
            }
            catch
            {
            }

            try
            {
                var currentDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (currentDirectory != null && Directory.Exists(Path.GetFullPath(currentDirectory))) // convert it to fully qualified
                {
                    // search for the file recursively and pick the first one (if any)
                    var matches = FindFiles(Path.GetFullPath(currentDirectory), filename, true);
                    if (matches.Count() > 0)
                        return matches.Select(Path.GetFullPath).First();
                }
            }
            catch
            {
            }

            // very cheeky, we've pretty much exhausted our options
            // we will check if this assembly has a parent directory, or the parent's, or the parent's
            // this solves cases where the file is there, but not being found
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);

            try
            {
                if (dir != null) // convert it to fully qualified
                {
                    int i = 0;
                    // Walks at most five levels up, starting with the base directory itself.
                    while (dir != null && i < 5)
                    {
                        if (dir.EnumerateFiles(Constants.ProjectFileSearchExpression).Count() > 0)
                        {
                            // search for the file recursively and pick the first one (if any)
                            var matches = FindFiles(dir.FullName, filename, true);
                            if (matches.Count() > 0)
                            {
                                if (copyIfFoundIntoCwd)
                                {
                                    // do a cheeky file copy
                                    try
                                    {
                                        // Copies the found file into the base directory and
                                        // searches again with copying off, so this step cannot
                                        // recurse a second time; if the target already exists the
                                        // copy fails and the not-found exception below is thrown.
                                        File.Copy(matches.First(), Path.Combine(Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory), filename));
                                        return FindFile(fileName, false);
                                    }
                                    catch
                                    {
                                    }
                                }

                                throw new FileNotFoundException(Constants.InputFileNotFoundLine1 + filename + Constants.InputFileNotFoundLine2, filename);
                            }
                        }
                        dir = dir.Parent;
                        i++;
                    }
                }
            }
            catch (FileNotFoundException f)
            {
                // Only the not-found exception for this file name passes on; other not-found
                // errors fall through to the final throw.
                if (f.FileName == filename)
                    throw f;
                //else continue as before
            }
            // we have reached the end of possibility, so throw in the towel
            throw new FileNotFoundException(Constants.InputFileNotFoundLine1 + filename + Constants.LicenseFileToLongExplanation, filename);
        }


        /// <summary>
        /// Depth first search; with stopAtFirstMatch a directory with a direct match is not
        /// descended into, but sibling subtrees are still searched and may add more matches.
        /// </summary>
        private static IEnumerable<string> FindFiles(string directory, string searchPattern, bool stopAtFirstMatch)
        {
            List<string> matches = new List<string>();
            try
            {
                matches.AddRange(Directory.GetFiles(directory, searchPattern, SearchOption.TopDirectoryOnly));
                if (stopAtFirstMatch && matches.Count > 0)
                {
                    return matches;
                }
                foreach (string subDirectory in Directory.GetDirectories(directory))
                {
                    matches.AddRange(FindFiles(subDirectory, searchPattern, stopAtFirstMatch));
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
            return matches;
        }

        public static bool CheckEmbeddedLicenseFile(
          string resourceFileName,
          Assembly assembly,
          string licenseKey)
        {
            using (Stream resourceStream = GetEmbeddedResource(resourceFileName, assembly))
            {
                // A null stream is not verified and still gives true; a failed verification is
                // wrapped with the file name and key.
                if (resourceStream != null)
                {
                    try
                    {
                        LicenseFileVerifier.Verify(resourceStream, licenseKey);
                    }
                    catch (Exception ex)
                    {
                        throw new LicenseFileException(Constants.FailedToCheckFile + resourceFileName + Constants.UsingThisLicenseKey + licenseKey, ex);
                    }
                }
                return true;
            }
        }

        public static Stream GetEmbeddedResource(string resourceFileName, Assembly assembly)
        {
            // Matching by suffix lets the resource be found whatever namespace prefix it was
            // embedded under; the first suffix match wins.
            var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith(resourceFileName));
            if (string.IsNullOrWhiteSpace(resourceName))
                throw new ResourceNotFoundException(Constants.ResourceFileNotFound1 + resourceFileName + Constants.ResourceFileNotFound2);
            IronSoftware.Logger.Log(Constants.ExtractedFileLine1 + resourceFileName + Constants.ExtractedFileLine2 + assembly.FullName, ConsoleColor.DarkYellow);
            return assembly.GetManifestResourceStream(resourceName);
        }
    }
}
