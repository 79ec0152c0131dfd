using System;
using System.IO;
using CyroRix;
using IronSoftware.Exceptions;
using RalviVo.Extensions;
using Xunit;
using Assert = Xunit.Assert;

namespace CyroRixTests
{
    /// <summary>
    /// The licence check every archive job runs first. Each test leaves the key unset and the trial
    /// flag off, as it found them.
    /// </summary>
    public class LicenseTests : IDisposable
    {
        /// <summary>
        /// A fresh Guid keeps the file name apart from other runs that share the temp folder.
        /// </summary>
        private readonly string file = Path.Combine(Path.GetTempPath(), "cyrorix-licence-" + Guid.NewGuid().ToString("N") + ".txt");

        public LicenseTests()
        {
            File.WriteAllText(file, "data");
            // xUnit builds a new instance per test, so every test starts with no key in code.
            License.LicenseKey = null;
        }

        public void Dispose()
        {
            License.LicenseKey = null;
            License.SetTrial(false);
            File.Delete(file);
        }

        [Fact]
        public void KeyIsReadFromAppSettingsJson()
        {
            var settings = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            // With no key set in code, the key comes from appsettings.json beside the test
            // binaries. The finally block removes the file so later tests see no key.
            File.WriteAllText(settings, "{ \"CyroRix.LicenseKey\": \"MADE-UP-KEY\" }");
            try
            {
                Assert.Equal("MADE-UP-KEY", License.LicenseKey);
            }
            finally
            {
                File.Delete(settings);
            }
        }

        [Fact]
        public void NoKeyIsNotLicensedAndMadeUpKeyIsNotValid()
        {
            Assert.False(License.IsLicensed);
            Assert.False(License.IsValidLicense("MADE-UP-KEY"));
        }

        [Fact]
        public void ArchiveJobWithoutKeyGivesTheNoKeyNotice()
        {
            var ex = Assert.Throws<LicensingException>(() => CyroRixArchive.FromFile(file));
            Assert.StartsWith(Constants.NoLicenseKeyIntro, ex.Message);
        }

        [Fact]
        public void ArchiveJobWithMadeUpKeyGivesTheInvalidKeyNotice()
        {
            License.LicenseKey = "MADE-UP-KEY";
            // Trial mode does not cover a made-up key: the invalid-key notice is still thrown.
            License.SetTrial(true);
            var ex = Assert.Throws<LicensingException>(() => IronTarArchive.FromFile(file));
            Assert.Contains(Constants.Invalid, ex.Message);
            Assert.False(License.IsLicensed);
        }

        [Fact]
        public void ArchiveJobRunsInTrial()
        {
            License.SetTrial(true);
            Assert.NotNull(IronGZipArchive.FromFile(file));
        }
    }
}
