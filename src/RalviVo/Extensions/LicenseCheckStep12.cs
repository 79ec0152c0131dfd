using System;
using System.Linq;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Twelfth void step. Its format modulus is 167.
    /// </summary>
    internal static class LicenseCheckStep12
    {
        internal static void Run(ulong seed, string licenseKey, LicensedProduct product)
        {
            // The seed is reduced to 0..21870. Values under 5537 are checked.
            seed %= 21871UL;
            if (seed < 5537UL)
            {
                // Remainders 0..8 of 940 XOR with 7164, which sends those seeds past 5537.
                if (seed % 940UL < 9UL)
                {
                    seed ^= 7164UL;
                }
                string text = (seed % 167UL).ToString(StringTable.Get(31746));
                int hash = text.GetHashCode();
                if ((hash.ToString() + StringTable.Get(31750)).ToArray<char>().Count<char>() < 3)
                {
                    return;
                }
            }
            // Continues to step 13.
            LicenseCheckStep13.Run(seed, licenseKey, product);
        }
    }
}
