/*
 * Builds user-facing license texts by joining fixed string constants with fields of a floageaditio
 * options object and an optional detail. Each builder appends the detail behind its own separator,
 * and only when it is non-empty. Keys shown in messages pass through NormalizeKeySuffix and the
 * compatible version through TrimTrailingMarker, so null or empty values print as nothing instead
 * of failing.
 */
namespace RalviVo.Extensions
{
    internal static class LicenseMessages
    {

        public static string DescribeKeys(floageaditio options)
        {
            return gasguifsx.vzgctysbeo + options.LicenseKey + gasguifsx.vzgctysbep + NormalizeKeySuffix(options.ProposedKey) + gasguifsx.vzgctysbeq + NormalizeKeySuffix(options.OriginalKey);
        }

        public static string InvalidKeyMessage(floageaditio options, string detail = null)
        {
            // Unlike the other builders, this one upper-cases the license key, which must be
            // non-null for ToUpper to succeed.
            var p = gasguifsx.vzgctysber + options.LicenseKey.ToUpper() + gasguifsx.vzgctysbes + TrimTrailingMarker(options.CompatiblePackageVersion) + gasguifsx.vzgctysbet;
            
            if (!string.IsNullOrEmpty(detail))
            {
                p += gasguifsx.vzgctysbeu + detail;
            }

            return p;
        }

        public static string LicensedMessage(floageaditio options, string detail = null)
        {
            var p = gasguifsx.vzgctysbev + options.LicenseKey + gasguifsx.vzgctysbew + NormalizeKeySuffix(options.ProposedKey) + gasguifsx.vzgctysbex;

            if (!string.IsNullOrEmpty(detail))
            {
                p += gasguifsx.LicensedDetailSeparator + detail;
            }

            return p;
        }

        public static string KeySummary(floageaditio options, string detail = null)
        {
            var p = options.LicenseKey + gasguifsx.vzgctysbey + NormalizeKeySuffix(options.ProposedKey);

            if (!string.IsNullOrEmpty(detail))
            {
                p += gasguifsx.vzgctysbez + detail;
            }

            return p;
        }

        public static string CountMessage(string subject, int count, string target, string detail = null)
        {
            // The count is inserted through a format string constant, so its rendering follows
            // that format.
            var p = gasguifsx.vzgctysbfa + subject + gasguifsx.vzgctysbfb + string.Format(gasguifsx.vzgctysbfc, count) + gasguifsx.vzgctysbfd + target + gasguifsx.vzgctysbfe;

            if (!string.IsNullOrEmpty(detail))
            {
                p += gasguifsx.vzgctysbff + detail;
            }

            return p;
        }

        public static string FlagMessage(bool? flag = null)
        {
            // Chooses the text by whether a value was supplied, not by what it is, so true and
            // false give the same message.
            return flag.HasValue
                ? gasguifsx.vzgctysbfh
                : gasguifsx.vzgctysbfg;
        }

        public static string WrapMessage(string inner, string outer)
        {
            var p = gasguifsx.vzgctysgle + outer + gasguifsx.vzgctysbgy + inner + gasguifsx.vzgctysbfz;
            return p;
        }

        public static string RangeMessage(int first, int second)
        {
            return gasguifsx.vzgctysga + string.Format(gasguifsx.vzgctysgb, first, second) + gasguifsx.vzgctysgc;
        }
        /// <summary>
        /// Strips at most two suffixes. If the first constant matches, 6 characters are removed,
        /// otherwise 5 if the second matches. Then 1 more character goes if the result ends with
        /// the third constant. The removed counts are the literals 6, 5 and 1.
        /// </summary>
        private static string TrimVersionSuffix(string version)
        {
            if (System.String.IsNullOrEmpty(version))
            {
                return string.Empty;
            }
            
            var trimmed = version;
            
            if (trimmed.EndsWith(gasguifsx.vzgctysgkc))
            {
                trimmed = trimmed.Substring(0, trimmed.Length - 6);
            }
            else if (trimmed.EndsWith(gasguifsx.vzgctysejv))
            {
                trimmed = trimmed.Substring(0, trimmed.Length - 5);
            }
            
            if (trimmed.EndsWith(gasguifsx.vzgctysejt))
            {
                trimmed = trimmed.Substring(0, trimmed.Length - 1);
            }
            
            return trimmed;
        }

        private static string TrimTrailingMarker(string value)
        {
            if (System.String.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // Removes only a single trailing occurrence.
            if (value.EndsWith(gasguifsx.vzgctysejr))
            {
                value = value.Substring(0, value.Length - 1);
            }
            
            return value;
        }

        private static string NormalizeKeySuffix(string key)
        {
            if (System.String.IsNullOrEmpty(key))
            {
                return string.Empty;
            }
            
            // Keys that already contain the vzgctysbkw constant are returned unchanged. Others get
            // the vzgctysbka constant appended unless they already end with it, then the
            // vzgctysbkw constant. Calling this twice therefore gives the same result as calling
            // it once.
            if (!key.Contains(gasguifsx.vzgctysbkw))
            {
                if (!key.EndsWith(gasguifsx.vzgctysbka))
                {
                    key += gasguifsx.vzgctysbka;
                }

                key += gasguifsx.vzgctysbkw;
            }
            return key;
        }

    }

}
