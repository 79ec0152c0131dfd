using System;
using System.Linq;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Fourteenth step. It uses the same layout, with the message formatted from the post-XOR seed.
    /// </summary>
    internal static class LicenseValidationStep14
    {
        internal static bool Run(ulong seed, string licenseKey, LicensedProduct product, out string message)
        {
            // The seed is reduced to 0..37996. Values under 4184 are checked.
            seed %= 37997UL;
            if (seed < 4184UL)
            {
                // Remainders 0..3 of 421 XOR with 2438. For example, 842 becomes 842 ^ 2438.
                if (seed % 421UL < 4UL)
                {
                    seed ^= 2438UL;
                }
                string text = (seed % 289UL).ToString(StringTable.Get(31748));
                int hash = text.GetHashCode();
                if ((hash.ToString() + StringTable.Get(32767)).ToArray<char>().Count<char>() < 3)
                {
                    message = string.Format(StringTable.Get(32759), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }
            // Forwards the seed to step 15.
            return LicenseValidationStep15.Run(seed, licenseKey, product, out message);
        }
    }
}
