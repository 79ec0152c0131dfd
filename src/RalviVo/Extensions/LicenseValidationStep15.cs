using System;
using System.Linq;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Fifteenth step. Only seeds under 738 reach its check block.
    /// </summary>
    internal static class LicenseValidationStep15
    {
        internal static bool Run(ulong seed, string licenseKey, LicensedProduct product, out string message)
        {
            // The seed is limited to 0..87271 before the threshold test.
            seed %= 87272UL;
            if (seed < 738UL)
            {
                // Remainders 0 and 1 of 464 are XORed with 7272. Within 0..737 these are 0, 1, 464
                // and 465.
                if (seed % 464UL < 2UL)
                {
                    seed ^= 7272UL;
                }
                string text = (seed % 618UL).ToString(StringTable.Get(32728));
                int hash = text.GetHashCode();
                if ((hash.ToString() + StringTable.Get(32723)).ToArray<char>().Count<char>() < 3)
                {
                    message = string.Format(StringTable.Get(32715), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }
            // Passes on to the last scrambling step, step 16.
            return LicenseValidationStep16.Run(seed, licenseKey, product, out message);
        }
    }
}
