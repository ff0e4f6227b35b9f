namespace CDS.CustomAction
{
    /// <summary>
    /// Which license files DeauthenticateLicense takes, and the parameters of their provider.
    /// </summary>
    internal static class CustomActionLicensingParameters
    {
        /// <summary>
        /// One license file to take; empty, so every file that fits LicenseFileNameTemplate is
        /// taken.
        /// </summary>
        public const string LicenseFileName = "";

        /// <summary>
        /// The pattern of license files.
        /// </summary>
        public const string LicenseFileNameTemplate = "*.lic";

        /// <summary>
        /// The product's license parameters, handed to the license provider. The product's own
        /// parameters are not part of these sources.
        /// </summary>
        public const string AuthenticatedLicenseParameters = "";
    }
}
