using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Entry point for the second chain, which runs the checks and discards any outcome.
    /// </summary>
    internal static class LicenseCheckEntry
    {
        public static void Start(string licenseKey, LicensedProduct product)
        {
            // Fixed starting seed. Step 01 reduces it mod 15473 straight away.
            ulong seed = 1362609667UL;
            LicenseCheckStep01.Run(seed, licenseKey, product);
        }
    }
}
