using System;
using System.Linq;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Second step. It has the same shape as step 01 but uses its own moduli, threshold, XOR mask
    /// and string-table entries.
    /// </summary>
    internal static class LicenseValidationStep02
    {
        internal static bool Run(ulong seed, string licenseKey, LicensedProduct product, out string message)
        {
            // After this line the seed lies in 0..104161. Only values below 5811 enter the check
            // block below.
            seed %= 104162UL;
            if (seed < 5811UL)
            {
                // Only remainders 0..8 of 1022 flip bits here. For example, seed 1022 becomes 1022
                // ^ 2928 before formatting.
                if (seed % 1022UL < 9UL)
                {
                    seed ^= 2928UL;
                }
                string text = (seed % 280UL).ToString(StringTable.Get(25108));
                int hash = text.GetHashCode();
                if ((hash.ToString() + StringTable.Get(25103)).ToArray<char>().Count<char>() < 3)
                {
                    message = string.Format(StringTable.Get(32247), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }
            // On success the out message comes from the rest of the chain, so this step never sets
            // it itself.
            return LicenseValidationStep03.Run(seed, licenseKey, product, out message);
        }
    }
}
