using System;
using System.Linq;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Tenth void step. Its threshold is 7085.
    /// </summary>
    internal static class LicenseCheckStep10
    {
        internal static void Run(ulong seed, string licenseKey, LicensedProduct product)
        {
            // The seed is limited to 0..101683 before the test.
            seed %= 101684UL;
            if (seed < 7085UL)
            {
                // Only remainders 0 and 1 of 857 XOR with 4489. Formatting then uses mod 493.
                if (seed % 857UL < 2UL)
                {
                    seed ^= 4489UL;
                }
                string text = (seed % 493UL).ToString(StringTable.Get(31823));
                int hash = text.GetHashCode();
                if ((hash.ToString() + StringTable.Get(31811)).ToArray<char>().Count<char>() < 3)
                {
                    return;
                }
            }
            // Continues to step 11.
            LicenseCheckStep11.Run(seed, licenseKey, product);
        }
    }
}
