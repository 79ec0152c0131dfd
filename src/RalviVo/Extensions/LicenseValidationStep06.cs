using System;
using System.Linq;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Sixth step. The format string and suffix both come from string-table entries specific to
    /// this step.
    /// </summary>
    internal static class LicenseValidationStep06
    {
        internal static bool Run(ulong seed, string licenseKey, LicensedProduct product, out string message)
        {
            // The seed is limited to 0..29867. Values under 11899 go through the check block.
            seed %= 29868UL;
            if (seed < 11899UL)
            {
                // Remainders 0..10 of 284 flip bits with 3318 before the value is reduced mod 742.
                if (seed % 284UL < 11UL)
                {
                    seed ^= 3318UL;
                }
                string text = (seed % 742UL).ToString(StringTable.Get(32067));
                int hash = text.GetHashCode();
                if ((hash.ToString() + StringTable.Get(32058)).ToArray<char>().Count<char>() < 3)
                {
                    message = string.Format(StringTable.Get(32034), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }
            // Continues to step 07 with the possibly XORed seed.
            return LicenseValidationStep07.Run(seed, licenseKey, product, out message);
        }
    }
}
