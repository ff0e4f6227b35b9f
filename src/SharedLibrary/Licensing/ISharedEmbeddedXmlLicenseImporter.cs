namespace Copernic.Common.SharedLibrary.Licensing
{
    /// <summary>
    /// Tells about the XML license embedded in this build, if any.
    /// </summary>
    public interface ISharedEmbeddedXmlLicenseImporter
    {
        /// <summary>
        /// Whether this build carries an embedded license.
        /// </summary>
        bool UseEmbeddedLicense { get; }

        /// <summary>
        /// Whether the key is the embedded license's key.
        /// </summary>
        /// <param name="licenseKey">The license key to compare.</param>
        bool IsEmbeddedLicenseKey(string licenseKey);
    }
}
