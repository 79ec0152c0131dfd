// ReSharper disable InconsistentNaming
using System;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Derives directly from Exception, so catch blocks for LicenseException do not catch it.
    /// </summary>
    internal class DeploymentException : Exception
    {
        public DeploymentException()
        {
        }

        public DeploymentException(string message)
            : base(message)
        {
        }

        public DeploymentException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// This and the other license errors derive from LicenseException, so one catch of that type
    /// handles them all while the specific type stays available for finer handling.
    /// </summary>
    internal class InvalidLicenseException : LicenseException
    {
        public InvalidLicenseException(string message)
            : base(message)
        {
        }

        public InvalidLicenseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    internal class LicenseExpiredException : LicenseException
    {
        public LicenseExpiredException(string message)
            : base(message)
        {
        }

        public LicenseExpiredException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    internal class IncompatibleVersionException : LicenseException
    {
        private readonly string productName;

        private readonly global::System.Version requiredVersion;

        private readonly global::System.Version installedVersion;

        /// <summary>
        /// Read through two methods when composing Message. The null-conditional calls turn a null
        /// dependency into empty text.
        /// </summary>
        private readonly nmwsmo dependency;

        public IncompatibleVersionException(string message)
            : base(message)
        {
        }

        public IncompatibleVersionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Chains to LicenseException's parameterless constructor; the text comes from the Message
        /// override rather than from a base message.
        /// </summary>
        public IncompatibleVersionException(string productName, global::System.Version requiredVersion, global::System.Version installedVersion, nmwsmo dependency)
        {
            this.productName = productName;
            this.requiredVersion = requiredVersion;
            this.installedVersion = installedVersion;
            this.dependency = dependency;
        }

        /// <summary>
        /// Composed from the stored fields whichever constructor ran. With the message-only
        /// constructors those fields are null, and string.Format and concatenation render them as
        /// empty.
        /// </summary>
        public override string Message
        {
            get
            {
                string text = "";
                string summary = string.Format(nmwsyk.ttjrlk(22247), productName, requiredVersion, installedVersion);
                string advice = nmwsyk.ttjrlk(22182);
                string advice2 = nmwsyk.ttjrlk(22116);
                string dependencyText = dependency?.uxtesk() + nmwsyk.ttjrlk(20953) + dependency?.uxtesl();
                string dependencyLine = nmwsyk.ttjrlk(20947) + dependencyText + nmwsyk.ttjrlk(20909);
                // Joins the summary, the two advice lines and the dependency line with the same
                // fixed separator.
                text = text + summary + nmwsyk.ttjrlk(20875) + advice + nmwsyk.ttjrlk(20875) + advice2 + nmwsyk.ttjrlk(20875) + dependencyLine;
                return text;
            }
        }
    }

    internal class ProductMismatchException : LicenseException
    {
        /// <summary>
        /// Builds its message by placing first and second between fixed literals.
        /// </summary>
        public ProductMismatchException(string first, string second)
            : base(nmwsyk.ttjrlk(20877) + first + nmwsyk.ttjrlk(20816) + second + nmwsyk.ttjrlk(20813))
        {
        }

        public ProductMismatchException(string message)
            : base(message)
        {
        }

        public ProductMismatchException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Base of every license-related exception in this namespace.
    /// </summary>
    internal class LicenseException : Exception
    {
        public LicenseException()
        {
        }

        public LicenseException(string message)
            : base(message)
        {
        }

        public LicenseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    internal class LicenseKeyMissingException : LicenseException
    {
        /// <summary>
        /// This form takes only the missing item and wraps it in fixed text; the two-argument form
        /// takes a complete message instead.
        /// </summary>
        public LicenseKeyMissingException(string value)
            : base(nmwsyk.ttjrlk(20815) + value + nmwsyk.ttjrlk(20779))
        {
        }

        public LicenseKeyMissingException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Like DeploymentException and UnsupportedPlatformException, this derives directly from
    /// Exception and is outside the LicenseException family.
    /// </summary>
    internal class NativeLibraryException : Exception
    {
        public NativeLibraryException()
        {
        }

        public NativeLibraryException(string message)
            : base(message)
        {
        }

        public NativeLibraryException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    internal class LicenseServerException : LicenseException
    {
        public LicenseServerException(string message)
            : base(message)
        {
        }

        public LicenseServerException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    internal class LicenseLimitException : LicenseException
    {
        public LicenseLimitException(string message)
            : base(message)
        {
        }

        public LicenseLimitException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    internal class UnsupportedPlatformException : Exception
    {
        public UnsupportedPlatformException()
        {
        }

        public UnsupportedPlatformException(string message)
            : base(message)
        {
        }

        public UnsupportedPlatformException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
