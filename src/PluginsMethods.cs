using System.Diagnostics;
using System.IO;

namespace CDS.CustomAction
{
    /// <summary>
    /// Requests sent to the installed plugins.
    /// </summary>
    internal static class PluginsMethods
    {
        private const string OutlookConnectorExecutableName = "DesktopSearchOutlookConnector.exe";

        /// <summary>
        /// Asks the Outlook connector installed in the folder to exit, without waiting for it.
        /// </summary>
        /// <param name="installLocation">Folder of the Outlook connector.</param>
        public static void ShutdownOutlookConnector(string installLocation)
        {
            ProcessStartInfo shutdownStart = new ProcessStartInfo
            {
                FileName = Path.Combine(installLocation, OutlookConnectorExecutableName),
                Arguments = "--shutdown"
            };

            using (Process.Start(shutdownStart))
            {
            }
        }
    }
}
