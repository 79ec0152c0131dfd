using System;
using System.Linq;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Eleventh void step. Over half of its reduced range falls below the threshold.
    /// </summary>
    internal static class LicenseCheckStep11
    {
        internal static void Run(ulong seed, string licenseKey, LicensedProduct product)
        {
            // The seed becomes 0..21087. Values under 10906 are checked.
            seed %= 21088UL;
            if (seed < 10906UL)
            {
                // Remainders 0..3 of 33 XOR with 5776, which is about 4 in every 33 checked seeds.
                if (seed % 33UL < 4UL)
                {
                    seed ^= 5776UL;
                }
                string text = (seed % 176UL).ToString(StringTable.Get(31779));
                int hash = text.GetHashCode();
                if ((hash.ToString() + StringTable.Get(31783)).ToArray<char>().Count<char>() < 3)
                {
                    return;
                }
            }
            // Passes the seed to step 12.
            LicenseCheckStep12.Run(seed, licenseKey, product);
        }
    }
}
