using System;
using System.Linq;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Eighth step. Its XOR mask 11893 is larger than the threshold, so flipped seeds leave the
    /// checked range.
    /// </summary>
    internal static class LicenseValidationStep08
    {
        internal static bool Run(ulong seed, string licenseKey, LicensedProduct product, out string message)
        {
            // The seed is reduced to 0..63695. Only values under 4048 are checked.
            seed %= 63696UL;
            if (seed < 4048UL)
            {
                // Remainders 0..7 of 764 are XORed with 11893. The result is then reduced mod 636
                // before formatting.
                if (seed % 764UL < 8UL)
                {
                    seed ^= 11893UL;
                }
                string text = (seed % 636UL).ToString(StringTable.Get(31974));
                int hash = text.GetHashCode();
                if ((hash.ToString() + StringTable.Get(31953)).ToArray<char>().Count<char>() < 3)
                {
                    message = string.Format(StringTable.Get(31942), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }
            // Passes on to step 09. A flipped seed may exceed 4048 here.
            return LicenseValidationStep09.Run(seed, licenseKey, product, out message);
        }
    }
}
