/*
 * Maps license product names to hash seeds, product codes and a special-key flag, held in three
 * dictionaries keyed by the same thirteen constants. ValidateProductKey accepts a key only when
 * its normalized form appears in both ProductSeeds and ProductCodes. ValidateSpecialKey also
 * builds a crrxjeotww from the key and fails only for the name flagged special, and only when all
 * three of its checked flags are false. Failures return InvalidKeyMessage text through the out
 * parameter; success sets it to null.
 */
using System;
using System.Collections.Generic;
using static IronSoftware.Logger;

namespace RalviVo.Extensions
{
    internal static class ProductKeys
    {  
        /// <summary>
        /// Each array holds four seeds that KeyHashes reads by index. The collection initializer
        /// calls Add, so two names with the same string value would throw during type
        /// initialization. The vzgctysgh and vzgctysbdy names share the same four values.
        /// </summary>
        public static Dictionary<string, int[]> ProductSeeds { get; set; } = new Dictionary<string, int[]>()
        {  
            { gasguifsx.vzgctysgh, new int[] { 74, 5131, 4, 53 } },
            { gasguifsx.vzgctysbdp, new int[] { 221, 975, 71, 37 } },
            { gasguifsx.vzgctysbdq, new int[] { 157, 1273, 2, 87 } },

            { gasguifsx.vzgctysbdr, new int[] { 226, 1026, 7, 91 } },
            { gasguifsx.vzgctysbds, new int[] { 172, 2173, 1, 92 } },
            { gasguifsx.vzgctysbdt, new int[] { 257, 4513, 5, 131 } },

            { gasguifsx.vzgctysbdu, new int[] { 211, 755, 81, 55 } },
            { gasguifsx.vzgctysbdv, new int[] { 123, 2137, 3, 76 } },
            { gasguifsx.vzgctysbdw, new int[] { 532, 633, 42, 12 } },

            { gasguifsx.vzgctysbdx, new int[] { 54, 523, 221, 2 } },
            { gasguifsx.vzgctysbdy, new int[] { 74, 5131, 4, 53 } },
            { gasguifsx.vzgctysbdz, new int[] { 345, 6789, 123, 456 } },

            { gasguifsx.vzgctysbea, new int[] { 678, 2345, 890, 12 } }
        };

        /// <summary>
        /// The public setter lets callers replace the whole map, and later lookups then use the
        /// replacement.
        /// </summary>
        public static Dictionary<string, string> ProductCodes { get; set; } = new Dictionary<string, string>()
        {  
            { gasguifsx.vzgctysgh, gasguifsx.zdgfterxtwa },
            { gasguifsx.vzgctysbdp, gasguifsx.zdgferplubvc },
            { gasguifsx.vzgctysbdq, gasguifsx.zdgferplumdb },

            { gasguifsx.vzgctysbdr, gasguifsx.zdgferplumeb },
            { gasguifsx.vzgctysbds, gasguifsx.zdgferplumfb },
            { gasguifsx.vzgctysbdt, gasguifsx.zdgferplumgb },

            { gasguifsx.vzgctysbdu, gasguifsx.zdgferplumhb },
            { gasguifsx.vzgctysbdv, gasguifsx.zdgferplumib },
            { gasguifsx.vzgctysbdw, gasguifsx.zdgferplumjb },

            { gasguifsx.vzgctysbdx, gasguifsx.zdgfertykw },
            { gasguifsx.vzgctysbdy, gasguifsx.zdgfertyotm },
            { gasguifsx.vzgctysbdz, gasguifsx.zdgfertypcq },

            { gasguifsx.vzgctysbea, gasguifsx.zdgfertygiq }
        };

        /// <summary>
        /// Only the vzgctysbdy entry is true. Names missing from this map count as not special.
        /// </summary>
        private static Dictionary<string, bool> SpecialKeys { get; set; } = new Dictionary<string, bool>()
        {  
            { gasguifsx.vzgctysgh, false },
            { gasguifsx.vzgctysbdp, false },
            { gasguifsx.vzgctysbdq, false },

            { gasguifsx.vzgctysbdr, false },
            { gasguifsx.vzgctysbds, false },
            { gasguifsx.vzgctysbdt, false },

            { gasguifsx.vzgctysbdu, false },
            { gasguifsx.vzgctysbdv, false },
            { gasguifsx.vzgctysbdw, false },

            { gasguifsx.vzgctysbdx, false },
            { gasguifsx.vzgctysbdy, true },
            { gasguifsx.vzgctysbdz, false },

            { gasguifsx.vzgctysbea, false }
        };

        /// <summary>
        /// ToUpperInvariant and Trim run before the replacement, so matching is case-insensitive
        /// and ignores surrounding whitespace. A null LicenseKey throws at the first call.
        /// </summary>
        public static bool ValidateProductKey(floageaditio options, out string message)
        {
            // Normalize license key
            var normalizedKey = options.LicenseKey.ToUpperInvariant().Trim().Replace(gasguifsx.vzgctysbeb, gasguifsx.vzgctysbec);
            
            // Check if key exists in product mapping
            if (!ProductSeeds.ContainsKey(normalizedKey))
            {
                // Logs the fixed notice before building the message, whereas the second failure
                // below logs the full message.
                Log(gasguifsx.vzgctysbed, ConsoleColor.DarkYellow);
                var detail = gasguifsx.vzgctysbee + normalizedKey + gasguifsx.vzgctysbef;
                message = LicenseMessages.InvalidKeyMessage(options, detail);
                return false;
            }
            
            // A name present in ProductSeeds but absent from ProductCodes is rejected with its own
            // detail.
            if (!ProductCodes.ContainsKey(normalizedKey))
            {
                var detail = gasguifsx.vzgctysbeg;
                message = LicenseMessages.InvalidKeyMessage(options, detail);
                Log(message, ConsoleColor.DarkYellow);
                return false;
            }
            
            message = null;
            return true;
        }

        public static bool ValidateSpecialKey(string key, floageaditio options, out string message)
        {
            // Built on every call, including calls for keys that are not special.
            var coreLicensing = new crrxjeotww(key, options);
            
            // Non-special keys always pass. A special key fails only if ammuevuuguquusr,
            // ammuekxuiqutxnuszsw and ammuevuiwowzqnuuvuz are all false.
            if (IsSpecialKey(options) && !coreLicensing.ammuevuuguquusr && !coreLicensing.ammuekxuiqutxnuszsw && !coreLicensing.ammuevuiwowzqnuuvuz)
            {
                var detail = gasguifsx.vzgctysbeh + options.LicenseKey + gasguifsx.vzgctysbei;
                message = LicenseMessages.InvalidKeyMessage(options, detail);
                return false;
            }
            message = null;
            return true;
        }

        /// <summary>
        /// Normalizes with its own pair of replacement constants, separate from
        /// ValidateProductKey's. ContainsKey guards the indexer, so unknown names return false
        /// instead of throwing KeyNotFoundException.
        /// </summary>
        public static bool IsSpecialKey(floageaditio options)
        {
            // Normalize license key
            var normalizedKey = options.LicenseKey.ToUpperInvariant().Trim().Replace(gasguifsx.vzgctysbej, gasguifsx.vzgctysbek);
            
            // Check if key exists in special key dictionary
            return SpecialKeys.ContainsKey(normalizedKey) && SpecialKeys[normalizedKey];
        }
    }

}
