using System;
using System.Reflection;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Licensing suite for CyroRix, referenced by the License class.
    /// </summary>
    internal class CyroRixLicenseSuite : ILicenseSuite
    {
        /// <summary>
        /// Ties the licensing checks to the assembly that contains CyroRixArchive.
        /// </summary>
        public Assembly ProductAssembly => typeof(CyroRix.CyroRixArchive).Assembly;
        /// <summary>
        /// BuildDate comes from the fixed date in CyroRixLicenseHelper rather than from the
        /// assembly file.
        /// </summary>
        public DateTime BuildDate => new CyroRix.Licensing.CyroRixLicenseHelper().GetBuildTime();

        /// <summary>
        /// Every member returns a constant, so the suite carries no state and new instances are
        /// interchangeable.
        /// </summary>
        public string ProductName => Constants.MoreAboutLicenseKeyPath;

        public string WebsiteDomain => Constants.IronSoftwareDomain;

        public string LicenseExceptionsPropertyPath => Constants.LicensingDebugLicenseExceptionsPropertyPath;

        public string NugetPackageName => Constants.Nuget;

        public string MergeNamespace => Constants.Merge;

        public string PdfNugetPackageName => Constants.NugetIronPdf;

        public string ExcelNugetPackageName => Constants.NugetIronXl;

        public string LicenseKeyPath => Constants.LicenseKeyMoreAboutPath;

        public string MergingLicenseKeysPath => Constants.WhatIsMergingLicenseKeysPath;

        public string ExpiredLicenseKeyPath => Constants.ExpiredLicenseKeyPath;

    }
}
