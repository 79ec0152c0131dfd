using System;
using System.Linq;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Ninth step. Its format modulus of 29 yields only 29 distinct formatted values.
    /// </summary>
    internal static class LicenseValidationStep09
    {
        internal static bool Run(ulong seed, string licenseKey, LicensedProduct product, out string message)
        {
            // The seed becomes 0..33211. Only values under 2033 go into the block.
            seed %= 33212UL;
            if (seed < 2033UL)
            {
                // Remainders 0..4 of 327 are XORed with 2519 before the value is taken mod 29.
                if (seed % 327UL < 5UL)
                {
                    seed ^= 2519UL;
                }
                string text = (seed % 29UL).ToString(StringTable.Get(31913));
                int hash = text.GetHashCode();
                if ((hash.ToString() + StringTable.Get(31917)).ToArray<char>().Count<char>() < 3)
                {
                    message = string.Format(StringTable.Get(31896), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }
            // Forwards the seed unchanged when no early exit happened.
            return LicenseValidationStep10.Run(seed, licenseKey, product, out message);
        }
    }
}
