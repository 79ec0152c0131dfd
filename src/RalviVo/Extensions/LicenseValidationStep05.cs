using System;
using System.Linq;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Fifth step. It has the same structure, so a change to one step's pattern should be mirrored
    /// across the chain.
    /// </summary>
    internal static class LicenseValidationStep05
    {
        internal static bool Run(ulong seed, string licenseKey, LicensedProduct product, out string message)
        {
            // The seed becomes 0..48779. Because the incoming seed is already small, this
            // remainder often leaves it unchanged.
            seed %= 48780UL;
            if (seed < 10882UL)
            {
                // The small modulus 31 means roughly 9 of every 31 seeds below 10882 are XORed
                // with 4884.
                if (seed % 31UL < 9UL)
                {
                    seed ^= 4884UL;
                }
                string text = (seed % 496UL).ToString(StringTable.Get(32113));
                int hash = text.GetHashCode();
                if ((hash.ToString() + StringTable.Get(32105)).ToArray<char>().Count<char>() < 3)
                {
                    message = string.Format(StringTable.Get(32081), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }
            // The result of step 06 onward is returned directly, including its message.
            return LicenseValidationStep06.Run(seed, licenseKey, product, out message);
        }
    }
}
