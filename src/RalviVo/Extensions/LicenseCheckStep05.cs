using System;
using System.Linq;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Fifth void step. A formatted value mod 736 feeds the hash.
    /// </summary>
    internal static class LicenseCheckStep05
    {
        internal static void Run(ulong seed, string licenseKey, LicensedProduct product)
        {
            // The seed becomes 0..31572. Only values under 1971 are checked.
            seed %= 31573UL;
            if (seed < 1971UL)
            {
                // Remainders 0..8 of 1102 XOR with 9512. Within 0..1970 these are 0..8 and
                // 1102..1110.
                if (seed % 1102UL < 9UL)
                {
                    seed ^= 9512UL;
                }
                string text = (seed % 736UL).ToString(StringTable.Get(32544));
                int hash = text.GetHashCode();
                if ((hash.ToString() + StringTable.Get(32539)).ToArray<char>().Count<char>() < 3)
                {
                    return;
                }
            }
            // Forwards the seed to step 06.
            LicenseCheckStep06.Run(seed, licenseKey, product);
        }
    }
}
