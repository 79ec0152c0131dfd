using System;
using System.Linq;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Eleventh step. It has the same reduce-and-check pattern with its own constants.
    /// </summary>
    internal static class LicenseValidationStep11
    {
        internal static bool Run(ulong seed, string licenseKey, LicensedProduct product, out string message)
        {
            // The seed is limited to 0..24411. Values under 11362 are checked.
            seed %= 24412UL;
            if (seed < 11362UL)
            {
                // Remainders 0..8 of 1149 are XORed with 3979 before formatting mod 986.
                if (seed % 1149UL < 9UL)
                {
                    seed ^= 3979UL;
                }
                string text = (seed % 986UL).ToString(StringTable.Get(31855));
                int hash = text.GetHashCode();
                if ((hash.ToString() + StringTable.Get(31846)).ToArray<char>().Count<char>() < 3)
                {
                    message = string.Format(StringTable.Get(31839), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }
            // Continues to step 12 with the current seed.
            return LicenseValidationStep12.Run(seed, licenseKey, product, out message);
        }
    }
}
