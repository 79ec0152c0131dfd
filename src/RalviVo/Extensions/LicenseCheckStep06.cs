using System;
using System.Linq;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Sixth void step. It has the same flow, with a threshold of 2345.
    /// </summary>
    internal static class LicenseCheckStep06
    {
        internal static void Run(ulong seed, string licenseKey, LicensedProduct product)
        {
            // The seed is limited to 0..107486 before the test.
            seed %= 107487UL;
            if (seed < 2345UL)
            {
                // Remainders 0..3 of 1041 XOR with 11498, then the value is reduced mod 815.
                if (seed % 1041UL < 4UL)
                {
                    seed ^= 11498UL;
                }
                string text = (seed % 815UL).ToString(StringTable.Get(32530));
                int hash = text.GetHashCode();
                if ((hash.ToString() + StringTable.Get(32525)).ToArray<char>().Count<char>() < 3)
                {
                    return;
                }
            }
            // Continues to step 07.
            LicenseCheckStep07.Run(seed, licenseKey, product);
        }
    }
}
