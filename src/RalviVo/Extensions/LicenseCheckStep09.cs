using System;
using System.Linq;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Ninth void step. Its small modulus of 113 makes the XOR branch fairly frequent.
    /// </summary>
    internal static class LicenseCheckStep09
    {
        internal static void Run(ulong seed, string licenseKey, LicensedProduct product)
        {
            // The seed becomes 0..40744. Values under 11491 are checked.
            seed %= 40745UL;
            if (seed < 11491UL)
            {
                // Remainders 0..4 of 113 XOR with 6055, which is about 5 in every 113 seeds.
                if (seed % 113UL < 5UL)
                {
                    seed ^= 6055UL;
                }
                string text = (seed % 925UL).ToString(StringTable.Get(31853));
                int hash = text.GetHashCode();
                if ((hash.ToString() + StringTable.Get(31841)).ToArray<char>().Count<char>() < 3)
                {
                    return;
                }
            }
            // Forwards the seed to step 10.
            LicenseCheckStep10.Run(seed, licenseKey, product);
        }
    }
}
