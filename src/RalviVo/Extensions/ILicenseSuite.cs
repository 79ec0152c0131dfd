using System.Reflection;

namespace RalviVo.Extensions
{
    /// <summary>
    /// What the licensing code needs to know of a product.
    /// </summary>
    internal interface ILicenseSuite
    {
        Assembly ProductAssembly { get; }

        string ProductName { get; }

        string WebsiteDomain { get; }

        string LicenseKeyPath { get; }

        string ExpiredLicenseKeyPath { get; }
    }
}
