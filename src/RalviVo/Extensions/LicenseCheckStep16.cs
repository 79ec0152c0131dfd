using System;
using System.Linq;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Last void step. Unlike the returning chain, it then calls LicenseValidationStep17 and
    /// discards its result and message.
    /// </summary>
    internal static class LicenseCheckStep16
    {
        internal static void Run(ulong seed, string licenseKey, LicensedProduct product)
        {
            // The seed is reduced to 0..70260. Only values under 2337 are checked.
            seed %= 70261UL;
            if (seed < 2337UL)
            {
                // Remainders 0..10 of 320 XOR with 2271 before formatting mod 981.
                if (seed % 320UL < 11UL)
                {
                    seed ^= 2271UL;
                }
                string text = (seed % 981UL).ToString(StringTable.Get(32628));
                int hash = text.GetHashCode();
                if ((hash.ToString() + StringTable.Get(32616)).ToArray<char>().Count<char>() < 3)
                {
                    return;
                }
            }
            // This call can set the static unlock flag, which affects later calls to the returning
            // chain.
            LicenseCheckStep17.Run(seed, licenseKey, product);
        }
    }
}
