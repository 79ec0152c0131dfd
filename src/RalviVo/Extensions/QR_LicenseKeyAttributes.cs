using System;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Attribute to identify license products
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    internal class LicensePrefixAttribute : Attribute
    {
        public string Prefix
        {
            get { return prefix; }
        }

        private readonly string prefix;

        public LicensePrefixAttribute(string prefix)
        {
            this.prefix = prefix;
        }
    }

    //// This is an attribute that is attached to the license class.
    [AttributeUsage(AttributeTargets.Class)]
    internal sealed class EncryptedLicenseAttribute : Attribute
    {
        /// <summary>
        /// If true, then the license is encrypted
        /// This means there needs to be some indicator to check
        /// If there are existing un-encrypted licenses
        /// </summary>
        public bool IsEncrypted
        {
            get { return isEncrypted; }
        }

        private readonly bool isEncrypted;

        public EncryptedLicenseAttribute(bool isEncrypted)
        {
            this.isEncrypted = isEncrypted;
        }
    }
}
