using System;
using System.Linq;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Fourteenth void step. Its format modulus is 101.
    /// </summary>
    internal static class LicenseCheckStep14
    {
        internal static void Run(ulong seed, string licenseKey, LicensedProduct product)
        {
            // The seed is limited to 0..31979. Values under 9290 are checked.
            seed %= 31980UL;
            if (seed < 9290UL)
            {
                // Remainders 0..5 of 1127 XOR with 11230 before reduction mod 101.
                if (seed % 1127UL < 6UL)
                {
                    seed ^= 11230UL;
                }
                string text = (seed % 101UL).ToString(StringTable.Get(32698));
                int hash = text.GetHashCode();
                if ((hash.ToString() + StringTable.Get(32702)).ToArray<char>().Count<char>() < 3)
                {
                    return;
                }
            }
            // Continues to step 15.
            LicenseCheckStep15.Run(seed, licenseKey, product);
        }
    }
}
