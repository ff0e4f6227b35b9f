using System;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace Copernic.Common.SharedLibrary.Licensing
{
    /// <summary>
    /// Finds the XML license embedded as a manifest resource of this assembly. These sources
    /// embed none, so here UseEmbeddedLicense is false.
    /// </summary>
    public class SharedEmbeddedXmlLicenseImporter : ISharedEmbeddedXmlLicenseImporter
    {
        /// <summary>
        /// Any resource name ending in ".xml", in any case, counts as the license; when several
        /// match, only the first listed is read.
        /// </summary>
        private const string LicenseResourceExtension = ".xml";
        private const string LicenseKeyXPath = "//LicenseKey";

        private readonly string embeddedLicenseKey;

        public SharedEmbeddedXmlLicenseImporter()
        {
            Assembly assembly = typeof(SharedEmbeddedXmlLicenseImporter).Assembly;
            string resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(name => name.EndsWith(LicenseResourceExtension, StringComparison.OrdinalIgnoreCase));
            // With no matching resource, embeddedLicenseKey stays null, so UseEmbeddedLicense is
            // false.
            if (resourceName == null)
            {
                return;
            }

            XmlDocument license = new XmlDocument();
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                license.Load(stream);
            }
            // A document without a LicenseKey element also leaves the key null rather than
            // failing.
            embeddedLicenseKey = license.SelectSingleNode(LicenseKeyXPath)?.InnerText;
        }

        public bool UseEmbeddedLicense
        {
            get
            {
                return !string.IsNullOrEmpty(embeddedLicenseKey);
            }
        }

        public bool IsEmbeddedLicenseKey(string licenseKey)
        {
            // Checking UseEmbeddedLicense first means a null or empty argument never matches an
            // absent key. The match is ordinal, so case counts.
            return UseEmbeddedLicense && string.Equals(embeddedLicenseKey, licenseKey, StringComparison.Ordinal);
        }
    }
}
