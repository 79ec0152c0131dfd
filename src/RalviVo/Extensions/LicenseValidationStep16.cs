using System;
using System.Linq;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Sixteenth step. It is the last one that can stop early before the final validation step.
    /// </summary>
    internal static class LicenseValidationStep16
    {
        internal static bool Run(ulong seed, string licenseKey, LicensedProduct product, out string message)
        {
            // The seed becomes 0..63933. Only values under 2666 are checked.
            seed %= 63934UL;
            if (seed < 2666UL)
            {
                // Remainders 0..3 of 194 XOR with 10368. The result is then taken mod 65 for
                // formatting.
                if (seed % 194UL < 4UL)
                {
                    seed ^= 10368UL;
                }
                string text = (seed % 65UL).ToString(StringTable.Get(32700));
                int hash = text.GetHashCode();
                if ((hash.ToString() + StringTable.Get(32695)).ToArray<char>().Count<char>() < 3)
                {
                    message = string.Format(StringTable.Get(32684), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }
            // Step 17 receives whatever seed survives all sixteen reductions.
            return LicenseValidationStep17.Run(seed, licenseKey, product, out message);
        }
    }
}
