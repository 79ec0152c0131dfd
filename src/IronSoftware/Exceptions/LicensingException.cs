using System;

namespace IronSoftware.Exceptions
{
    /// <summary>
    /// Thrown for licensing failures.
    /// </summary>
    sealed class LicensingException : global::System.Exception
    {
        public LicensingException() : base() { }

        public LicensingException(string message) : base(message) { }
    }
}
