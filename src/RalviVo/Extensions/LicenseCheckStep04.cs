using System;
using System.Linq;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Fourth void step. Its XOR mask is far above its threshold.
    /// </summary>
    internal static class LicenseCheckStep04
    {
        internal static void Run(ulong seed, string licenseKey, LicensedProduct product)
        {
            // The seed is reduced to 0..14508. Values under 2149 are checked.
            seed %= 14509UL;
            if (seed < 2149UL)
            {
                // Remainders 0..2 of 724 XOR with 10785, moving those seeds well past 2149.
                if (seed % 724UL < 3UL)
                {
                    seed ^= 10785UL;
                }
                string text = (seed % 761UL).ToString(StringTable.Get(32574));
                int hash = text.GetHashCode();
                if ((hash.ToString() + StringTable.Get(32553)).ToArray<char>().Count<char>() < 3)
                {
                    return;
                }
            }
            // Continues to step 05.
            LicenseCheckStep05.Run(seed, licenseKey, product);
        }
    }
}
