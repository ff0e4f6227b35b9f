/*
 * Checks the registry custom actions, and the OutlookInfo and RegistryManager helpers, against an
 * empty registry. Every test opens an Installation, which first deletes SOFTWARE under
 * LocalMachine and CurrentUser, and then creates any keys its case needs. Key paths and value
 * names come from private constants of CustomActions through Installation.Constant.
 * RemoveStartupEntry is the exception: its value name is read from the literals in its IL, so the
 * tests never write those names themselves.
 */
using System.IO;
using System.Linq;
using Copernic.Common.SharedLibrary.System.Registry;
using Copernic.Common.SharedLibrary.SystemInfo;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

namespace CDS.CustomAction.Tests
{
    /// <summary>
    /// The jobs that read and write the registry: Mono's, one view for 32 and 64 bits.
    /// </summary>
    public class RegistryJobsTests
    {
        /// <summary>
        /// The static fields are computed once for the class, from constants read by reflection.
        /// </summary>
        private static readonly string DesktopSearch2 = Path.Combine("SOFTWARE", Installation.Constant("DesktopSearch3KeyName"));
        private static readonly string AddInKey = Installation.Constant("VstoAddInRegKeyPath");
        private static readonly string RunKey = Installation.Constant("StartUpRegistryKey");

        [Fact]
        public void CreateCds3RepairCommand_WritesTheConfigKeyOnlyUnderAnExistingDesktopSearch2()
        {
            using (Installation installation = new Installation())
            {
                // Folder8 is an arbitrary value; the assertions below only check that it ends the
                // written path.
                installation.Session["CustomActionData"] = "Folder8";
                Assert.Equal(ActionResult.Success, CustomActions.CreateCds3RepairCommand(installation.Session));
                // Without the parent key the action still succeeds but writes nothing.
                Assert.Null(Registry.LocalMachine.OpenSubKey(DesktopSearch2));

                // Creates the parent key and disposes it at once, so that the second call finds
                // it.
                Registry.LocalMachine.CreateSubKey(DesktopSearch2).Dispose();
                Assert.Equal(ActionResult.Success, CustomActions.CreateCds3RepairCommand(installation.Session));

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(DesktopSearch2))
                using (RegistryKey subKey = key.OpenSubKey(key.GetSubKeyNames().Single()))
                {
                    string value = (string)subKey.GetValue(Installation.Constant("GlobalConfigRegistryKeyName"));
                    Assert.StartsWith("SOFTWARE", value);
                    // The written value is a path that starts with SOFTWARE and ends with the
                    // platform's separator followed by the CustomActionData text, here Folder8.
                    Assert.EndsWith(Path.DirectorySeparatorChar + "Folder8", value);
                }
            }
        }

        [Fact]
        public void DeleteCds3RepairCommand_DeletesTheKeyTree()
        {
            using (Installation installation = new Installation())
            {
                // The subkey holds a value, so the action has to remove a non-empty tree.
                using (RegistryKey subKey = Registry.LocalMachine.CreateSubKey(Path.Combine(DesktopSearch2, "Sub")))
                {
                    subKey.SetValue("Name", "Value");
                }

                Assert.Equal(ActionResult.Success, CustomActions.DeleteCds3RepairCommand(installation.Session));

                Assert.Null(Registry.LocalMachine.OpenSubKey(DesktopSearch2));
            }
        }

        [Fact]
        public void RemoveStartupEntry_DeletesTheValue_OrIsNotExecutedWithoutKeyOrValue()
        {
            using (Installation installation = new Installation())
            {
                // The value name is the one literal in the method's IL that is neither a Begin or
                // End log line nor the Run key path; Single fails if the method holds any other
                // literal.
                string valueName = Installation.Literals(nameof(CustomActions.RemoveStartupEntry))
                    .Single(literal => !literal.StartsWith("Begin ") && !literal.StartsWith("End ") && literal != RunKey);

                // With no Run key at all, the result is NotExecuted rather than Failure.
                Assert.Equal(ActionResult.NotExecuted, CustomActions.RemoveStartupEntry(installation.Session));

                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    run.SetValue("Other", "other.exe");
                }
                // A Run key that lacks the app's value also gives NotExecuted.
                Assert.Equal(ActionResult.NotExecuted, CustomActions.RemoveStartupEntry(installation.Session));

                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    run.SetValue(valueName, "app.exe");
                }
                Assert.Equal(ActionResult.Success, CustomActions.RemoveStartupEntry(installation.Session));

                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
                {
                    // Only the app's value is removed; Other has to remain.
                    Assert.Equal(new[] { "Other" }, run.GetValueNames());
                }
            }
        }

        [Fact]
        public void InstallOutlookAddIn_WritesTheAddInKey()
        {
            using (Installation installation = new Installation())
            {
                installation.Session["CustomActionData"] = "/opt/addin";

                Assert.Equal(ActionResult.Success, CustomActions.InstallOutlookAddIn(installation.Session));

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(AddInKey))
                {
                    // LoadBehavior is stored as the integer 2.
                    Assert.Equal(2, key.GetValue("LoadBehavior"));
                    Assert.Equal("file:////opt/addin/" + Installation.Constant("OutlookAddInFileName") + "|vstolocal", key.GetValue("Manifest"));
                    // Only the presence of Description and FriendlyName is checked, not their
                    // text.
                    Assert.NotNull(key.GetValue("Description"));
                    Assert.NotNull(key.GetValue("FriendlyName"));
                }
            }
        }

        [Fact]
        public void InstallOutlookAddIn_LeavesAnExistingAddInKeyAlone()
        {
            using (Installation installation = new Installation())
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(AddInKey))
                {
                    key.SetValue("LoadBehavior", 3);
                }
                installation.Session["CustomActionData"] = "/opt/addin";

                Assert.Equal(ActionResult.Success, CustomActions.InstallOutlookAddIn(installation.Session));

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(AddInKey))
                {
                    // The action adds no values to an existing key and leaves LoadBehavior at 3.
                    Assert.Equal(new[] { "LoadBehavior" }, key.GetValueNames());
                    Assert.Equal(3, key.GetValue("LoadBehavior"));
                }
                Assert.Contains("Outlook add-in already registered.", installation.Log);
            }
        }

        [Fact]
        public void UninstallOutlookAddIn_DeletesTheAddInKey()
        {
            using (Installation installation = new Installation())
            {
                // An empty key is enough for the action to delete it.
                Registry.LocalMachine.CreateSubKey(AddInKey).Dispose();

                Assert.Equal(ActionResult.Success, CustomActions.UninstallOutlookAddIn(installation.Session));

                Assert.Null(Registry.LocalMachine.OpenSubKey(AddInKey));
            }
        }

        [Fact]
        public void OutlookInfo_Is64BitsWhenAnOfficeVersionSaysX64()
        {
            using (new Installation())
            {
                // With no Office keys, Outlook is not 64 bits.
                Assert.False(new OutlookInfo().Is64Bits);

                using (RegistryKey outlook = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Office\15.0\Outlook"))
                {
                    outlook.SetValue("Bitness", "x86");
                }
                // An x86 Bitness under 15.0 keeps it false.
                Assert.False(new OutlookInfo().Is64Bits);

                using (RegistryKey outlook = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Office\16.0\Outlook"))
                {
                    outlook.SetValue("Bitness", "x64");
                }
                // An x64 Bitness under a second version, 16.0, makes it true even though 15.0 says
                // x86.
                Assert.True(new OutlookInfo().Is64Bits);
            }
        }

        [Fact]
        public void RegistryManager_ReportsFailuresAsRegistryManagerException_AndDefaultsMissingValues()
        {
            using (new Installation())
            using (RegistryManager registry = new RegistryManager(RegistryManager.BaseKeys.LocalMachine32))
            {
                // A missing key returns the given default instead of throwing.
                Assert.Equal("default", registry.GetValue(@"SOFTWARE\Missing", "Name", "default"));

                // Writing into a missing key with the last argument false throws and wraps the
                // underlying error as InnerException; with true, as below, the key is created.
                RegistryManagerException writeError = Assert.Throws<RegistryManagerException>(() => registry.WriteValue(@"SOFTWARE\Missing", "Name", "Value", false));
                Assert.NotNull(writeError.InnerException);
                // Deleting a missing key also throws RegistryManagerException.
                Assert.Throws<RegistryManagerException>(() => registry.DeleteKey(@"SOFTWARE\Missing"));

                registry.WriteValue(@"SOFTWARE\Created", "Count", 7, true);
                Assert.Equal(7, registry.GetValue(@"SOFTWARE\Created", "Count", null));
                // An int such as 7 is written as a DWord.
                Assert.Equal(RegistryValueKind.DWord, Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Created").GetValueKind("Count"));
            }
        }
    }
}
