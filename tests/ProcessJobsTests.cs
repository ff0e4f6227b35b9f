/*
 * Runs the process custom actions of CustomActions against real programs in temporary folders and
 * checks their results, the files those programs leave and the session log. Each test opens its
 * own Installation, which empties the SOFTWARE trees of both registry hives and deletes its
 * folders when disposed, and hands input to the action through the session's CustomActionData
 * property. Programs written by Installation.WriteProgram leave a "<path>.ran" file holding their
 * arguments, so a test can tell whether a program was started and with what. InstallEdition links
 * such an uninstaller to one edition's registry entry so that UninstallCds3 can find it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

namespace CDS.CustomAction.Tests
{
    /// <summary>
    /// The jobs that start, close and wait for programs.
    /// </summary>
    public class ProcessJobsTests
    {
        [Fact]
        public void CloseRunningApp_ClosesTheAppRunningFromTheFolder()
        {
            // A new Installation for each test, because its constructor clears the registry and
            // the test assembly runs its tests one at a time.
            using (Installation installation = new Installation())
            {
                string folder = Path.Combine(installation.NewFolder(), "app");
                // The executable name is read from a private constant of CustomActions, so the
                // test follows whatever name the action looks for.
                string executable = Installation.Constant("AppExecutableName");
                // Process paths are built as "<folder>\<executable>": the program runs from a file
                // of that name, while "<folder>/<executable>" is there for the folder's listing.
                string windowsPath = folder + "\\" + executable;
                Directory.CreateDirectory(folder);
                File.Copy("/bin/sleep", windowsPath);
                File.Copy("/bin/sleep", Path.Combine(folder, executable));
                // Both copies need execute permission, and MakeExecutable asserts that chmod
                // returned 0.
                Installation.MakeExecutable(windowsPath);
                Installation.MakeExecutable(Path.Combine(folder, executable));
                // The action receives only the folder, without the executable name.
                installation.Session["CustomActionData"] = folder;

                // Mono would turn the backslash into a slash: the shell starts the program instead.
                using (Process app = Process.Start("/bin/sh", "-c 'exec \"$0\" 2' '" + windowsPath + "'"))
                {
                    // Waits at most 50 × 100 ms = 5 s until the process's command line in /proc
                    // starts with the backslashed path, that is until exec has replaced the shell;
                    // an earlier call would only find /bin/sh running.
                    for (int i = 0; i < 50 && !File.ReadAllText("/proc/" + app.Id + "/cmdline").StartsWith(windowsPath); i++)
                    {
                        Thread.Sleep(100);
                    }
                    // The program sleeps 2 seconds, so it would normally still be running when the
                    // action returns.
                    Assert.Equal(ActionResult.Success, CustomActions.CloseRunningApp(installation.Session));

                    // The log is passed as the assertion message, so a failure shows what the
                    // action logged.
                    Assert.True(app.HasExited, installation.Log);
                }
            }
        }

        [Fact]
        public void CloseRunningApp_LogsAMissingFolder()
        {
            using (Installation installation = new Installation())
            {
                // This folder is never created.
                string folder = Path.Combine(installation.NewFolder(), "missing");
                installation.Session["CustomActionData"] = folder;

                // A missing folder still gives Success; the action only logs it.
                Assert.Equal(ActionResult.Success, CustomActions.CloseRunningApp(installation.Session));

                // The expected text matches the logged line exactly, including the space before
                // the colon.
                Assert.Contains("Directory not found : " + folder, installation.Log);
            }
        }

        [Fact]
        public void UninstallCds3_RunsTheUninstallerOfEachInstalledEdition()
        {
            using (Installation installation = new Installation())
            {
                // Editions at both ends of Cds3Editions, index 0 and Count - 1, each with an
                // uninstaller that exits with 0.
                string first = InstallEdition(installation, 0, 0);
                string last = InstallEdition(installation, CustomActions.Cds3Editions.Count - 1, 0);

                Assert.Equal(ActionResult.Success, CustomActions.UninstallCds3(installation.Session));

                // The uninstaller gets the single argument /silent; Trim removes the newline that
                // echo appends.
                Assert.Equal("/silent", File.ReadAllText(Path.Combine(first, "uninst.exe.ran")).Trim());
                Assert.True(File.Exists(Path.Combine(last, "uninst.exe.ran")));
            }
        }

        [Fact]
        public void UninstallCds3_StopsAtAFailingUninstaller_AndShowsTheMessage()
        {
            using (Installation installation = new Installation())
            {
                // The first edition's uninstaller exits with 3 and the second with 0.
                string first = InstallEdition(installation, 0, 3);
                string second = InstallEdition(installation, 1, 0);
                // The failure message is read from this session property, so the test sets it and
                // then looks for it in the log.
                installation.Session["FailedCds3Uninstall"] = "Uninstall the old version first.";

                Assert.Equal(ActionResult.Failure, CustomActions.UninstallCds3(installation.Session));

                Assert.True(File.Exists(Path.Combine(first, "uninst.exe.ran")));
                // The second uninstaller never ran, because the action stopped after the first one
                // failed.
                Assert.False(File.Exists(Path.Combine(second, "uninst.exe.ran")));
                Assert.Contains("Uninstall the old version first.", installation.Log);
            }
        }

        [Fact]
        public void UninstallCds3_SucceedsForAnEditionWithoutUninstaller()
        {
            using (Installation installation = new Installation())
            {
                // The exit code 3 never matters here, because uninst.exe is deleted at once; an
                // edition whose RootFolder has no uninstaller still gives Success.
                File.Delete(Path.Combine(InstallEdition(installation, 0, 3), "uninst.exe"));

                Assert.Equal(ActionResult.Success, CustomActions.UninstallCds3(installation.Session));
            }
        }

        [Fact]
        public void UninstallOutlookConnector_StartsTheConnectorToUnregister()
        {
            using (Installation installation = new Installation())
            {
                string folder = installation.NewFolder();
                string connector = Path.Combine(folder, Installation.Constant("OutlookConnectorExecutableName"));
                Installation.WriteProgram(connector, 0);
                installation.Session["CustomActionData"] = folder;

                Assert.Equal(ActionResult.Success, CustomActions.UninstallOutlookConnector(installation.Session));

                // The connector is not waited for.
                for (int i = 0; i < 50 && !File.Exists(connector + ".ran"); i++)
                {
                    // Polls for up to 5 s, since the action returns without waiting for the
                    // connector to finish.
                    Thread.Sleep(100);
                }
                // The connector was started with the single argument --unregserver.
                Assert.Equal("--unregserver", File.ReadAllText(connector + ".ran").Trim());

                File.Delete(connector);
                // Without the connector file, the same call returns Failure.
                Assert.Equal(ActionResult.Failure, CustomActions.UninstallOutlookConnector(installation.Session));
            }
        }

        /// <summary>
        /// Records the edition's RootFolder, a new folder holding an uninst.exe that exits with the code.
        /// </summary>
        private static string InstallEdition(Installation installation, int edition, int uninstallExitCode)
        {
            string folder = installation.NewFolder();
            Installation.WriteProgram(Path.Combine(folder, "uninst.exe"), uninstallExitCode);
            // The key is SOFTWARE, then the DesktopSearchKeyName constant, then the edition's
            // name, all under LocalMachine and joined with the platform's directory separator.
            string key = Path.Combine("SOFTWARE", Installation.Constant("DesktopSearchKeyName"), CustomActions.Cds3Editions[edition]);
            using (RegistryKey editionKey = Registry.LocalMachine.CreateSubKey(key))
            {
                // RootFolder is the value the action reads to find the folder that holds
                // uninst.exe.
                editionKey.SetValue("RootFolder", folder);
            }
            return folder;
        }
    }
}
