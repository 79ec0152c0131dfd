using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using System;

namespace IronSoftware.Deployment
{
    /// <summary>
    /// Deploys one package version: downloads the .nupkg into Path, extracts
    /// runtimes/{os}-{arch}/native from it into the first subfolder of Path (or Path itself), then
    /// renames the native files. After success Path points at that extraction folder.
    /// </summary>
    class NuGetDeployment : IDeployment
    {
        private readonly string _version;
        private readonly string _assemblyName;
        private readonly string _originalAssemblyName;
        
        // Global HttpClient singleton following .NET best practices
        private static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Follows Path, so after a successful Deploy this reports the extraction folder rather
        /// than the folder given to the constructor.
        /// </summary>
        public string ActualPath 
        {
            get { return Path; }
        }

        /// <summary>
        /// The actual assembly being deployed
        /// </summary>
        public Assembly Assembly
        {
            get { return null; }
        }

        /// <summary>
        /// Whether the deployment has been deployed successfully
        /// </summary>
        public bool IsDeployed { get; private set; }

        /// <summary>
        /// The name of the deployment
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// (Readonly) the path to the deployment
        /// </summary>
        public string Path { get; private set; }

        /// <summary>
        /// Path, id and version must be non-blank or ArgumentException is thrown. If either
        /// assembly name is blank, the rename step later does nothing.
        /// </summary>
        public NuGetDeployment(string path, string id, string version, string assemblyName = null, string originalAssemblyName = null)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Invalid NuGet deployment path", nameof(path));
            }

            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException("Invalid NuGet package ID", nameof(id));
            }

            if (string.IsNullOrWhiteSpace(version))
            {
                throw new ArgumentException("Invalid NuGet package version", nameof(version));
            }

            Name = id;
            Path = path;

            _version = version;
            _assemblyName = assemblyName;
            _originalAssemblyName = originalAssemblyName;
        }

        public void Cleanup()
        {
        }

        public void Deploy()
        {
            if (string.IsNullOrWhiteSpace(Path))
            {
                throw new NullReferenceException("Invalid NuGet deployment path");
            }

            Directory.CreateDirectory(Path);

            // For id "Foo" and version "1.2.3" this is Path/Foo.1.2.3.nupkg.
            var destinationFile = System.IO.Path.Combine(Path, $"{Name}.{_version}.nupkg");
            var exceptions = new List<System.Exception>();

            // Try to deploy the package 3 times
            for (var i = 0; i < 3; ++i)
            {
                try
                {
                    // Download NuGet package (doesn't overwrite existing file)
                    if (!File.Exists(destinationFile))
                    {
                        // Keep the ".../package/{id}/{version}" shape: GetFallbackUrls reads the
                        // id and version back out of the last two segments.
                        var url = $"https://www.nuget.org/api/v2/package/{this.Name}/{this._version}";
                        this.Download(url, destinationFile);
                    }

                    // Extract the contents of NuGet package
                    var arch = Helper.GetArch();
                    var os = Helper.GetOS();
                    // Zip entry names use '/', so the separator chosen by Path.Combine is
                    // normalised before Extract matches entries by prefix.
                    var sourceDir = System.IO.Path.Combine("runtimes", $"{os}-{arch}", "native").Replace("\\", "/");
                    // A folder with no subfolder yet is itself the destination.
                    var destDir = Directory.EnumerateDirectories(Path).FirstOrDefault() ?? Path;
                    this.Extract(destinationFile, sourceDir, destDir);

                    // Rename the native assembly files to follow standard naming conventions
                    this.RenameAssemblyFiles(destDir, this._originalAssemblyName, this._assemblyName);

                    this.IsDeployed = true;
                    // Path changes only on success, so every retry in this loop uses the original
                    // folder. A second Deploy call would start from the extraction folder.
                    this.Path = destDir;
                    Logger.Log($"Successfully deployed NuGet package '{this.Name}' to '{this.Path}'", ConsoleColor.DarkYellow);
                    break;
                }
                catch (System.Exception e)
                {
                    // Cleanup partial downloads
                    if (File.Exists(destinationFile))
                    {
                        // A failure at any step discards the package so the next attempt downloads
                        // again instead of reusing a possibly truncated file. If this Delete
                        // throws, that exception leaves the loop at once.
                        File.Delete(destinationFile);
                    }

                    // Re-try on the next iteration
                    exceptions.Add(e);
                    
                    // i counts from 0, so this is the third failure, and the AggregateException
                    // holds all three.
                    if (i >= 2)
                    {
                        // Give up
                        throw new AggregateException(exceptions);
                    }
                }
            }
        }

        protected virtual void Download(string url, string path)
        {
            // Use async method but block for interface compatibility; its awaits do not resume on
            // the caller's synchronization context, so blocking here cannot deadlock.
            this.DownloadAsync(url, path).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Tries each URL in order, up to 3 times each, waiting 1 s and then 2 s between attempts.
        /// The first success returns. With 2 URLs there are at most 6 requests and 3 s of waiting
        /// per URL. Every failure ends up in the inner AggregateException.
        /// </summary>
        protected virtual async System.Threading.Tasks.Task DownloadAsync(string url, string path)
        {
            var fallbackUrls = GetFallbackUrls(url);
            var allExceptions = new List<System.Exception>();

            // Configure HttpClient once
            if (_httpClient.DefaultRequestHeaders.UserAgent.Count == 0)
            {
                // The client is shared by all instances. Its Timeout cannot be changed once it has
                // sent a request, so the empty-User-Agent check limits this setup to the first
                // call.
                _httpClient.DefaultRequestHeaders.Add("User-Agent", "IronSoftware-Runtime-Downloader/1.0");
                _httpClient.Timeout = TimeSpan.FromMinutes(10);
            }

            foreach (var downloadUrl in fallbackUrls)
            {
                Logger.Log($"Downloading NuGet package from '{downloadUrl}'", ConsoleColor.DarkYellow);
                
                var max_loops = 3;
                for (var i = 0; i < max_loops; ++i)
                {
                    try
                    {
                        // Add TLS 1.2 support for HTTPS connections
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        
                        using (var response = await _httpClient.GetAsync(downloadUrl).ConfigureAwait(false))
                        {
                            response.EnsureSuccessStatusCode();

                            // FileMode.Create truncates any partial file left by an earlier
                            // attempt or URL.
                            using (var fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                await response.Content.CopyToAsync(fileStream).ConfigureAwait(false);
                                Logger.Log($"Successfully downloaded package from '{downloadUrl}'", ConsoleColor.DarkYellow);
                                return; // Success!
                            }
                        }
                    }
                    catch (System.Exception e)
                    {
                        Logger.Log($"Download attempt {i + 1}/{max_loops} failed from '{downloadUrl}': {e.Message}", ConsoleColor.DarkYellow);
                        allExceptions.Add(e);
                        
                        // There is no wait after the last attempt on a URL, so the next URL starts
                        // immediately.
                        if (i < max_loops - 1)
                        {
                            // Wait a bit before retrying
                            await System.Threading.Tasks.Task.Delay(1000 * (i + 1)).ConfigureAwait(false);
                        }
                    }
                }
            }

            // All attempts failed - cleanup partial files
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // Ignore cleanup errors
            }

            // Provide user feedback about the failure
            var urlName = url.Split(new[] { "package/" }, StringSplitOptions.None).Last().Replace("/", " version ");
            var aggregateException = new AggregateException("All fallback download attempts failed", allExceptions);
            
            throw new DeploymentException($"Failed downloading NuGet package at runtime from all sources. Tried {fallbackUrls.Count} different URLs. Please add '{urlName}' Nuget package to your .NET project.", aggregateException);
        }

        /// <summary>
        /// Get fallback URLs for NuGet package download, prioritizing NuGet.org API
        /// </summary>
        protected virtual List<string> GetFallbackUrls(string primaryUrl)
        {
            // The order is: primary URL, then the v3 flat-container URL, then macOS variants when
            // running on OSX. If the primary URL cannot be parsed, only it is returned.
            var urls = new List<string>();
            
            // Add the original URL first
            urls.Add(primaryUrl);
            
            // Extract package information from the primary URL
            var packageInfo = this.ExtractPackageInfo(primaryUrl);
            if (packageInfo != null)
            {
                // Flat-container paths use the lowercase id and version, e.g. Foo/1.2.3 becomes
                // .../foo/1.2.3/foo.1.2.3.nupkg.
                var packageId = packageInfo.Id.ToLowerInvariant();
                var version = packageInfo.Version.ToLowerInvariant();
                
                // NuGet.org v3 API (preferred fallback) - use StringBuilder for better performance
                var nugetOrgUrl = new StringBuilder("https://api.nuget.org/v3-flatcontainer/");
                nugetOrgUrl.Append(packageId).Append('/').Append(version).Append('/');
                nugetOrgUrl.Append(packageId).Append('.').Append(version).Append(".nupkg");
                urls.Add(nugetOrgUrl.ToString());
                
                // Platform-specific fallbacks
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    urls.AddRange(this.GetMacOSFallbackUrls(packageInfo));
                }
            }
            
            return urls;
        }

        /// <summary>
        /// Get macOS-specific fallback URLs for cross-platform package names
        /// </summary>
        protected virtual List<string> GetMacOSFallbackUrls(PackageInfo packageInfo)
        {
            // Returns an empty list when the id has neither macOS casing and no doubled suffix.
            // Each variant adds a v2 URL followed by a v3 URL.
            var fallbackUrls = new List<string>();

            // Check if this is a macOS package that might have case inconsistencies
            string alternativePackageId = null;
            
            // Matching is ordinal and case-sensitive. ".MacOS" wins when both casings are present,
            // so only one swap is made.
            if (packageInfo.Id.Contains(".MacOS"))
            {
                // Try .MacOs variant (mixed case issue)
                alternativePackageId = packageInfo.Id.Replace(".MacOS", ".MacOs");
            }
            else if (packageInfo.Id.Contains(".MacOs"))
            {
                // Try .MacOS variant (proper case)
                alternativePackageId = packageInfo.Id.Replace(".MacOs", ".MacOS");
            }

            if (alternativePackageId != null && alternativePackageId != packageInfo.Id)
            {
                // Add alternative NuGet.org URL
                var altNugetOrgUrl = new StringBuilder("https://www.nuget.org/api/v2/package/");
                altNugetOrgUrl.Append(alternativePackageId).Append('/').Append(packageInfo.Version);
                fallbackUrls.Add(altNugetOrgUrl.ToString());

                // Add alternative v3 API URL
                var altV3Url = new StringBuilder("https://api.nuget.org/v3-flatcontainer/");
                var altPackageIdLower = alternativePackageId.ToLowerInvariant();
                var versionLower = packageInfo.Version.ToLowerInvariant();
                altV3Url.Append(altPackageIdLower).Append('/').Append(versionLower).Append('/');
                altV3Url.Append(altPackageIdLower).Append('.').Append(versionLower).Append(".nupkg");
                fallbackUrls.Add(altV3Url.ToString());
            }

            // Also try lowercase variations for cross-platform compatibility
            var lowerCaseId = packageInfo.Id.Replace(".MacOS.MacOS", ".MacOS")
                                          .Replace(".macOS.macOS", ".macOS")
                                          .Replace(".MacOs.MacOs", ".MacOs")
                                          .Replace(".macos.macos", ".macos");
            
            if (lowerCaseId != packageInfo.Id)
            {
                // Add corrected NuGet.org URL
                var correctedNugetOrgUrl = new StringBuilder("https://www.nuget.org/api/v2/package/");
                correctedNugetOrgUrl.Append(lowerCaseId).Append('/').Append(packageInfo.Version);
                fallbackUrls.Add(correctedNugetOrgUrl.ToString());

                // Add corrected v3 API URL
                var correctedV3Url = new StringBuilder("https://api.nuget.org/v3-flatcontainer/");
                var correctedLower = lowerCaseId.ToLowerInvariant();
                var versionLower = packageInfo.Version.ToLowerInvariant();
                correctedV3Url.Append(correctedLower).Append('/').Append(versionLower).Append('/');
                correctedV3Url.Append(correctedLower).Append('.').Append(versionLower).Append(".nupkg");
                fallbackUrls.Add(correctedV3Url.ToString());
            }

            return fallbackUrls;
        }

        /// <summary>
        /// Extract package ID and version from a NuGet URL
        /// </summary>
        protected virtual PackageInfo ExtractPackageInfo(string url)
        {
            // "/api/v2/package/Foo/1.2.3" gives Id "Foo" and Version "1.2.3", case unchanged.
            // Flat-container URLs have no "package" segment and yield null. A malformed URL is
            // logged and returns null rather than throwing.
            try
            {
                var uri = new Uri(url);
                var pathParts = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                
                // Expected patterns:
                // /api/v2/package/PackageId/Version
                // /api/v3/package/PackageId/Version
                if (pathParts.Length >= 3 && pathParts[pathParts.Length - 3] == "package")
                {
                    return new PackageInfo
                    {
                        Id = pathParts[pathParts.Length - 2],
                        Version = pathParts[pathParts.Length - 1]
                    };
                }
            }
            catch (System.Exception e)
            {
                Logger.Log($"Failed to extract package info from URL '{url}': {e.Message}", ConsoleColor.DarkYellow);
            }
            
            return null;
        }

        /// <summary>
        /// Provides a detailed platform-specific error message for download failures
        /// </summary>
        public string GetPlatformSpecificErrorMessage(System.Exception e)
        {
            // Alternative names are listed only when they differ from Name. The second one differs
            // only for a doubled ".MacOS.MacOS" suffix.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Error while downloading NuGet package '{Name}' version '{_version}': '{e.Message}'.");
            
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                sb.AppendLine("macOS-specific troubleshooting:");
                sb.AppendLine($"1. Verify package '{Name}' exists for macOS platform");
                sb.AppendLine("2. Check network connectivity and proxy settings");
                sb.AppendLine("3. Try installing the package manually via NuGet Package Manager");
                
                // Suggest alternative package names
                var alternativeNames = new[] {
                    Name.Replace(".MacOS", ".MacOs"),
                    Name.Replace(".MacOS.MacOS", ".MacOS")
                };
                
                sb.AppendLine("4. Alternative package names to try:");
                foreach (var altName in alternativeNames)
                {
                    if (altName != Name)
                    {
                        sb.AppendLine($"   - {altName} version {_version}");
                    }
                }
            }
            
            // Add fallback attempt information if available
            if (e is AggregateException aggException)
            {
                // Only the direct inner exceptions of an AggregateException passed in are listed.
                // Nested exceptions are not walked.
                sb.AppendLine($"Multiple download attempts failed ({aggException.InnerExceptions.Count} attempts):");
                for (int i = 0; i < aggException.InnerExceptions.Count; i++)
                {
                    sb.AppendLine($"  Attempt {i + 1}: {aggException.InnerExceptions[i].Message}");
                }
            }
            
            // Generate platform-specific diagnostic report
            var contactUrl = "https://support.example/contact-us/";
            var errorCode = "MACOS_DOWNLOAD_FALLBACK";
            
           return ExceptionReport.GetExceptionReport(sb.ToString(), contactUrl, errorCode);
        }

        /// <summary>
        /// Extract a directory of files from a zip archive.
        /// </summary>
        /// <param name="archive_path">File path to the zip archive.</param>
        /// <param name="source_dir">Directory to extract from the zip folder.</param>
        /// <param name="dest_dir">Directory to local file system to extract files to.</param>
        protected virtual void Extract(string archive_path, string source_dir, string dest_dir)
        {
            // Entries under source_dir are written below dest_dir with the prefix removed. For
            // example, "runtimes/os-arch/native/sub/x.so" becomes dest_dir/sub/x.so. Directory
            // entries end in '/' and are skipped. Existing files are overwritten. An archive
            // without that folder extracts nothing and raises no error.
            Logger.Log($"Extracting package contents '{archive_path}/{source_dir}' to '{dest_dir}'", ConsoleColor.DarkYellow);
            // Extract files from the archive
            using (var archive = ZipFile.OpenRead(archive_path))
            {
                var files = archive.Entries.Where(e => (e.FullName.StartsWith(source_dir) && !e.FullName.EndsWith("/")));
                foreach (var file in files)
                {
                    // Create folder (if missing)
                    var path = file.FullName.Replace(source_dir + "/", "");
                    var parts = path.Split('/');
                    var fullPath = dest_dir;
                    foreach (var part in parts)
                    {
                        fullPath = System.IO.Path.Combine(fullPath, part);
                    }

                    var dir = System.IO.Path.GetDirectoryName(fullPath);
                    Directory.CreateDirectory(dir);

                    // Extract file
                    file.ExtractToFile(fullPath, true);
                }
            }
        }

        /// <summary>
        /// Rename the native assembly files to follow standard naming conventions.
        /// </summary>
        private void RenameAssemblyFiles(string directory, string originalName, string newName)
        {
            // Only files directly in the directory are matched, and only the last extension is
            // kept. With originalName "a" and newName "b", "a.dll" becomes "b.dll" and "a.so.1"
            // becomes "b.1".
            if (string.IsNullOrWhiteSpace(newName) || string.IsNullOrWhiteSpace(originalName))
            {
                return;
            }

            var files = Directory.GetFiles(directory, $"{originalName}.*");
            foreach (var file in files)
            {
                var extension = System.IO.Path.GetExtension(file);
                var newPath = System.IO.Path.Combine(directory, $"{newName}{extension}");
                // A file renamed by an earlier run is replaced.
                if (File.Exists(newPath))
                {
                    File.Delete(newPath);
                }
                File.Move(file, newPath);
            }
        }

        public override string ToString()
        {
            return $"{Name}({_version})";
        }

        /// <summary>
        /// Values as parsed from the URL, in their original case. The v3 URL builders lowercase
        /// them.
        /// </summary>
        protected class PackageInfo
        {
            public string Id { get; set; }
            public string Version { get; set; }
        }
    }
}
