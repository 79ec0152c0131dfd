using System;
using RalviVo.Security;
using System.Security.Cryptography;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Final step. It either reports success from the static flag or delegates to
    /// LicenseValidator.Validate.
    /// </summary>
    internal static class LicenseValidationStep17
    {
        /// <summary>
        /// This flag is static and is never reset here. Once true, it stays true for the rest of
        /// the process, and every later call succeeds.
        /// </summary>
        internal static bool isUnlocked;
        internal static bool Run(ulong seed, string licenseKey, LicensedProduct product, out string message)
        {
            // Adds the current millisecond (0..999), so the same inputs can give different seeds
            // on different calls.
            seed += (ulong)DateTime.Now.Millisecond;
            string combined = seed.ToString() + string.Format(StringTable.Get(32657), (object)licenseKey, (object)product);
            if (!isUnlocked)
            {
                // The flag is only evaluated while it is still false, so a later mismatch cannot
                // clear it.
                isUnlocked = combined == seed.ToString(StringTable.Get(32632));
            }
            if (isUnlocked)
            {
                message = string.Format(StringTable.Get(32634), (object)product);
                message.Substring(0, message.Length - 1);
                return true;
            }
            // When the flag is false, the validator's result and message are returned unchanged.
            return LicenseValidator.Validate(licenseKey, product, out message);
        }
    }
}
