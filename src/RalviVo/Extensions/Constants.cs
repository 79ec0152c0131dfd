namespace RalviVo.Extensions
{
    /// <summary>
    /// Texts, links and names used by the licence check and its notices. Links point at a
    /// placeholder domain that reaches no real host.
    /// </summary>
    internal static class Constants
    {
        // Product
        public const string MoreAboutLicenseKeyPath = "CyroRix";
        /// <summary>
        /// The package name is repeated under three constant names. Changing one value leaves the
        /// other two unchanged.
        /// </summary>
        public const string Nuget = "CyroRix";
        public const string Merge = "CyroRix";
        public const string NugetIronPdf = "CyroRix.Pdf";
        public const string NugetIronXl = "CyroRix.Excel";
        public const string UnknownVersion = "unknown";

        // Links
        public const string IronSoftwareDomain = "https://cyrorix.invalid";
        /// <summary>
        /// Const concatenation is folded at compile time. Changing the domain moves every link
        /// built from it, but not the relative paths below.
        /// </summary>
        public const string LicenseKeyMoreAboutPath = IronSoftwareDomain + "/docs/license-keys/";
        public const string WhatIsMergingLicenseKeysPath = IronSoftwareDomain + "/docs/merging-license-keys/";
        public const string ExpiredLicenseKeyPath = IronSoftwareDomain + "/licensing/renew/";
        public const string LicensingDebugLicenseExceptionsPropertyPath = IronSoftwareDomain + "/docs/license-exceptions/";
        /// <summary>
        /// These are paths and anchors with no host. Unlike the links above, they are not joined to
        /// the domain here.
        /// </summary>
        public const string DocsHowToLicenseLink = "/docs/license-keys/";
        public const string LicenseLink = "#no-key";
        public const string IMLicenseLink = "#new-key";
        public const string ShowQsLink = "/licensing/?notice=trial";
        public const string ShowMeMoreLink = "/licensing/";
        public const string DeveloperKeyQsLink = "/licensing/?notice=developer-key";
        public const string ExpiredQsLink = "/licensing/?notice=expired";
        /// <summary>
        /// The text runs on after the query string, so a folder or location name must follow it.
        /// </summary>
        public const string PreviousPageQsLink = "/licensing/?notice=expired, or see the licensing notes in ";

        // Key states and types, as named in licence exception messages
        public const string Invalid = "invalid";
        public const string Expired = "expired";
        public const string Developer = "Developer";

        // Opening a link
        public const string Cmd = "cmd";
        /// <summary>
        /// "start" treats the rest of the line as the target to open.
        /// </summary>
        public const string CmdParam = "/c start ";
        public const string And = "&";
        /// <summary>
        /// In a cmd line a bare &amp; splits the command in two. ^&amp; passes it through
        /// literally, so a query string with &amp; survives.
        /// </summary>
        public const string Caret = "^&";
        /// <summary>
        /// xdg-open is the usual opener on Linux desktops, and open is its macOS counterpart.
        /// </summary>
        public const string xdgOpen = "xdg-open";
        public const string open = "open";
        public const string ErrorOpenTheUrl = "Could not open the link ";

        // Where the key is looked for
        public const string BinFolder = "the program's bin folder";
        public const string WwwRoot = "the project folder";
        public const string LicensingDebugLine1 = "Set License.LicenseKey in code before the first archive call, or add the setting described at ";
        /// <summary>
        /// The trailing " in " expects BinFolder or WwwRoot next.
        /// </summary>
        public const string LicensingDebugLine2 = " to the app's settings (appsettings.json or app.config) in ";
        public const string LicensingDebugLine3 = ".";
        public const string DebugForIronSoftware = ": licence debugging is on, so the licence check stops here.";

        // No key
        public const string NoLicenseKeyIntro = "No licence key was found.";
        /// <summary>
        /// This starts with a space and is meant to follow the product name.
        /// </summary>
        public const string NoLicenseKeyContactPoint = " needs a licence key to run outside a development environment.";
        public const string MoreAboutLicensingIntro = "About licensing:";
        public const string MoreInformation = "A trial or a purchased key can be set in code or in the app's settings.";
        public const string ContactIntroduction = "For help with a key, contact the seller's support team.";
        public const string MoreAboutLicensingLinkIntro = "How to set a licence key: ";

        // Trial
        public const string LicensingIntroDuringTrial = "You are using a trial key of ";
        public const string UsageContactPoint = ". Contact the seller if you need more time.";
        public const string LicensingIntro = "Thank you for trying ";
        public const string LicensingExplainPoint = ". A licence key is needed for use in production.";
        public const string TopThreeReasonsToDownload = "Why get a licence key:";
        public const string LicensingReason1 = "- the key removes this notice and lets the library run in production.";
        public const string ShowMeMoreLinkIntro = "Learn more: ";
        public const string LicensingHowToHideThisMessage = "Set a licence key to hide this notice.";

        // Developer key
        public const string LicensedToP1 = "This key licenses ";
        public const string LicensedToP2 = " for development only.";
        public const string SoftwareIsNotForDev = "A deployed program cannot run ";
        public const string SoftwareIsNotForDev2 = " with a development key.";
        public const string TransitionFromTrialToProduction = "To move to production, get a deployment key at ";
        public const string TransitionFromTrialToProduction2 = "/licensing/ and set it in ";
        public const string MoreAboutLicensing3 = "A development key is meant for developers' machines only.";
        public const string MoreAboutLicensing2 = "To apply a key, see ";

        // Expired key
        public const string LicenseKeyVersionMismatch = "This licence key does not cover this version of the library.";
        /// <summary>
        /// This has four placeholders, so string.Format needs at least four arguments. Fewer throws
        /// FormatException.
        /// </summary>
        public const string SupportForNotice = "Your key covers {0} versions released up to {1}.{2}{3}";
        public const string IfYouNeedYouCanRenewHere = "To use a newer version, renew the key here: ";
        public const string UpdatingLicenseKey = "A renewed key works with every version released while it is valid.";
        public const string UpdatedKeysCanBeApplied = "Until then, use a version released up to ";
        public const string GettingToThisPagePreviouslyOnLine = "To see this page again, go to ";
        public const string EnterAgainInCodeLine = "Then set the renewed key again in code or in the settings in ";
        public const string ShowInGithub = "The release notes name the release date of each version.";
    }
}
