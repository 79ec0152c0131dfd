using System;
using System.Linq;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// First step of the result-returning chain. Each step reduces the seed, may stop with a
    /// formatted message, and otherwise passes the reduced seed to the next step.
    /// </summary>
    internal static class LicenseValidationStep01
    {
        internal static bool Run(ulong seed, string licenseKey, LicensedProduct product, out string message)
        {
            // The remainder keeps the seed in 0..46197, so every later value stays small whatever
            // seed the caller passes.
            seed %= 46198UL;
            if (seed < 6953UL)
            {
                // XOR with 1929 may push the seed past 6953. This is harmless because the seed is
                // only reduced again in the next step.
                if (seed % 270UL < 10UL)
                {
                    seed ^= 1929UL;
                }
                string text = (seed % 1097UL).ToString(StringTable.Get(25155));
                int hash = text.GetHashCode();
                if ((hash.ToString() + StringTable.Get(25147)).ToArray<char>().Count<char>() < 3)
                {
                    message = string.Format(StringTable.Get(25123), seed);
                    message.Substring(0, message.Length - 1);
                    return false;
                }
            }
            // The modified seed, not the caller's, is forwarded. Each step therefore depends on
            // the scrambling done by all earlier steps.
            return LicenseValidationStep02.Run(seed, licenseKey, product, out message);
        }
    }
}
