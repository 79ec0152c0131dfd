// STAND-IN: the licence authority. Verifying a key, its type, its expiry and whether a key was
// generated lately needs the seller's signing data and service, which this code base does not
// hold. This stand-in always refuses: every key is invalid, none is a developer key, none was
// generated lately, and none has an expiry date.
using System;
using IronSoftware.Exceptions;
using RalviVo.Extensions;

namespace IronSoftware.Deployment
{
    internal static class LicenseAuthority
    {
        public static void Verify(string licenseKey, ILicenseSuite suite)
        {
            throw new LicensingException(suite.ProductName + ": the licence key is " + Constants.Invalid + ".");
        }

        public static string GetKeyType(string licenseKey)
        {
            return null;
        }

        public static bool WasKeyGeneratedWithinDays(ILicenseSuite suite, int days)
        {
            return false;
        }

        public static DateTime GetExpiryDate(string licenseKey, ILicenseSuite suite)
        {
            return DateTime.MinValue;
        }
    }
}
