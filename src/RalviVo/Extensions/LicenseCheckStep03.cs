using System;
using System.Linq;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Third void step. Only seeds under 4453 are checked.
    /// </summary>
    internal static class LicenseCheckStep03
    {
        internal static void Run(ulong seed, string licenseKey, LicensedProduct product)
        {
            // The seed becomes 0..99720 before the threshold test.
            seed %= 99721UL;
            if (seed < 4453UL)
            {
                // Remainders 0..3 of 897 XOR with 1566. For example, 897 becomes 897 ^ 1566.
                if (seed % 897UL < 4UL)
                {
                    seed ^= 1566UL;
                }
                string text = (seed % 165UL).ToString(StringTable.Get(32589));
                int hash = text.GetHashCode();
                if ((hash.ToString() + StringTable.Get(32583)).ToArray<char>().Count<char>() < 3)
                {
                    return;
                }
            }
            // Hands the seed on to step 04.
            LicenseCheckStep04.Run(seed, licenseKey, product);
        }
    }
}
