// Stand-in for the licensing library's authenticated licenses. A license file is this stand-in's
// own XML document:
//   <License><ProductName>...</ProductName><LicenseKey>...</LicenseKey><Activation>...</Activation></License>
// where Activation is what the vendor's authentication server granted. That server is a licence
// server, so its stand-in here always refuses to release an activation: nothing is written and
// no network is used.
using System;
using System.IO;
using System.Xml;

namespace Infralution.Licensing.Forms
{
    /// <summary>
    /// A license read from a license file.
    /// </summary>
    public class AuthenticatedLicense : IDisposable
    {
        internal AuthenticatedLicense(string productName, string licenseKey, string activation)
        {
            ProductName = productName;
            LicenseKey = licenseKey;
            Activation = activation;
        }

        public string ProductName { get; }

        public string LicenseKey { get; }

        /// <summary>
        /// The activation the authentication server granted; empty when there is none.
        /// </summary>
        internal string Activation { get; }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Reads the license of one license file and asks the authentication server about it.
    /// </summary>
    public class AuthenticatedLicenseProvider
    {
        private readonly string licenseFile;

        public AuthenticatedLicenseProvider(string licenseParameters, string licenseFile)
        {
            this.licenseFile = licenseFile;
        }

        /// <summary>
        /// The license in the file; null when the file is missing or holds no license.
        /// </summary>
        public AuthenticatedLicense GetLicense(bool promptForLicense, bool showErrors)
        {
            try
            {
                XmlDocument document = new XmlDocument();
                document.Load(licenseFile);
                XmlNode license = document.SelectSingleNode("/License");
                string licenseKey = license?.SelectSingleNode("LicenseKey")?.InnerText;
                if (string.IsNullOrEmpty(licenseKey))
                {
                    return null;
                }
                return new AuthenticatedLicense(license.SelectSingleNode("ProductName")?.InnerText, licenseKey, license.SelectSingleNode("Activation")?.InnerText ?? string.Empty);
            }
            catch (Exception ex) when (ex is IOException || ex is XmlException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// Whether the license holds an activation of the authentication server.
        /// </summary>
        public bool IsAuthenticated(AuthenticatedLicense license)
        {
            return !string.IsNullOrEmpty(license.Activation);
        }

        /// <summary>
        /// Asks the authentication server to release the license's activation. The server's
        /// stand-in refuses, so the license stays authenticated.
        /// </summary>
        public void DeauthenticateLicense(AuthenticatedLicense license)
        {
        }
    }
}
