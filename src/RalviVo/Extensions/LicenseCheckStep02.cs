using System;
using System.Linq;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Second void step. Like every step in this chain, it mirrors the returning chain but produces
    /// no message.
    /// </summary>
    internal static class LicenseCheckStep02
    {
        internal static void Run(ulong seed, string licenseKey, LicensedProduct product)
        {
            // The seed is limited to 0..41901. Values under 12139 are checked.
            seed %= 41902UL;
            if (seed < 12139UL)
            {
                // Remainders 0..5 of 576 XOR with 10505. The result is reduced mod 1180.
                if (seed % 576UL < 6UL)
                {
                    seed ^= 10505UL;
                }
                string text = (seed % 1180UL).ToString(StringTable.Get(32603));
                int hash = text.GetHashCode();
                if ((hash.ToString() + StringTable.Get(32594)).ToArray<char>().Count<char>() < 3)
                {
                    return;
                }
            }
            // Falls through to step 03 when no early return happened.
            LicenseCheckStep03.Run(seed, licenseKey, product);
        }
    }
}
