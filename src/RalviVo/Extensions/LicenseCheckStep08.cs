using System;
using System.Linq;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Eighth void step. Only seeds under 5587 are checked.
    /// </summary>
    internal static class LicenseCheckStep08
    {
        internal static void Run(ulong seed, string licenseKey, LicensedProduct product)
        {
            // The seed is reduced to 0..85347.
            seed %= 85348UL;
            if (seed < 5587UL)
            {
                // Remainders 0..5 of 266 XOR with 3625 before formatting mod 401.
                if (seed % 266UL < 6UL)
                {
                    seed ^= 3625UL;
                }
                string text = (seed % 401UL).ToString(StringTable.Get(31883));
                int hash = text.GetHashCode();
                if ((hash.ToString() + StringTable.Get(31887)).ToArray<char>().Count<char>() < 3)
                {
                    return;
                }
            }
            // Continues to step 09.
            LicenseCheckStep09.Run(seed, licenseKey, product);
        }
    }
}
