/*
 * Supplies a build time parsed from a fixed month/day/year string with the invariant culture, so
 * the result does not depend on machine culture or the assembly file.
 */
using System;
using System.ComponentModel;

namespace CyroRix.Licensing
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    sealed class CyroRixLicenseHelper
    {
        /// <summary>
        /// The build date of this API.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public DateTime GetBuildTime()
        {
            DateTime buildTime = DateTime.ParseExact("02/16/2026", "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            return buildTime;
        }
    }
}
