using System;
using System.Linq;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// First step of the void chain. A failed check just returns, so the caller cannot see where
    /// the chain stopped.
    /// </summary>
    internal static class LicenseCheckStep01
    {
        internal static void Run(ulong seed, string licenseKey, LicensedProduct product)
        {
            // The seed becomes 0..15472. Only values under 6223 are checked.
            seed %= 15473UL;
            if (seed < 6223UL)
            {
                // Remainders 0..3 of 639 are XORed with 2075 before formatting mod 138.
                if (seed % 639UL < 4UL)
                {
                    seed ^= 2075UL;
                }
                string text = (seed % 138UL).ToString(StringTable.Get(32630));
                int hash = text.GetHashCode();
                if ((hash.ToString() + StringTable.Get(32609)).ToArray<char>().Count<char>() < 3)
                {
                    return;
                }
            }
            // Continuing passes the reduced seed, so later steps see this step's scrambling.
            LicenseCheckStep02.Run(seed, licenseKey, product);
        }
    }
}
