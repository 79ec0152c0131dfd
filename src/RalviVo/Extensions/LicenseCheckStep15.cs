using System;
using System.Linq;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Fifteenth void step. Its threshold is 5476.
    /// </summary>
    internal static class LicenseCheckStep15
    {
        internal static void Run(ulong seed, string licenseKey, LicensedProduct product)
        {
            // The seed becomes 0..52218 before the test.
            seed %= 52219UL;
            if (seed < 5476UL)
            {
                // Remainders 0..10 of 352 XOR with 7885. The result is formatted mod 118.
                if (seed % 352UL < 11UL)
                {
                    seed ^= 7885UL;
                }
                string text = (seed % 118UL).ToString(StringTable.Get(32671));
                int hash = text.GetHashCode();
                if ((hash.ToString() + StringTable.Get(32643)).ToArray<char>().Count<char>() < 3)
                {
                    return;
                }
            }
            // Passes the seed to the last void step.
            LicenseCheckStep16.Run(seed, licenseKey, product);
        }
    }
}
