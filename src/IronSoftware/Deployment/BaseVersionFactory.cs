/*
 * Base for version factories: subclasses supply the version text and a runtimes file name, and
 * ToAssemblyVersion turns that text into a four-part Version.
 */
using System;
using System.Linq;
using System.Runtime;
using RalviVo.Extensions;

namespace IronSoftware.Deployment
{
    abstract class BaseVersionFactory : BasePlatform
    {
        public abstract string GetRuntimesFile();

        public abstract string GetVersionText();

        public Version ToAssemblyVersion()
        {
            var versionText = GetVersionText();
            // 2023.11.3-alpha-6012
            // or 2023.11.3.6012
            var mainVersionText = versionText.Split('-').FirstOrDefault();
            if (string.IsNullOrWhiteSpace(mainVersionText))
                throw new DeploymentException("`VersionText` does not exist.");

            var versionParts = mainVersionText.Split('.');
            if (versionParts.Length < 3)
                throw new DeploymentException("`VersionText` does not have enough parts to construct a version. Make sure it is in the format: `1.23.4.5678`");

            // Uses only the text before the first hyphen and its first three dot parts. The third
            // part becomes Revision and Build is fixed at 0, so "2023.11.3-alpha-6012" yields
            // 2023.11.0.3 and any fourth part is ignored. A non-numeric part makes int.Parse
            // throw.
            var major = int.Parse(versionParts[0]);
            var minor = int.Parse(versionParts[1]);
            const int build = 0;
            var revision = int.Parse(versionParts[2]);

            return new Version(major, minor, build, revision);
        }
    }
}
