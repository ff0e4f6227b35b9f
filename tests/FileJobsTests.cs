using System;
using System.Globalization;
using System.IO;
using System.Xml;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace CDS.CustomAction.Tests
{
    /// <summary>
    /// The jobs that work on files and folders, and how the jobs read their arguments.
    /// </summary>
    public class FileJobsTests
    {
        /// <summary>
        /// This is the real local application data folder of the user running the tests, so
        /// RemoveUserFiles works on real folders there.
        /// </summary>
        private static readonly string LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        [Fact]
        public void CreateInstallationTimestamp_CreatesInstalledDat_InTheFolderOfADeferredOrAnImmediateCall()
        {
            using (Installation installation = new Installation())
            {
                string deferredFolder = installation.NewFolder();
                // A deferred call reads its folder from CustomActionData.
                installation.Session["CustomActionData"] = deferredFolder;
                Assert.Equal(ActionResult.Success, CustomActions.CreateInstallationTimestamp(installation.Session));
                Assert.True(File.Exists(Path.Combine(deferredFolder, "Installed.dat")));
            }

            using (Installation installation = new Installation())
            {
                string immediateFolder = installation.NewFolder();
                // An immediate call reads its folder from the property named after the action with
                // ".WixCustomAction".
                installation.Session["CreateInstallationTimestamp.WixCustomAction"] = immediateFolder;
                Assert.Equal(ActionResult.Success, CustomActions.CreateInstallationTimestamp(installation.Session));
                Assert.True(File.Exists(Path.Combine(immediateFolder, "Installed.dat")));
            }
        }

        [Fact]
        public void CreateInstallationTimestamp_FailsOnAMissingFolder()
        {
            using (Installation installation = new Installation())
            {
                // The "missing" folder is never created, so writing Installed.dat into it fails
                // and the job reports Failure.
                installation.Session["CustomActionData"] = Path.Combine(installation.NewFolder(), "missing");

                Assert.Equal(ActionResult.Failure, CustomActions.CreateInstallationTimestamp(installation.Session));
            }
        }

        [Fact]
        public void UpgradeCss6ClientAppDataToCss7Client_IsNotExecuted()
        {
            using (Installation installation = new Installation())
            {
                // The job reports NotExecuted even when the session sets no properties at all.
                Assert.Equal(ActionResult.NotExecuted, CustomActions.UpgradeCss6ClientAppDataToCss7Client(installation.Session));
            }
        }

        [Fact]
        public void RemoveUserFiles_DeletesTheConfiguredFoldersAndTheAppFolderContent()
        {
            using (Installation installation = new Installation())
            {
                string appFolder = Directory.CreateDirectory(Path.Combine(LocalAppData, "Vendor", "App")).FullName;
                string outside = installation.NewFolder();
                // These folders lie outside the app folder, and only config.xml's TempFolderPath,
                // IndexFolder and QueueFolder point at them.
                string[] configured = { Path.Combine(outside, "temp"), Path.Combine(outside, "index"), Path.Combine(outside, "queue") };
                // This sibling is named by no setting, so it must survive: only configured folders
                // are deleted.
                string unrelated = Directory.CreateDirectory(Path.Combine(outside, "unrelated")).FullName;
                Array.ForEach(configured, folder => Directory.CreateDirectory(folder));
                Directory.CreateDirectory(Path.Combine(appFolder, "Sub"));
                File.WriteAllText(Path.Combine(appFolder, "config.xml"),
                    "<RootUserSettings><System><TempFolderPath>" + configured[0] + "</TempFolderPath></System>" +
                    "<Engine><SearchPlatform><IndexFolder>" + configured[1] + "</IndexFolder><QueueFolder>" + configured[2] + "</QueueFolder></SearchPlatform></Engine></RootUserSettings>");
                // The argument is "vendor,app", resolved below local application data.
                installation.Session["CustomActionData"] = "Vendor,App";

                Assert.Equal(ActionResult.Success, CustomActions.RemoveUserFiles(installation.Session));

                Assert.All(configured, folder => Assert.False(Directory.Exists(folder)));
                Assert.True(Directory.Exists(unrelated));
                // The app folder's content goes, config.xml and the Sub folder included.
                Assert.Empty(Directory.GetFileSystemEntries(appFolder));
            }
        }

        [Fact]
        public void RemoveUserFiles_WithoutConfig_ClearsOnlyTheAppFolder()
        {
            using (Installation installation = new Installation())
            {
                string appFolder = Directory.CreateDirectory(Path.Combine(LocalAppData, "Vendor", "App")).FullName;
                File.WriteAllText(Path.Combine(appFolder, "data.txt"), "data");
                installation.Session["CustomActionData"] = "Vendor,App";

                Assert.Equal(ActionResult.Success, CustomActions.RemoveUserFiles(installation.Session));

                // Without a config.xml the app folder itself is kept, and only its content is
                // removed.
                Assert.True(Directory.Exists(appFolder));
                Assert.Empty(Directory.GetFileSystemEntries(appFolder));
            }
        }

        [Fact]
        public void RemoveUserFiles_WithOneArgument_LogsAndSucceeds()
        {
            using (Installation installation = new Installation())
            {
                // A single argument makes the job fail internally, yet it logs the error and still
                // returns Success.
                installation.Session["CustomActionData"] = "Vendor";

                Assert.Equal(ActionResult.Success, CustomActions.RemoveUserFiles(installation.Session));

                Assert.Contains("Error occur while removing user files", installation.Log);
            }
        }

        [Fact]
        public void DeauthenticateLicense_LogsEachLicenseAsNotDeactivated_AndDeletesTheFolder()
        {
            using (Installation installation = new Installation())
            {
                // A unique vendor name keeps the test away from any existing folder under common
                // application data.
                string vendor = "cds-test-vendor-" + Guid.NewGuid().ToString("N");
                string vendorFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), vendor);
                try
                {
                    string licenseFolder = Directory.CreateDirectory(Path.Combine(vendorFolder, "App")).FullName;
                    File.WriteAllText(Path.Combine(licenseFolder, "product.lic"),
                        "<License><ProductName>TestProduct</ProductName><LicenseKey>KEY-1</LicenseKey><Activation>granted</Activation></License>");
                    // A file that is not a license must be skipped without logging "failed".
                    File.WriteAllText(Path.Combine(licenseFolder, "unreadable.lic"), "not a license");
                    installation.Session["CustomActionData"] = vendor + ",App";

                    Assert.Equal(ActionResult.Success, CustomActions.DeauthenticateLicense(installation.Session));

                    // The license is logged as not deactivated, yet the job succeeds and removes
                    // the folder.
                    Assert.Contains("TestProduct KEY-1 license was not successfully deactivated", installation.Log);
                    Assert.DoesNotContain("failed", installation.Log);
                    Assert.False(Directory.Exists(licenseFolder));
                }
                finally
                {
                    // Cleanup runs whether or not the assertions pass.
                    Directory.Delete(vendorFolder, true);
                }
            }
        }

        [Fact]
        public void SetMustRebootValue_WritesANewConfigWithTheDate()
        {
            using (Installation installation = new Installation())
            {
                // "App" is not created beforehand, so the job must create the folder along with
                // config.xml.
                string folder = Path.Combine(installation.NewFolder(), "App");
                installation.Session["LAppDataAppNameFolder"] = folder;
                // The date is written as UTC ticks, so it must fall between the ticks taken before
                // and after the call.
                long before = DateTime.UtcNow.Ticks;

                Assert.Equal(ActionResult.Success, CustomActions.SetMustRebootValue(installation.Session));

                Assert.InRange(RebootDate(folder), before, DateTime.UtcNow.Ticks);
            }
        }

        [Fact]
        public void SetMustRebootValue_OverwritesOrAddsTheDateInAnExistingConfig()
        {
            using (Installation installation = new Installation())
            {
                string folder = installation.NewFolder();
                string config = Path.Combine(folder, "config.xml");
                installation.Session["LAppDataAppNameFolder"] = folder;

                File.WriteAllText(config, "<RootUserSettings><Other>kept</Other><Installer><MustRebootInstallationDate>1</MustRebootInstallationDate></Installer></RootUserSettings>");
                CustomActions.SetMustRebootValue(installation.Session);
                // An existing date is replaced.
                Assert.NotEqual(1, RebootDate(folder));
                // Other elements of the config are kept.
                Assert.Contains("<Other>kept</Other>", File.ReadAllText(config));

                File.WriteAllText(config, "<RootUserSettings><Other>kept</Other></RootUserSettings>");
                CustomActions.SetMustRebootValue(installation.Session);
                // A config without an Installer element gets one added, holding a date within the
                // last minute.
                Assert.InRange(RebootDate(folder), DateTime.UtcNow.AddMinutes(-1).Ticks, DateTime.UtcNow.Ticks);
            }
        }

        [Fact]
        public void SetMustRebootValue_MovesAMalformedConfigToBakThenBak2_ReplacingAnOldBak2()
        {
            using (Installation installation = new Installation())
            {
                string folder = installation.NewFolder();
                string config = Path.Combine(folder, "config.xml");
                installation.Session["LAppDataAppNameFolder"] = folder;

                File.WriteAllText(config, "<first");
                // The first malformed config is moved to ".bak" and a fresh config is written in
                // its place.
                CustomActions.SetMustRebootValue(installation.Session);
                File.WriteAllText(config, "<second");
                // Once ".bak" exists, the next malformed config goes to ".bak2", and ".bak" keeps
                // the first.
                CustomActions.SetMustRebootValue(installation.Session);

                Assert.Equal("<first", File.ReadAllText(config + ".bak"));
                Assert.Equal("<second", File.ReadAllText(config + ".bak2"));
                Assert.True(RebootDate(folder) > 0);

                File.WriteAllText(config, "<third");
                CustomActions.SetMustRebootValue(installation.Session);
                // A later malformed config replaces the existing ".bak2".
                Assert.Equal("<third", File.ReadAllText(config + ".bak2"));
            }
        }

        private static long RebootDate(string folder)
        {
            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(folder, "config.xml"));
            // Parsing with the invariant culture keeps the result independent of the machine's
            // culture.
            return long.Parse(config.SelectSingleNode("RootUserSettings/Installer/MustRebootInstallationDate").InnerText, CultureInfo.InvariantCulture);
        }
    }
}
