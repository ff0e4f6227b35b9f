/*
 * Runs the COM registration custom actions on copies of comserver.so, placed in a temporary folder
 * under the names the actions expect. xUnit creates a new instance of the class for each test and
 * disposes it afterwards. Each test therefore gets its own Installation, fresh copies of every dll
 * and windir pointing at the windows folder built next to the test assembly. Whether a dll is
 * registered is judged only by the "<dll>.registered" file that Registered looks for.
 */
using System;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace CDS.CustomAction.Tests
{
    /// <summary>
    /// The jobs that register COM dlls, through the regsvr32 stand-in or in-process, on copies of
    /// the registrable dll stand-in that record their registration as "&lt;dll&gt;.registered".
    /// </summary>
    public class RegistrationJobsTests : IDisposable
    {
        /// <summary>
        /// The five dlls handled by RegisterX64Dll and UnregisterX64Dll; the constructor copies
        /// each one and the Assert.All checks go through this list.
        /// </summary>
        private static readonly string[] X64Dlls = { "SearchPlatformPlugins.dll", "SharedInterfacesPS.dll", "CCLIndexingPluginsPS.dll", "CCLOpenIndexingPS.dll", "SearchPlatform.dll" };

        private readonly Installation installation = new Installation();
        private readonly string folder;

        public RegistrationJobsTests()
        {
            folder = installation.NewFolder();
            // windir decides where the actions look for regsvr32.exe. Because the variable is
            // process-wide, this relies on the tests running one at a time.
            Environment.SetEnvironmentVariable("windir", Path.Combine(Installation.StandIns, "windows"));
            installation.Session["CustomActionData"] = folder;
            foreach (string dll in X64Dlls)
            {
                CopyDll(dll);
            }
            // LotusNotesConnectors.dll is not in X64Dlls: it is registered through regsvr32
            // instead.
            CopyDll("LotusNotesConnectors.dll");
        }

        public void Dispose()
        {
            installation.Dispose();
        }

        [Fact]
        public void InstallLotusNotesConnectors_RegistersThroughRegsvr32()
        {
            Assert.Equal(ActionResult.Success, CustomActions.InstallLotusNotesConnectors(installation.Session));

            Assert.True(Registered("LotusNotesConnectors.dll"));
        }

        [Fact]
        public void InstallLotusNotesConnectors_FailsWhenRegsvr32Fails()
        {
            // With the dll gone, regsvr32 fails and the action reports Failure.
            File.Delete(Path.Combine(folder, "LotusNotesConnectors.dll"));

            Assert.Equal(ActionResult.Failure, CustomActions.InstallLotusNotesConnectors(installation.Session));
        }

        [Fact]
        public void InstallLotusNotesConnectors_SucceedsWithALogLineWithoutRegsvr32()
        {
            // A new empty folder as windir holds no regsvr32.exe; the action only logs this,
            // returns Success and leaves the dll unregistered.
            Environment.SetEnvironmentVariable("windir", installation.NewFolder());

            Assert.Equal(ActionResult.Success, CustomActions.InstallLotusNotesConnectors(installation.Session));

            Assert.Contains("regsvr32.exe not found in system directory!", installation.Log);
            Assert.False(Registered("LotusNotesConnectors.dll"));
        }

        [Fact]
        public void UninstallLotusNotesConnectors_UnregistersThroughRegsvr32()
        {
            // Registers first, so that unregistering has something to undo.
            CustomActions.InstallLotusNotesConnectors(installation.Session);

            Assert.Equal(ActionResult.Success, CustomActions.UninstallLotusNotesConnectors(installation.Session));

            Assert.False(Registered("LotusNotesConnectors.dll"));
        }

        [Fact]
        public void RegisterX64Dll_RegistersEveryDll()
        {
            Assert.Equal(ActionResult.Success, CustomActions.RegisterX64Dll(installation.Session));

            Assert.All(X64Dlls, dll => Assert.True(Registered(dll)));
        }

        [Fact]
        public void RegisterX64Dll_FailsOnAMissingDllOrEntryPoint_ButNotForSearchPlatformPlugins()
        {
            // A missing SearchPlatformPlugins.dll does not make the action fail.
            File.Delete(Path.Combine(folder, "SearchPlatformPlugins.dll"));
            Assert.Equal(ActionResult.Success, CustomActions.RegisterX64Dll(installation.Session));

            // A missing SharedInterfacesPS.dll does.
            File.Delete(Path.Combine(folder, "SharedInterfacesPS.dll"));
            Assert.Equal(ActionResult.Failure, CustomActions.RegisterX64Dll(installation.Session));

            CopyDll("SharedInterfacesPS.dll");
            // Restores that dll, then puts libkernel32.so in place of SearchPlatform.dll, a
            // library without the registration entry point, which also gives Failure.
            File.Copy(Path.Combine(Installation.StandIns, "libkernel32.so"), Path.Combine(folder, "SearchPlatform.dll"), true);
            Assert.Equal(ActionResult.Failure, CustomActions.RegisterX64Dll(installation.Session));
        }

        [Fact]
        public void UnregisterX64Dll_UnregistersEveryDll()
        {
            CustomActions.RegisterX64Dll(installation.Session);

            Assert.Equal(ActionResult.Success, CustomActions.UnregisterX64Dll(installation.Session));

            Assert.All(X64Dlls, dll => Assert.False(Registered(dll)));
        }

        [Fact]
        public void UnregisterX64Dll_FailsOnAMissingDll()
        {
            // Unlike registering, unregistering fails even when the missing dll is
            // CCLOpenIndexingPS.dll.
            File.Delete(Path.Combine(folder, "CCLOpenIndexingPS.dll"));

            Assert.Equal(ActionResult.Failure, CustomActions.UnregisterX64Dll(installation.Session));
        }

        [Fact]
        public void UninstallSearchPlatformPlugins_UnregistersThroughRegsvr32()
        {
            CustomActions.RegisterX64Dll(installation.Session);

            Assert.Equal(ActionResult.Success, CustomActions.UninstallSearchPlatformPlugins(installation.Session));

            Assert.False(Registered("SearchPlatformPlugins.dll"));
            // Only SearchPlatformPlugins.dll is unregistered; SearchPlatform.dll keeps its record.
            Assert.True(Registered("SearchPlatform.dll"));
        }

        private void CopyDll(string name)
        {
            // Overwrite is set so that a test can also restore a deleted or replaced file partway
            // through.
            File.Copy(Path.Combine(Installation.StandIns, "comserver.so"), Path.Combine(folder, name), true);
        }

        private bool Registered(string dll)
        {
            return File.Exists(Path.Combine(folder, dll + ".registered"));
        }
    }
}
