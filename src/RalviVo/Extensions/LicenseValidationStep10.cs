using System;
using System.Linq;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Tenth step. Like step 07, its modulus is below its threshold, so the block always runs.
    /// </summary>
    internal static class LicenseValidationStep10
    {
        internal static bool Run(ulong seed, string licenseKey, LicensedProduct product, out string message)
        {
            // The seed ends in 0..6895, which is always under 9258. Every call therefore performs
            // the check.
            seed %= 6896UL;
            if (seed < 9258UL)
            {
                // Remainders 0..5 of 186 are flipped with 1700. For example, 186 becomes 186 ^
                // 1700.
                if (seed % 186UL < 6UL)
                {
                    seed ^= 1700UL;
                }
                string text = (seed % 174UL).ToString(StringTable.Get(31885));
                int hash = text.GetHashCode();
                if ((hash.ToString() + StringTable.Get(31877)).ToArray<char>().Count<char>() < 3)
                {
                    message = string.Format(StringTable.Get(31866), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }
            // Step 11 receives a seed of at most 6895, or the XORed value.
            return LicenseValidationStep11.Run(seed, licenseKey, product, out message);
        }
    }
}
