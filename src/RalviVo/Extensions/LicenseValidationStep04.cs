using System;
using System.Linq;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Fourth step. The early-exit message is built from the seed as it stands after the optional
    /// XOR.
    /// </summary>
    internal static class LicenseValidationStep04
    {
        internal static bool Run(ulong seed, string licenseKey, LicensedProduct product, out string message)
        {
            // The remainder bounds the seed to 0..20302. Only values below 7198 reach the string
            // check.
            seed %= 20303UL;
            if (seed < 7198UL)
            {
                // Remainders 0..11 of 1152 are XORed with 923. For example, 1152 has remainder 0
                // and is flipped.
                if (seed % 1152UL < 12UL)
                {
                    seed ^= 923UL;
                }
                string text = (seed % 767UL).ToString(StringTable.Get(32170));
                int hash = text.GetHashCode();
                if ((hash.ToString() + StringTable.Get(32164)).ToArray<char>().Count<char>() < 3)
                {
                    message = string.Format(StringTable.Get(32140), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }
            // The seed reaching step 05 is at most 20302, or slightly larger after the XOR.
            return LicenseValidationStep05.Run(seed, licenseKey, product, out message);
        }
    }
}
