using System;
using System.Linq;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Thirteenth void step. Its threshold is 8363.
    /// </summary>
    internal static class LicenseCheckStep13
    {
        internal static void Run(ulong seed, string licenseKey, LicensedProduct product)
        {
            // The seed becomes 0..87295 before the test.
            seed %= 87296UL;
            if (seed < 8363UL)
            {
                // Remainders 0..6 of 288 XOR with 3384. For example, 288 becomes 288 ^ 3384.
                if (seed % 288UL < 7UL)
                {
                    seed ^= 3384UL;
                }
                string text = (seed % 902UL).ToString(StringTable.Get(32742));
                int hash = text.GetHashCode();
                if ((hash.ToString() + StringTable.Get(32730)).ToArray<char>().Count<char>() < 3)
                {
                    return;
                }
            }
            // Forwards the seed to step 14.
            LicenseCheckStep14.Run(seed, licenseKey, product);
        }
    }
}
