using System;
using System.Linq;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Seventh step. Its modulus is smaller than its threshold, which changes when the check block
    /// runs.
    /// </summary>
    internal static class LicenseValidationStep07
    {
        internal static bool Run(ulong seed, string licenseKey, LicensedProduct product, out string message)
        {
            // After this line the seed is at most 3642. The following 5277 test therefore always
            // passes.
            seed %= 3643UL;
            if (seed < 5277UL)
            {
                // Remainders 0..5 of 377 are XORed with 205. For example, seed 377 becomes 377 ^
                // 205.
                if (seed % 377UL < 6UL)
                {
                    seed ^= 205UL;
                }
                string text = (seed % 425UL).ToString(StringTable.Get(32020));
                int hash = text.GetHashCode();
                if ((hash.ToString() + StringTable.Get(32015)).ToArray<char>().Count<char>() < 3)
                {
                    message = string.Format(StringTable.Get(31991), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }
            // Every seed reaching here was checked, because the threshold test above always
            // passes.
            return LicenseValidationStep08.Run(seed, licenseKey, product, out message);
        }
    }
}
