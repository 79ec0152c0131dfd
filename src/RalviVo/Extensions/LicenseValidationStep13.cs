using System;
using System.Linq;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Thirteenth step. Its threshold is only 152, so the check is rare.
    /// </summary>
    internal static class LicenseValidationStep13
    {
        internal static bool Run(ulong seed, string licenseKey, LicensedProduct product, out string message)
        {
            // The seed becomes 0..100281. Only values 0..151 are checked.
            seed %= 100282UL;
            if (seed < 152UL)
            {
                // Remainders 0..2 of 787 are XORed. Within 0..151 these are exactly seeds 0, 1 and
                // 2.
                if (seed % 787UL < 3UL)
                {
                    seed ^= 4221UL;
                }
                string text = (seed % 38UL).ToString(StringTable.Get(31781));
                int hash = text.GetHashCode();
                if ((hash.ToString() + StringTable.Get(31772)).ToArray<char>().Count<char>() < 3)
                {
                    message = string.Format(StringTable.Get(31765), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }
            // Hands the seed to step 14.
            return LicenseValidationStep14.Run(seed, licenseKey, product, out message);
        }
    }
}
