using System;
using System.Linq;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Seventh void step. Its format modulus of 52 gives few distinct strings.
    /// </summary>
    internal static class LicenseCheckStep07
    {
        internal static void Run(ulong seed, string licenseKey, LicensedProduct product)
        {
            // The seed becomes 0..112523. Values under 12306 are checked.
            seed %= 112524UL;
            if (seed < 12306UL)
            {
                // Remainders 0..5 of 171 XOR with 2371. For example, 171 becomes 171 ^ 2371.
                if (seed % 171UL < 6UL)
                {
                    seed ^= 2371UL;
                }
                string text = (seed % 52UL).ToString(StringTable.Get(31915));
                int hash = text.GetHashCode();
                if ((hash.ToString() + StringTable.Get(31906)).ToArray<char>().Count<char>() < 3)
                {
                    return;
                }
            }
            // Passes the seed to step 08.
            LicenseCheckStep08.Run(seed, licenseKey, product);
        }
    }
}
