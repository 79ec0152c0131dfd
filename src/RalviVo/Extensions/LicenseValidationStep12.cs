using System;
using System.Linq;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Twelfth step. Its narrow threshold of 202 means most seeds skip the check entirely.
    /// </summary>
    internal static class LicenseValidationStep12
    {
        internal static bool Run(ulong seed, string licenseKey, LicensedProduct product, out string message)
        {
            // The seed is reduced to 0..24623. Only seeds 0..201 enter the block.
            seed %= 24624UL;
            if (seed < 202UL)
            {
                // Only remainders 0 and 1 of 227 XOR with 9709. Within 0..201 that means seeds 0
                // and 1.
                if (seed % 227UL < 2UL)
                {
                    seed ^= 9709UL;
                }
                string text = (seed % 745UL).ToString(StringTable.Get(31809));
                int hash = text.GetHashCode();
                if ((hash.ToString() + StringTable.Get(31803)).ToArray<char>().Count<char>() < 3)
                {
                    message = string.Format(StringTable.Get(31792), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }
            // Seeds above 201 pass straight through to step 13.
            return LicenseValidationStep13.Run(seed, licenseKey, product, out message);
        }
    }
}
