/*
 * Implements Windows Installer custom actions, each a public static method that takes a Session
 * and returns an ActionResult, that prepare or clean up the machine around installing and removing
 * a desktop search application. They write and delete registry keys in the 32-bit and 64-bit
 * machine views, close running processes found in an install folder, register or unregister COM
 * DLLs, delete per-user data and license files, stamp config.xml with a reboot marker and
 * uninstall older Cds3 editions. Every public action except UpgradeCss6ClientAppDataToCss7Client
 * returns NotExecuted for a null session. Arguments come through GetCustomActionDataArguments,
 * from CustomActionData when deferred or from a "<method>.WixCustomAction" property when
 * immediate; SetMustRebootValue instead reads a session property directly. Besides read-only
 * constants and folder paths, no state is shared between calls: registry managers, XML documents
 * and process handles are created and released per call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Xml;
using Copernic.Common.SharedLibrary.Licensing;
using Copernic.Common.SharedLibrary.System.Registry;
using Copernic.Common.SharedLibrary.SystemInfo;
using Infralution.Licensing.Forms;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;

namespace CDS.CustomAction
{
    /// <summary>
    /// Contains the custom action methods called during Copernic Desktop Search installation / uninstallation.
    /// </summary>
    public static class CustomActions
    {
        /// <summary>
        /// File names that GetFileNames matches, case-insensitively, against the .exe files
        /// directly inside an install folder to decide which running processes belong to each
        /// ProcessGroup.
        /// </summary>
        private const string AppExecutableName = "Copernic.DesktopSearch.exe";
        private const string PluginsServiceExecutableName = "Copernic.Plugins.PluginsService.exe";
        private const string OutlookConnectorExecutableName = "DesktopSearchOutlookConnector.exe";
        /// <summary>
        /// Cds3ExecutableName and Cds3ServiceName both belong to the DesktopSearch3 group, so
        /// CloseCds3App can find two processes in one folder.
        /// </summary>
        private const string Cds3ExecutableName = "DesktopSearch.exe";
        private const string Cds3ServiceName = "DesktopSearchService.exe";
        /// <summary>
        /// Opened under HKEY_CURRENT_USER by RemoveStartupEntry, so only the startup entry of the
        /// account running the action is touched.
        /// </summary>
        private const string StartUpRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// All timeouts are in milliseconds. UninstallCds3Edition allows UacTimeout +
        /// WaitForUninstallTimeout = 120000 + 15000 = 135000 ms (135 s) for the old uninstaller.
        /// </summary>
        private const int UacTimeout = 120000;
        /// <summary>
        /// Used twice per process by WaitAndKillProcess and QuitOrKillProcess, once before Kill and
        /// once after, so one process can hold its caller for up to 60 s.
        /// </summary>
        private const int WaitForExitTimeout = 30000;
        private const int WaitForUninstallTimeout = 15000;
        /// <summary>
        /// Grace period of 5 s that a running connector process gets before it is asked to shut
        /// down.
        /// </summary>
        private const int WaitBeforeClosingConnectorTimeout = 5000;
        private const string SoftwareRegistryPath = "SOFTWARE";
        /// <summary>
        /// SOFTWARE\DesktopSearch\&lt;edition&gt; in the 32-bit view is where
        /// GetCds3InstallLocation reads each edition's RootFolder value.
        /// </summary>
        private const string DesktopSearchKeyName = "DesktopSearch";
        /// <summary>
        /// Holds "DesktopSearch2"; the key SOFTWARE\DesktopSearch2 in the 32-bit view gates
        /// CreateCds3RepairCommand and is deleted as a whole by DeleteCds3RepairCommand.
        /// </summary>
        private const string DesktopSearch3KeyName = "DesktopSearch2";
        private const string CopernicRegistryKeyName = "Copernic";
        private const string GlobalConfigRegistryKeyName = "GlobalConfigRegKey";
        private const string OutlookAddInName = "Copernic.Plugins.Outlook.Outlook2010AddIn";
        private const string OutlookAddInFileName = "Copernic.Plugins.Outlook.Outlook2010AddIn.vsto";
        private const string VstoLocalPart = "|vstolocal";
        private const string VstoOutlookAddInRegKeyPath = @"Software\Microsoft\Office\Outlook";
        private const string VstoAddinsRegKeyName = "Addins";
        private const string VstoAddInRegKeyName = "CDS.OutlookAddIn";
        /// <summary>
        /// Must equal VstoOutlookAddInRegKeyPath, VstoAddinsRegKeyName and VstoAddInRegKeyName
        /// joined with backslashes: the parent key is created from the pieces while the add-in key
        /// is checked, written and deleted through this full path, so both spellings must stay in
        /// sync.
        /// </summary>
        private const string VstoAddInRegKeyPath = @"Software\Microsoft\Office\Outlook\Addins\CDS.OutlookAddIn";

        /// <summary>
        /// UninstallCds3 tries these in list order; each names a subkey under
        /// SOFTWARE\DesktopSearch whose RootFolder value locates that edition's install folder.
        /// </summary>
        public static readonly List<string> Cds3Editions = new List<string> { "Copernic", "CopernicPro", "CopernicCorpo" };

        /// <summary>
        /// Resolved once, when the class is first used, for the account running the custom action;
        /// RemoveUserFiles builds per-user paths under the local folder and DeauthenticateLicense
        /// machine-wide paths under the common one.
        /// </summary>
        private static readonly string LocalAppDataDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        private static readonly string CommonAppDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        /// <summary>
        /// Each read returns a new manager on the 32-bit machine view, so every caller owns its
        /// instance and disposes it with using; LocalMachine64 below works the same way on the
        /// 64-bit view.
        /// </summary>
        private static IRegistryManager LocalMachine32
        {
            get
            {
                return new RegistryManager(RegistryManager.BaseKeys.LocalMachine32);
            }
        }

        private static IRegistryManager LocalMachine64
        {
            get
            {
                return new RegistryManager(RegistryManager.BaseKeys.LocalMachine64);
            }
        }

        /// <summary>
        /// Records the install folder as GlobalConfigRegKey under the DesktopSearch2 branch of the
        /// 32-bit view, only when that branch already exists. Every error is logged and Success is
        /// returned for any non-null session.
        /// </summary>
        [CustomAction]
        public static ActionResult CreateCds3RepairCommand(Session session)
        {
            if (session == null)
            {
                return ActionResult.NotExecuted;
            }

            session.Log("Begin CreateCds3RepairCommand");

            // Read before the try block: the first comma-separated argument, or an empty string
            // when none is passed.
            string cdsInstallPath = GetCustomActionDataArgument(session);       

            try
            {
                using(IRegistryManager localMachine = LocalMachine32)
                {
                    try
                    {
                        // Path.Combine keeps only a rooted later part, so an install path such as
                        // C:\Apps is stored as C:\Apps, while a relative Apps becomes
                        // SOFTWARE\<CopernicRegistryKeyName>\Apps.
                        if (localMachine.KeyExists(Path.Combine(SoftwareRegistryPath, DesktopSearch3KeyName)))
                        {
                            // Writes the install path, relative to SOFTWARE\Copernic, as
                            // GlobalConfigRegKey under CopernicCDS8. This happens only when
                            // SOFTWARE\DesktopSearch2 exists in the 32-bit view.
                            localMachine.WriteValue(@"SOFTWARE\DesktopSearch2\CopernicCDS8", GlobalConfigRegistryKeyName, Path.Combine(SoftwareRegistryPath, CopernicRegistryKeyName, cdsInstallPath), true);
                        }
                    }
                    catch (RegistryManagerException ex)
                    {
                        session.Log("Error occur while creating CDS3 repair command registry!");
                        session.Log(ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached for exceptions other than RegistryManagerException, including ones
                // raised while creating or disposing the registry manager.
                session.Log("Error occur while creating into CDS3 repair commands !");
                session.Log(ex.ToString());
            }

            session.Log("End CreateCds3RepairCommand");

            return ActionResult.Success;
        }

        /// <summary>
        /// Deletes the whole SOFTWARE\DesktopSearch2 key in the 32-bit view, taking the value
        /// written by CreateCds3RepairCommand together with everything else under it. All failures
        /// are logged and Success is returned.
        /// </summary>
        [CustomAction]
        public static ActionResult DeleteCds3RepairCommand(Session session)
        {
            if (session == null)
            {
                return ActionResult.NotExecuted;
            }

            session.Log("Begin DeleteCds3RepairCommand");

            try
            {
                using(IRegistryManager localMachine = LocalMachine32)
                {
                    try
                    {
                        localMachine.DeleteKey(Path.Combine(SoftwareRegistryPath, DesktopSearch3KeyName));
                    }
                    catch(RegistryManagerException e)
                    {
                        session.Log("Unable to delete CDS3 branding registry.");
                        session.Log(e.ToString());
                    }
                }
            }
            catch(SecurityException e)
            {
                // SecurityException is not a RegistryManagerException, so it passes the inner
                // catch and is logged here with its own message.
                session.Log("Unable to access CDS3 repair commands registry.");
                session.Log(e.ToString());
            }
            catch (Exception ex)
            {
                session.Log("Error occur while deleting from CDS3 repair commands !");
                session.Log(ex.ToString());
            }

            session.Log("End DeleteCds3RepairCommand");

            return ActionResult.Success;
        }

        /// <summary>
        /// Creates an empty Installed.dat in the install folder when missing and sets its creation
        /// time to the local current time, so a file left by an earlier install still gets a fresh
        /// stamp. Any exception makes this action return Failure rather than Success.
        /// </summary>
        [CustomAction]
        public static ActionResult CreateInstallationTimestamp(Session session)
        {
            if (session == null)
            {
                return ActionResult.NotExecuted;
            }

            session.Log("Begin CreateInstallationTimestamp");

            ActionResult result = ActionResult.Success;

            try
            {
                string cdsInstallPath = GetCustomActionDataArgument(session);

                string timestampFilePath = Path.Combine(cdsInstallPath, "Installed.dat");

                if (!File.Exists(timestampFilePath))
                {
                    // File.Create returns an open stream; disposing it at once releases the handle
                    // before SetCreationTime opens the file again.
                    File.Create(timestampFilePath).Dispose();
                }
                File.SetCreationTime(timestampFilePath, DateTime.Now);
            }
            catch (Exception ex)
            {
                session.Log("Error occur while creating installation timestamp file !");
                session.Log(ex.ToString());
                result = ActionResult.Failure;
            }

            session.Log("End CreateInstallationTimestamp");

            return result;
        }

        /// <summary>
        /// Closes processes started from the folder passed as the first argument. The trailing
        /// backslash is trimmed because FormatCompleteProcessPath adds its own separator and the
        /// result must match a process's full path. Any error, including a missing argument that
        /// leaves the argument array null, is logged and Success is returned.
        /// </summary>
        [CustomAction]
        public static ActionResult CloseRunningApp(Session session)
        {
            if (session == null)
            {
                return ActionResult.NotExecuted;
            }

            session.Log("Begin CloseRunningApp");

            try
            {
                string directory = GetCustomActionDataArguments(session)[0].TrimEnd('\\');
                InternalCloseRunningApp(session, directory);
            }
            catch (Exception ex)
            {
                session.Log(ex.Message);
            }

            session.Log("End CloseRunningApp");

            return ActionResult.Success;
        }

        /// <summary>
        /// This method is never called as only CSS6 client application is detected, not CSS7.
        /// </summary>
        [CustomAction]
        public static ActionResult UpgradeCss6ClientAppDataToCss7Client(Session session)
        {
            // Returns NotExecuted without touching the session, even when it is null.
            return ActionResult.NotExecuted;
        }

        /// <summary>
        /// Expects at least two arguments, vendor folder then application name, and works on
        /// LocalAppData\&lt;vendor&gt;\&lt;app&gt; of the running account. A shorter argument list
        /// throws IndexOutOfRangeException, which is logged; Success is returned for any non-null
        /// session.
        /// </summary>
        [CustomAction]
        public static ActionResult RemoveUserFiles(Session session)
        {
            if (session == null)
            {
                return ActionResult.NotExecuted;
            }

            session.Log("Begin RemoveUserFiles");

            try
            {
                string[] arguments = GetCustomActionDataArguments(session);
                string vendorFolder = arguments[0];
                string appName = arguments[1];

				string configDirectory = Path.Combine(LocalAppDataDir, vendorFolder, appName);
                session.Log("Config folder : " + configDirectory);
                if(Directory.Exists(configDirectory))
                {
                    session.Log("Remove folder : " + configDirectory);
                    // config.xml is read before the folder is emptied because it names the temp,
                    // index and queue folders, which may lie elsewhere; once
                    // DeleteCdsLocalAppDataDirectoryContent has run those locations can no longer
                    // be found.
                    string userConfigPath = Path.Combine(configDirectory, "config.xml");
                    if(File.Exists(userConfigPath))
                    {
                        DeleteCdsTempDir(session, userConfigPath);
                        DeleteCdsIndex(session, userConfigPath);
                    }

                    DeleteCdsLocalAppDataDirectoryContent(session, configDirectory);
                }
            }
            catch(Exception ex)
            {
                session.Log(ex.ToString());
                session.Log("Error occur while removing user files");
            }
            
            session.Log("End RemoveUserFiles");

            return ActionResult.Success;
        }

        /// <summary>
        /// Takes the same two arguments as RemoveUserFiles but under the common application data
        /// folder shared by all users. Licenses are de-authenticated before the folder is deleted,
        /// since the license files read for that live inside it.
        /// </summary>
        [CustomAction]
        public static ActionResult DeauthenticateLicense(Session session)
        {
            if (session == null)
            {
                return ActionResult.NotExecuted;
            }

            session.Log("Begin DeauthenticateLicense");

            try
            {
                string[] arguments = GetCustomActionDataArguments(session);
                string vendorFolder = arguments[0];
                string appName = arguments[1];

                string licenseDirectory = Path.Combine(CommonAppDataDir, vendorFolder, appName);

                session.Log("Licenses folder : " + licenseDirectory);
                if(Directory.Exists(licenseDirectory))
                {
                    DeauthenticateInstalledLicense(session, licenseDirectory);
                    DeleteLicenseDirectory(session, licenseDirectory);
                }
            }
            catch(Exception ex)
            {
                session.Log(ex.ToString());
                session.Log("Error occur while de-authenticating license files");
            }

            session.Log("End DeauthenticateLicense");

            return ActionResult.Success;
        }

        /// <summary>
        /// Deletes the application's value from the current user's Run key. Returns NotExecuted
        /// when the key is missing or the value is absent or not a string; an exception while
        /// deleting is logged but leaves the result at Success.
        /// </summary>
        [CustomAction]
        public static ActionResult RemoveStartupEntry(Session session)
        {
            if (session == null)
            {
                return ActionResult.NotExecuted;
            }

            session.Log("Begin RemoveStartupEntry");

            ActionResult result = ActionResult.Success;
            RegistryKey startupKey = null;

            try
            {
                // Opened writable (second argument true) because DeleteValue needs write access.
                startupKey = Registry.CurrentUser.OpenSubKey(StartUpRegistryKey, true);

                if (startupKey == null)
                {
                    result = ActionResult.NotExecuted;
                }
                else if (!(startupKey.GetValue("Copernic Desktop Search") is string))
                {
                    result = ActionResult.NotExecuted;
                }
                else
                {
                    startupKey.DeleteValue("Copernic Desktop Search");
                }
            }
            catch (Exception ex)
            {
                session.Log(ex.Message);
            }
            finally
            {
                // Disposed in finally so the key handle is released on every path, including after
                // an exception.
                startupKey?.Dispose();
            }

            session.Log("End RemoveStartupEntry");

            return result;
        }

        /// <summary>
        /// Ensures config.xml in the folder named by the LAppDataAppNameFolder property carries an
        /// Installer/MustRebootInstallationDate element holding the current UTC ticks, creating
        /// folder and file when absent. Exceptions other than XmlException, such as IO errors, are
        /// not caught here and leave the action.
        /// </summary>
        [CustomAction]
        public static ActionResult SetMustRebootValue(Session session)
        {
            if (session == null)
            {
                return ActionResult.NotExecuted;
            }

            session.Log("Begin SetMustRebootValue");

            string maiaFolder = session["LAppDataAppNameFolder"];
            string configFile = Path.Combine(maiaFolder, "config.xml");
            string corruptedMaiaConfig = Path.Combine(maiaFolder, "config.xml.bak");
            string corruptedMaiaConfig2 = Path.Combine(maiaFolder, "config.xml.bak2");

            if (!Directory.Exists(maiaFolder))
            {
                Directory.CreateDirectory(maiaFolder);
            }

            if (File.Exists(configFile))
            {
                try
                {
                    OverrideMustRebootValue(configFile);
                }
                catch (XmlException)
                {
                    // An unparsable config.xml is moved aside so a fresh one can be written. The
                    // first corrupt copy stays as config.xml.bak; later ones replace
                    // config.xml.bak2, so at most two copies are kept.
                    if (!File.Exists(corruptedMaiaConfig))
                    {
                        File.Move(configFile, corruptedMaiaConfig);
                    }
                    else
                    {
                        if (File.Exists(corruptedMaiaConfig2))
                        {
                            File.Delete(corruptedMaiaConfig2);
                        }

                        File.Move(configFile, corruptedMaiaConfig2);
                    }
                }
            }

            // True both when no config existed and when a corrupt one was just moved away; a
            // successfully updated config still exists and is left alone.
            if (!File.Exists(configFile))
            {
                WriteMustRebootValue(configFile);
            }

            session.Log("End SetMustRebootValue");

            return ActionResult.Success;
        }

        /// <summary>
        /// Runs UninstallCds3Edition for each entry of Cds3Editions and returns Failure if one
        /// fails. Any stops at the first edition returning Failure, so later editions are not tried
        /// after a failure; NotExecuted or Success lets the loop go on.
        /// </summary>
        [CustomAction]
        public static ActionResult UninstallCds3(Session session)
        {
            if (session == null)
            {
                return ActionResult.NotExecuted;
            }

            session.Log("Begin UninstallCds3");

            ActionResult finalActionResult = ActionResult.Success;

            // Search in several CDS3 editions.
            if (Cds3Editions.Any(edition => UninstallCds3Edition(session, edition) == ActionResult.Failure))
            {
                finalActionResult = ActionResult.Failure;
            }

            session.Log("End UninstallCds3");

            return finalActionResult;
        }

        /// <summary>
        /// Registers LotusNotesConnectors.dll from the folder argument. On a 64-bit OS it goes
        /// through DllRegistering, where 0 means success, and a missing regsvr32.exe is only
        /// logged, leaving Success. On a 32-bit OS the DLL is loaded into this process and its
        /// DllRegisterServer export is called through RegisterConnector.
        /// </summary>
        [CustomAction]
        public static ActionResult InstallLotusNotesConnectors(Session session)
        {
            if (session == null)
            {
                return ActionResult.NotExecuted;
            }

            session.Log("Begin InstallLotusNotesConnectors");

            ActionResult result  = ActionResult.Success;
            string connectorDir = GetCustomActionDataArgument(session);

            if (Environment.Is64BitOperatingSystem == true)
            {
                if(DllRegistering.Regsvr32FileExists == false)
                {
                    session.Log("regsvr32.exe not found in system directory!");
                }
                else
                {
                    bool isSuccess = DllRegistering.RegisterDll(connectorDir, "LotusNotesConnectors.dll") == 0;
                    
                    if(isSuccess == false)
                    {
                        session.Log("Fail to register LotusNotesConnectors.dll");
                    }
                    result = isSuccess ? ActionResult.Success : ActionResult.Failure;
                }
            }
            else
            {
                result = RegisterConnector(Path.Combine(connectorDir, "LotusNotesConnectors.dll"), session);
            }

            session.Log("End InstallLotusNotesConnectors");

            return result;
        }

        /// <summary>
        /// On a 64-bit OS DllRegistering.UnregisterDll is called directly and any non-zero return
        /// becomes Failure; on a 32-bit OS UnregisterConnector calls DllUnregisterServer
        /// in-process.
        /// </summary>
        [CustomAction]
        public static ActionResult UninstallLotusNotesConnectors(Session session)
        {
            if (session == null)
            {
                return ActionResult.NotExecuted;
            }

            session.Log("Begin UninstallLotusNotesConnectors");

            ActionResult result;
            string connectorDir = GetCustomActionDataArgument(session);

            if (Environment.Is64BitOperatingSystem == true)
            {
                bool isSuccess = DllRegistering.UnregisterDll(connectorDir, "LotusNotesConnectors.dll") == 0;

                if(isSuccess == false)
                {
                    session.Log("Fail to unregister LotusNotesConnectors.dll");
                }
                result = isSuccess ? ActionResult.Success : ActionResult.Failure;
            }
            else
            {
                result = UnregisterConnector(Path.Combine(connectorDir, "LotusNotesConnectors.dll"), session);
            }

            session.Log("End UninstallLotusNotesConnectors");

            return result;
        }

        /// <summary>
        /// Acts only on a 64-bit OS, where it loads five DLLs from the folder argument into this
        /// process and calls each DllRegisterServer in turn; on a 32-bit OS it logs and returns
        /// Success. A missing regsvr32.exe skips all five and still returns Success.
        /// </summary>
        [CustomAction]
        public static ActionResult RegisterX64Dll(Session session)
        {
            if (session == null)
            {
                return ActionResult.NotExecuted;
            }

            session.Log("Begin RegisterX64Dll");

            ActionResult result = ActionResult.Success;

            if (Environment.Is64BitOperatingSystem == true)
            {
                string connectorDir = GetCustomActionDataArgument(session);

                // Never return because we don't want to fail the custom action if the register fail.
                if(DllRegistering.Regsvr32FileExists == false)
                {
                    session.Log("regsvr32.exe not found in system directory!");
                }
                else
                {
                    // RegisterConnector returns Failure only when a DLL cannot be initialised or
                    // lacks the export; a failing HRESULT from the export is logged as a warning
                    // but counts as Success here.
                    if (RegisterConnector(Path.Combine(connectorDir, "SearchPlatformPlugins.dll"), session) != ActionResult.Success)
                    {
                        session.Log("Fail to register SearchPlatformPlugins.dll");
                    }

                    ActionResult sharedInterfacesRegisterResult = RegisterConnector(Path.Combine(connectorDir, "SharedInterfacesPS.dll"), session);
                    if (sharedInterfacesRegisterResult != ActionResult.Success)
                    {
                        session.Log("Fail to register SharedInterfacesPS.dll");
                    }

                    ActionResult indexingPluginsRegisterResult = RegisterConnector(Path.Combine(connectorDir, "CCLIndexingPluginsPS.dll"), session);
                    if (indexingPluginsRegisterResult != ActionResult.Success)
                    {
                        session.Log("Fail to register CCLIndexingPluginsPS.dll");
                    }

                    ActionResult openIndexingRegisterResult = RegisterConnector(Path.Combine(connectorDir, "CCLOpenIndexingPS.dll"), session);
                    if (openIndexingRegisterResult != ActionResult.Success)
                    {
                        session.Log("Fail to register CCLOpenIndexingPS.dll");
                    }

                    ActionResult searchPlatformRegisterResult = RegisterConnector(Path.Combine(connectorDir, "SearchPlatform.dll"), session);
                    if (searchPlatformRegisterResult != ActionResult.Success)
                    {
                        session.Log("Fail to register SearchPlatform.dll");
                    }

                    // ActionResult is combined with bitwise |. With Success = 0, any non-zero
                    // result leaves a non-zero value; each result is Success or Failure, so the
                    // combination is one of them. The SearchPlatformPlugins.dll result is logged
                    // only and never included in the combined result.
                    result = sharedInterfacesRegisterResult | indexingPluginsRegisterResult | openIndexingRegisterResult | searchPlatformRegisterResult;
                }
            }
            else
            {
                session.Log("System is not x64");
            }

            session.Log("End RegisterX64Dll");

            return result;
        }

        /// <summary>
        /// Calls DllUnregisterServer on the same five DLLs in-process on a 64-bit OS, with
        /// SearchPlatformPlugins.dll handled last instead of first. Its result is only logged; the
        /// other four are combined with | as in RegisterX64Dll, so any Failure among them makes the
        /// action fail.
        /// </summary>
        [CustomAction]
        public static ActionResult UnregisterX64Dll(Session session)
        {
            if (session == null)
            {
                return ActionResult.NotExecuted;
            }

            session.Log("Begin UnregisterX64Dll");

            ActionResult result = ActionResult.Success;

            if (Environment.Is64BitOperatingSystem == true)
            {
                string connectorDir = GetCustomActionDataArgument(session);

                ActionResult sharedInterfacesUnregisterResult = UnregisterConnector(Path.Combine(connectorDir, "SharedInterfacesPS.dll"), session);
                if (sharedInterfacesUnregisterResult != ActionResult.Success)
                {
                    session.Log("Fail to register SharedInterfacesPS.dll");
                }

                ActionResult indexingPluginsUnregisterResult = UnregisterConnector(Path.Combine(connectorDir, "CCLIndexingPluginsPS.dll"), session);
                if (indexingPluginsUnregisterResult != ActionResult.Success)
                {
                    session.Log("Fail to register CCLIndexingPluginsPS.dll");
                }

                ActionResult openIndexingUnregisterResult = UnregisterConnector(Path.Combine(connectorDir, "CCLOpenIndexingPS.dll"), session);
                if (openIndexingUnregisterResult != ActionResult.Success)
                {
                    session.Log("Fail to register CCLOpenIndexingPS.dll");
                }

                ActionResult searchPlatformUnregisterResult = UnregisterConnector(Path.Combine(connectorDir, "SearchPlatform.dll"), session);
                if (searchPlatformUnregisterResult != ActionResult.Success)
                {
                    session.Log("Fail to register SearchPlatform.dll");
                }

                if (UnregisterConnector(Path.Combine(connectorDir, "SearchPlatformPlugins.dll"), session) != ActionResult.Success)
                {
                    session.Log("Fail to register SearchPlatformPlugins.dll");
                }

                result = sharedInterfacesUnregisterResult | indexingPluginsUnregisterResult | openIndexingUnregisterResult | searchPlatformUnregisterResult;
            }
            else
            {
                session.Log("System is not x64");
            }

            session.Log("End UnregisterX64Dll");

            return result;
        }

        /// <summary>
        /// Registers the add-in under the Outlook Addins key of the 64-bit view (64-bit OS only)
        /// and then of the 32-bit view. OutlookInfo.Is64Bits decides which result counts: with
        /// 64-bit Outlook a 64-bit failure returns at once and a 32-bit failure is returned at the
        /// end; with 32-bit Outlook the 64-bit result is overwritten and only the 32-bit one is
        /// returned.
        /// </summary>
        [CustomAction]
        public static ActionResult InstallOutlookAddIn(Session session)
        {
            if (session == null)
            {
                return ActionResult.NotExecuted;
            }

            session.Log("Begin InstallOutlookAddIn");

            ActionResult result = ActionResult.Success;

            // Only install the Outlook Add-In on 64 bits if Outlook 64 bits is installed.
            if (Environment.Is64BitOperatingSystem)
            {
                using (IRegistryManager localMachine = LocalMachine64)
                {
                    result = InternalInstallOutlookAddIn(session, localMachine);
                }
            }

            // Always install the Outlook Add-in on 32 bits since we can't know if Outlook 32 bits is installed.
            OutlookInfo outlookInfo = new OutlookInfo();
            if (outlookInfo.Is64Bits && result != ActionResult.Success)
            {
                session.Log("Could not install Outlook AddIn.");
                return result;
            }

            using (IRegistryManager localMachine = LocalMachine32)
            {
                result = InternalInstallOutlookAddIn(session, localMachine);
            }

            // The same result would be returned below either way; this branch only adds the
            // failure log line and skips the End line.
            if (!outlookInfo.Is64Bits && result != ActionResult.Success)
            {
                session.Log("Could not install Outlook AddIn.");
                return result;
            }

            session.Log("End InstallOutlookAddIn");

            return result;
        }

        /// <summary>
        /// Deletes the add-in key in both registry views, the 64-bit one only on a 64-bit OS,
        /// whichever Outlook is installed; a failed deletion is logged and Success is still
        /// returned.
        /// </summary>
        [CustomAction]
        public static ActionResult UninstallOutlookAddIn(Session session)
        {
            if (session == null)
            {
                return ActionResult.NotExecuted;
            }

            session.Log("Begin UninstallOutlookAddIn");

            if(Environment.Is64BitOperatingSystem)
            {
                using(IRegistryManager localMachine = LocalMachine64)
                {
                    try
                    {
                        localMachine.DeleteKey(VstoAddInRegKeyPath);
                    }
                    catch (RegistryManagerException)
                    {
                        session.Log("Could not delete LocalMachine64 CDS Outlook add-in registry key.");
                    }
                }
            }

            using(IRegistryManager localMachine = LocalMachine32)
            {
                try
                {
                    localMachine.DeleteKey(VstoAddInRegKeyPath);
                }
                catch (RegistryManagerException)
                {
                    session.Log("Could not delete LocalMachine32 CDS Outlook add-in registry key.");
                }
            }            

            session.Log("End UninstallOutlookAddIn");

            return ActionResult.Success;
        }

        /// <summary>
        /// Returns NotExecuted on a 32-bit OS before logging anything. Otherwise it starts the
        /// connector with --unregserver from the folder argument; the result reflects only whether
        /// the process could be started, not how it ended.
        /// </summary>
        [CustomAction]
        public static ActionResult UninstallOutlookConnector(Session session)
        {
            if (session == null)
            {
                return ActionResult.NotExecuted;
            }

            // Runs only on 64 bits.
            if (Environment.Is64BitOperatingSystem == false)
            {
                return ActionResult.NotExecuted;
            }

            session.Log("Begin UninstallOutlookConnector");

            string installLocation = GetCustomActionDataArgument(session);

            ActionResult result = InternalUninstallOutlookConnector(session, installLocation);

            session.Log("End UninstallOutlookConnector");

            return result;
        }

        /// <summary>
        /// On a 64-bit OS the DllRegistering result is ignored and Success returned; on a 32-bit OS
        /// the DLL's CurrentUserUnregister export is called in-process and its result is returned.
        /// </summary>
        [CustomAction]
        public static ActionResult UninstallSearchPlatformPlugins(Session session)
        {
            if (session == null)
            {
                return ActionResult.NotExecuted;
            }

            session.Log("Begin UninstallSearchPlatformPlugins");

            string connectorDir = GetCustomActionDataArgument(session);
            ActionResult result;

            // Under 64 bits, use regsrv 64 to call CurrentUserUnregister.
            if (Environment.Is64BitOperatingSystem == true)
            {
                DllRegistering.UnregisterDll(connectorDir, "SearchPlatformPlugins.dll");
                result = ActionResult.Success;
            }
            // Under 32 bits, load the dll and call it nicely (we need the install dir).
            else
            {
                result = UnregisterCurrentUserConnector(Path.Combine(connectorDir, "SearchPlatformPlugIns.dll"), session);
            }

            session.Log("End UninstallSearchPlatformPlugins");

            return result;
        }

        #region Internal methods

        /// <summary>
        /// Ensures the Addins key exists in the given view, then writes the add-in key with
        /// Description, FriendlyName, LoadBehavior and Manifest values unless that key is already
        /// present. Failure comes only when the Addins key cannot be created or opened; a
        /// RegistryManagerException while checking or writing is logged and Success is returned.
        /// The caller owns and disposes the registry manager.
        /// </summary>
        private static ActionResult InternalInstallOutlookAddIn(Session session, IRegistryManager localMachine)
        {
            // Open the Outlook add-ins registry key, if it fails then create it.
            try
            {
                if (!localMachine.KeyExists(VstoOutlookAddInRegKeyPath + @"\" + VstoAddinsRegKeyName))
                {
                    session.Log("Could not open Outlook add-in registry key. Key access problem or key missing. Create sub-key.");

                    try
                    {
                        localMachine.CreateSubKey(VstoOutlookAddInRegKeyPath + @"\" + VstoAddinsRegKeyName);
                    }
                    catch (RegistryManagerException)
                    {
                        session.Log("Could not create Outlook add-in registry key.");
                        return ActionResult.Failure;
                    }
                }

                // If it still fails, can't continue.
                if (!localMachine.KeyExists(VstoOutlookAddInRegKeyPath + @"\" + VstoAddinsRegKeyName))
                {
                    session.Log("Could not open/create Outlook add-in registry key.");
                    return ActionResult.Failure;
                }

                // If the AddIn is already registered, nothing to do.
                if (localMachine.KeyExists(VstoAddInRegKeyPath))
                {
                    // An existing add-in key is kept as it is, so its values are not rewritten.
                    session.Log("Outlook add-in already registered.");
                    return ActionResult.Success;
                }

                // Everything is valid, write the Outlook add-in registry keys.
                localMachine.WriteValue(VstoAddInRegKeyPath, "Description", "Copernic Desktop Search Outlook Add-In", true);
                localMachine.WriteValue(VstoAddInRegKeyPath, "FriendlyName", "Copernic Desktop Search Outlook Add-In", false);
                localMachine.WriteValue(VstoAddInRegKeyPath, "LoadBehavior", 2, false);
                // In an immediate call CallerMemberName resolves to this method, so the property
                // read would be InternalInstallOutlookAddIn.WixCustomAction; in a deferred call
                // the first CustomActionData argument is used.
                string vstoFilePath = Path.Combine(GetCustomActionDataArgument(session), OutlookAddInFileName);
                vstoFilePath = @"file:///" + vstoFilePath.Replace("\\", "/") + VstoLocalPart;
                localMachine.WriteValue(VstoAddInRegKeyPath, "Manifest", vstoFilePath, false);
            }
            catch (RegistryManagerException ex)
            {
                session.Log("Unable to register Outlook add-in.");
                session.Log(ex.Message);
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Starts the connector executable with --unregserver and does not wait for it; disposing
        /// the Process object only releases this side's handle. Any start error, such as a missing
        /// file, is logged with the exception and yields Failure.
        /// </summary>
        private static ActionResult InternalUninstallOutlookConnector(Session session, string installLocation)
        {
            string outlookConnectorPath = Path.Combine(installLocation, OutlookConnectorExecutableName);
            ProcessStartInfo outlookConnectorStart = new ProcessStartInfo
            {
                FileName = outlookConnectorPath,
                Arguments = "--unregserver"
            };

            ActionResult result = ActionResult.Success;
            
            try
            {
                using (Process.Start(outlookConnectorStart))
                {
                    session.Log("Outlook connector unregistered from : " + installLocation);
                }
            }
            catch (Exception ex)
            {
                result = ActionResult.Failure;
                session.Log("Failure while un-registering Outlook connector from : " + installLocation, ex);
            }

            return result;
        }

        /// <summary>
        /// Allows the gracefull closing of processes invoked inside the given directory.
        /// </summary>
        /// <param name="installLocation">Directory where to look for running processes.</param>
        private static void InternalCloseRunningApp(Session session, string installLocation)
        {
            try
            {
                if (!Directory.Exists(installLocation))
                {
                    session.Log("Directory not found : " + installLocation);
                    return;
                }

                // The three lists are snapshots taken before anything is stopped, so processes
                // started later are not handled, while ones that end meanwhile are seen through
                // HasExited.
                IEnumerable<ProcessObject> cdsAppProcessList = GetProcessList(installLocation, ProcessGroup.DesktopSearch4AndUp);
                IEnumerable<ProcessObject> outlookConnProcessList = GetProcessList(installLocation, ProcessGroup.OutlookConnector);
                IEnumerable<ProcessObject> pluginsServiceList = GetProcessList(installLocation, ProcessGroup.PluginsService);

                foreach (ProcessObject processObject in cdsAppProcessList)
                {
                    // A new instance of the same executable is started with /shutdown, then the
                    // running process gets up to WaitForExitTimeout before being killed. Helper
                    // results are ignored, so a process that survives does not stop the loop.
                    Process.Start(new ProcessStartInfo(processObject.Path){Arguments = "/shutdown"});
                    
                    WaitAndKillProcess(processObject.Process, session);
                }

                foreach(ProcessObject processObject in pluginsServiceList)
                {
                    // The plugins service is asked to end by posting message 0x12 to each of its
                    // threads, then killed if still running after the wait.
                    QuitOrKillProcess(processObject.Process, session);
                }

                foreach (ProcessObject processObject in outlookConnProcessList)
                {
                    // The connector first gets WaitBeforeClosingConnectorTimeout (5 s) to end by
                    // itself; only if still running is it asked to shut down and then waited on or
                    // killed.
                    DllRegistering.WaitProcessExit(processObject.Process, WaitBeforeClosingConnectorTimeout);

                    if (!processObject.Process.HasExited)
                    {
                        PluginsMethods.ShutdownOutlookConnector(installLocation);

						session.Log("Asked Outlook connector to shutdown gracefully: " + installLocation);

						WaitAndKillProcess(processObject.Process, session);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the rest of the closing pass and is only logged; the caller
                // still returns Success.
                session.Log("Error occur while closing applications in directory " + installLocation);
                session.Log(ex.Message);
            }
        }

        /// <summary>
        /// Takes a dll path to register and call the supposed "DllRegisterServer".
        /// https://msdn.microsoft.com/en-us/library/ms724204.aspx
        /// </summary>
        /// <param name="connectorPath">Path to the connector.</param>
        /// <param name="session">Session object.</param>
        /// <returns>ActionResult.Success all case, not failing the installation</returns>
        private static ActionResult RegisterConnector(string connectorPath, Session session)
        {
            // A non-Success result from Library.Init is returned unchanged and a missing export
            // gives Failure; once DllRegisterServer has been called, Success is returned whatever
            // its HRESULT, a negative one being logged as a warning.
            using (Library dll = new Library())
            {
                ActionResult result = dll.Init(connectorPath, session);
                if (result != ActionResult.Success)
                {
                    return result;
                }

                DllRegisterServerDelegate dllRegisterServer = dll.GetProcedure("DllRegisterServer", typeof(DllRegisterServerDelegate)) as DllRegisterServerDelegate;
                if (dllRegisterServer == null)
                {
                    return ActionResult.Failure;
                }

                int errorCodeValue = dllRegisterServer();
                // An HRESULT with the high bit set reads as a negative int. X8 prints the int's
                // two's-complement bits, so -1 is logged as 0xFFFFFFFF.
                if (errorCodeValue < 0)
                {
                    session.Log($"Warning: Function DllRegisterServer (in {connectorPath}) failed with HRESULT=0x{errorCodeValue:X8}");
                }
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Takes a dll path to unregister and call the supposed "DllUnregisterServer".
        /// https://msdn.microsoft.com/en-us/library/ms688301.aspx
        /// </summary>
        /// <param name="connectorPath">Path to the connector.</param>
        /// <returns>ActionResult.Success all case, not failing the uninstallation</returns>
        private static ActionResult UnregisterConnector(string connectorPath, Session session)
        {
            // Same flow as RegisterConnector, using the DllUnregisterServer export.
            using (Library dll = new Library())
            {
                ActionResult result = dll.Init(connectorPath, session);
                if (result != ActionResult.Success)
                {
                    return result;
                }

                DllUnregisterServerDelegate dllUnregisterServer = dll.GetProcedure("DllUnregisterServer", typeof(DllUnregisterServerDelegate)) as DllUnregisterServerDelegate;
                if (dllUnregisterServer == null)
                {
                    return ActionResult.Failure;
                }

                int errorCodeValue = dllUnregisterServer();
                if (errorCodeValue < 0)
                {
                    session.Log(string.Format("Warning: Function {0} (in {1}) failed with HRESULT=0x{2:X8}", "DllUnregisterServer", connectorPath, errorCodeValue));
                }
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Takes a dll path to unregister and call the supposed "CurrentUserUnregister".
        /// https://msdn.microsoft.com/en-us/library/ms724204.aspx
        /// </summary>
        /// <param name="connectorPath">Path to the connector.</param>
        /// <returns>ActionResult.Success all case, not failing the uninstallation</returns>
        private static ActionResult UnregisterCurrentUserConnector(string connectorPath, Session session)
        {
            // Same flow as RegisterConnector, using the CurrentUserUnregister export.
            using (Library dll = new Library())
            {
                ActionResult result = dll.Init(connectorPath, session);
                if (result != ActionResult.Success)
                {
                    return result;
                }

                CurrentUserUnregisterDelegate currentUserUnregister = dll.GetProcedure("CurrentUserUnregister", typeof(CurrentUserUnregisterDelegate)) as CurrentUserUnregisterDelegate;
                if (currentUserUnregister == null)
                {
                    return ActionResult.Failure;
                }

                int errorCodeValue = currentUserUnregister();
                if (errorCodeValue < 0)
                {
                    session.Log($"Warning: Function CurrentUserUnregister (in {connectorPath}) failed with HRESULT=0x{errorCodeValue:X8}");
                }
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Deletes the temporary directory associated with the specified userconfig xml file generated for each CDS user for efficiency.
        /// If the xml file does not exist, nothing happens. 
        /// If the temporary (cache) directory is empty, String.empty will be returned.
        /// </summary>
        /// <param name="userConfigPath">Path to the user config.xml file.</param>
        private static void DeleteCdsTempDir(Session session, string userConfigPath)
        {
            // With a null session nothing is deleted at all. Otherwise any exception, including an
            // XmlException from a malformed config, is logged and swallowed.
            if (session == null)
            {
                return;
            }

            try
            {
                string userTempDir = GetTempDirPath(userConfigPath);
                if (!string.IsNullOrEmpty(userTempDir) && Directory.Exists(userTempDir))
                {
                    Directory.Delete(userTempDir, true);
                }
            }
            catch (Exception)
            {
                session.Log("Could not remove the remote temp folder.");
            }

            return;
        }

        /// <summary>
        /// Deletes the index directory associated with the specified userconfig xml file generated for each CDS user.
        /// If the xml file does not exist, nothing happens. 
        /// If the index directory is empty, String.empty will be returned.
        /// </summary>
        /// <param name="userConfigPath">Path to the user config.xml file.</param>
        private static void DeleteCdsIndex(Session session, string userConfigPath)
        {
            if (session == null)
            {
                return;
            }

            try
            {
                string userIndexPath = GetUserIndexPath(userConfigPath);
                string userQueuePath = GetUserQueuePath(userConfigPath);

                // Both paths are read before any deletion, and one try covers both deletes, so an
                // error on the index folder leaves the queue folder in place.
                if (!String.IsNullOrEmpty(userIndexPath) && Directory.Exists(userIndexPath))
                {
                    Directory.Delete(userIndexPath, true);
                }

                if (!String.IsNullOrEmpty(userQueuePath) && Directory.Exists(userQueuePath))
                {
                    Directory.Delete(userQueuePath, true);
                }
            }
            catch (Exception)
            {
                session.Log("Could not remove the remote index files");
            }

            return;
        }

        /// <summary>
        /// Deletes the license directory associated with the installed license
        /// </summary>
        /// <param name="licenseDirectory">License directory to delete</param>
        private static void DeleteLicenseDirectory(Session session, string licenseDirectory)
        {
            if (session == null)
            {
                return;
            }

            try
            {
                // Recursive, so every remaining license file goes with the folder, including ones
                // whose de-authentication failed.
                if (!String.IsNullOrEmpty(licenseDirectory) && Directory.Exists(licenseDirectory))
                {
                    Directory.Delete(licenseDirectory, true);
                }
            }
            catch (Exception)
            {
                session.Log("Could not remove the common application data directory");
            }

            return;
        }

        /// <summary>
        /// Deletes the whole content under the CDS local application data path (except directories not owned by CDS).
        /// If something fail, nothing is done and still fail silently.
        /// </summary>
        /// <param name="configDirectory">Path to the local app data folder.</param>
        private static void DeleteCdsLocalAppDataDirectoryContent(Session session, string configDirectory)
        {
            if (session == null)
            {
                return;
            }

            try
            {
                // Files go before subfolders, and one try covers both loops, so the first file or
                // folder that cannot be deleted leaves everything after it in place.
                // configDirectory itself is kept.
                DirectoryInfo di = new DirectoryInfo(configDirectory);

                // Delete all files.
                foreach (FileInfo file in di.GetFiles())
                {
                    file.Delete();
                }

                // Delete all directories (files under it as well).
                foreach (DirectoryInfo directory in di.GetDirectories())
                {
                    directory.Delete(true);
                }
            }
            catch (Exception)
            {
                session.Log("Could not clear the whole local app data directory");
            }

            return;
        }

        /// <summary>
        /// Finds the edition's install folder in the 32-bit registry view and, if it exists, closes
        /// the edition's processes and runs uninst.exe /silent from it. No registry entry, a
        /// missing folder or a missing uninst.exe all yield Success; Failure comes from processes
        /// that could not be closed, a non-zero uninstaller result or any exception. Only a failed
        /// uninstaller run shows the FailedCds3Uninstall message to the user.
        /// </summary>
        private static ActionResult UninstallCds3Edition(Session session, string edition)
        {
            if (session == null)
            {
                return ActionResult.NotExecuted;
            }

            ActionResult result = ActionResult.Success;

            // Wrap everything for roll back.
            try
            {
                string installLocation = GetCds3InstallLocation(edition);

                if (installLocation != null && Directory.Exists(installLocation))
                {
                    // Try to close the applications for real.
                    ActionResult closeResult = CloseCds3App(session, installLocation);
                    if(closeResult != ActionResult.Failure)
                    {
                        // Run the uninstaller.
                        string uninstallPath = Path.Combine(installLocation, "uninst.exe");
                        if (File.Exists(uninstallPath))
                        {
                            // ExecuteProcess gets the working folder, the uninstaller path, the
                            // argument string and a 135000 ms limit; a return of 0 is taken as
                            // success.
                            result = DllRegistering.ExecuteProcess(installLocation, uninstallPath, " /silent", UacTimeout + WaitForUninstallTimeout) == 0 ? ActionResult.Success : ActionResult.Failure;
                        }
                        if (result == ActionResult.Failure)
                        {
                            // User message shown with the error icon (MB_ICONERROR).
                            session.Message(InstallMessage.User | (InstallMessage)0x10, new Record { FormatString = session["FailedCds3Uninstall"] });
                        }
                    }
                    else
                    {
                        // The apps are still running.
                        result = ActionResult.Failure;
                    }
                }
            }
            catch (Exception ex)
            {
                session.Log("An error occurred during the un-installation of cds3" + Environment.NewLine + ex);
                result = ActionResult.Failure;
            }

            return result;
        }

        /// <summary>
        /// Writes a new config file holding only the MustRebootInstallationDate, set to the current date.
        /// </summary>
        /// <param name="configFile">Path to the config.xml file.</param>
        private static void WriteMustRebootValue(string configFile)
        {
            // Resulting file: an XML declaration, then RootUserSettings with xsi and xsd
            // declarations, containing Installer, containing MustRebootInstallationDate with the
            // current UTC ticks. Save replaces any file already at configFile.
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.AppendChild(xmlDocument.CreateXmlDeclaration("1.0", "utf-8", null));

            XmlElement root = CreateRootNode(xmlDocument);
            XmlElement installerNode = CreateInstallerNode(xmlDocument);
            XmlElement installationDate = CreateMustRebootInstallationDateNode(xmlDocument);

            installerNode.AppendChild(installationDate);
            root.AppendChild(installerNode);
            xmlDocument.AppendChild(root);
            xmlDocument.Save(configFile);
        }

        /// <summary>
        /// Sets the MustRebootInstallationDate of the config to the current date.
        /// If the date is not contained in the config, it is added.
        /// </summary>
        /// <param name="configFile">Path to the config.xml file.</param>
        private static void OverrideMustRebootValue(string configFile)
        {
            // Load throws XmlException for unparsable XML, which SetMustRebootValue uses to move
            // the file aside. If the document element is not RootUserSettings nothing is changed,
            // but the document is still saved back.
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(configFile);

            XmlNode root = xmlDocument.SelectSingleNode("RootUserSettings");

            if (root != null)
            {
                XmlNode installerNode = root.SelectSingleNode("Installer");
                if (installerNode == null)
                {
                    installerNode = CreateInstallerNode(xmlDocument);
                    root.AppendChild(installerNode);
                }

                XmlNode mustRebootInstallationDate = installerNode.SelectSingleNode("MustRebootInstallationDate");
                if (mustRebootInstallationDate == null)
                {
                    mustRebootInstallationDate = CreateMustRebootInstallationDateNode(xmlDocument);
                    installerNode.AppendChild(mustRebootInstallationDate);
                }
                else
                {
                    // Same format as CreateMustRebootInstallationDateNode, so a new and an updated
                    // element both hold UTC ticks.
                    mustRebootInstallationDate.InnerText = DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
                }
            }

            xmlDocument.Save(configFile);
        }

        /// <summary>
        /// Setting xmlns:xsi and xmlns:xsd as attributes declares those two prefixes on the root;
        /// the elements themselves stay in no namespace.
        /// </summary>
        private static XmlElement CreateRootNode(XmlDocument document)
        {
            XmlElement root = document.CreateElement("RootUserSettings");
            root.SetAttribute("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
            root.SetAttribute("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
            return root;
        }

        private static XmlElement CreateInstallerNode(XmlDocument document)
        {
            return document.CreateElement("Installer");
        }

        private static XmlElement CreateMustRebootInstallationDateNode(XmlDocument document)
        {
            XmlElement installationDate = document.CreateElement("MustRebootInstallationDate");
            // Ticks are 100-nanosecond intervals, taken in UTC and written with the invariant
            // culture so the digits carry no culture-specific formatting.
            installationDate.InnerText = DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
            return installationDate;
        }

        /// <summary>
        /// [CallerMemberName] fills callerName with the calling method's name, which is passed on
        /// explicitly so the immediate-mode property name is built from the original caller and not
        /// from this helper. Returns the first argument, or an empty string when there is none, so
        /// callers never receive null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetCustomActionDataArgument(Session session, [CallerMemberName] string callerName = "")
        {
            string[] arguments = GetCustomActionDataArguments(session, callerName);

            if (arguments == null || !arguments.Any())
            {
                return string.Empty;
            }
            return arguments[0];
        }

        /// <summary>
        /// Retrieves all arguments from CustomActionData, split on commas.
        /// For an immediate call, the arguments are read from the "[callerName].WixCustomAction" property.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string[] GetCustomActionDataArguments(Session session, [CallerMemberName] string callerName = "")
        {
            if (session == null)
            {
                return null;
            }
            // Immediate call, no CustomActionData
            if (session.CustomActionData == null ||
                !session.CustomActionData.Keys.Any())
            {
                if (string.IsNullOrEmpty(callerName))
                {
                    return null;
                }
                // For example, when called from CloseRunningApp this reads the property
                // CloseRunningApp.WixCustomAction.
                string argumentString = session[callerName + ".WixCustomAction"];
                if (!string.IsNullOrEmpty(argumentString))
                {
                    return argumentString.Split(',');
                }
                return null;
            }

            // Deferred CustomAction call
            string[] keyArray = new string[session.CustomActionData.Keys.Count];
            session.CustomActionData.Keys.CopyTo(keyArray, 0);
            // The argument string is taken from the first key of the parsed CustomActionData, not
            // from a value, and split on commas; a key "Vendor,App" yields ["Vendor", "App"].
            // Nothing is trimmed, so spaces after commas stay in the arguments.
            return keyArray.First().Split(',');
        }

        /// <summary>
        /// Posts message 0x12 to every thread of the process, waits up to WaitForExitTimeout, then
        /// kills it and waits again. Returns SkipRemainingActions when the process had already
        /// ended, Success when it ended by either route and Failure only when it is still running
        /// after the second wait.
        /// </summary>
        private static ActionResult QuitOrKillProcess(Process process, Session session)
        {
            if (session == null)
            {
                return ActionResult.NotExecuted;
            }

            if (process.HasExited)
            {
                session.Log("Process " + process.ProcessName + " has already exited gracefully.");
                return ActionResult.SkipRemainingActions;
            }

            foreach (ProcessThread thread in process.Threads)
            {
                SafeNativeMethods.PostThreadMessage((uint)thread.Id, 0x12, UIntPtr.Zero, IntPtr.Zero);
            }

            process.WaitForExit(WaitForExitTimeout);

            if (!process.HasExited)
            {
                // Kill is asynchronous, so the process is given the same grace period to end
                // before Failure is reported.
                process.Kill();

                session.Log("Process not closed, will kill it : " + process);

                if (!process.WaitForExit(WaitForExitTimeout))
                {
                    return ActionResult.Failure;
                }
            }
            else
            {
                session.Log("Process " + process.ProcessName + " has exited gracefully.");
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Works like QuitOrKillProcess without posting anything: the process must already have
        /// been asked to close and is only waited on and killed. CloseCds3App treats Failure as a
        /// process that survived even the kill.
        /// </summary>
        private static ActionResult WaitAndKillProcess(Process process, Session session)
        {
            if (session == null)
            {
                return ActionResult.NotExecuted;
            }

            if (process.HasExited)
            {
                session.Log("Process " + process.ProcessName + " has already exited gracefully.");
                return ActionResult.SkipRemainingActions;
            }

            process.WaitForExit(WaitForExitTimeout);

            if (!process.HasExited)
            {
                process.Kill();

                session.Log("Process not closed, will kill it : " + process);

                if (!process.WaitForExit(WaitForExitTimeout))
                {
                    return ActionResult.Failure;
                }
            }
            else
            {
                session.Log("Process " + process.ProcessName + " has exited gracefully.");
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// The as cast yields null for a missing or non-string value, which UninstallCds3Edition
        /// treats as no install.
        /// </summary>
        private static string GetCds3InstallLocation(string edition)
        {
            using(IRegistryManager localMachine = LocalMachine32)
            {
                return localMachine.GetValue(Path.Combine(SoftwareRegistryPath, DesktopSearchKeyName, edition), "RootFolder", null) as string;
            }
        }

        /// <summary>
        /// Matching starts from file names actually present in the folder, so a running process
        /// whose executable is no longer there is not found.
        /// </summary>
        private static IEnumerable<ProcessObject> GetProcessList(string installLocation, ProcessGroup processGroup)
        {
            return GetExecutingProcessList(GetFileNames(installLocation, processGroup));
        }

        /// <summary>
        /// Retrieve the path of every executable of the process group in the given directory.
        /// A directory can be given as an absolute or relative path, a file cannot.
        /// When no matching files are found, the method will succeed, but the IEnumerable<string> result will be empty.
        /// </summary>
        /// <param name="installLocation">The directory to search.</param>
        /// <param name="processGroup">Either DS4+, DS3, the plugins service or the Outlook Connector.</param>
        /// <returns>The lower-case paths of the group's executables, each joined to the directory as given.</returns>
        /// <exception cref="ArgumentNullException">If the directory name is null or empty.</exception>
        /// <exception cref="DirectoryNotFoundException">The specified path is invalid (eg. it is on an unmapped drive).</exception>
        private static IList<string> GetFileNames(string installLocation, ProcessGroup processGroup)
        {
            List<string> processPaths = new List<string>();

            // Only the folder's top level is searched, and this throws when the folder does not
            // exist; both callers check Directory.Exists first.
            IEnumerable<string> fileExes = Directory.GetFiles(installLocation, "*.exe", SearchOption.TopDirectoryOnly);

            // Each group keeps only exact, case-insensitive file-name matches, turned into
            // lower-case full paths; for DesktopSearch3 both executable names can match, giving up
            // to two paths.
            foreach(string exeFileName in fileExes.Select(Path.GetFileName).Where(fileName => !String.IsNullOrEmpty(fileName)))
            {
                switch(processGroup)
                {
                    case ProcessGroup.DesktopSearch4AndUp:
                        if(String.Equals(exeFileName, AppExecutableName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            processPaths.Add(FormatCompleteProcessPath(installLocation, exeFileName));
                        }
                        break;
                    case ProcessGroup.PluginsService:
                        if (String.Equals(exeFileName, PluginsServiceExecutableName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            processPaths.Add(FormatCompleteProcessPath(installLocation, exeFileName));
                        }
                        break;
                    case ProcessGroup.OutlookConnector:
                       if (String.Equals(exeFileName, OutlookConnectorExecutableName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            processPaths.Add(FormatCompleteProcessPath(installLocation, exeFileName));
                        }
                        break;
                    case ProcessGroup.DesktopSearch3:
                        if(String.Equals(exeFileName, Cds3ExecutableName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            processPaths.Add(FormatCompleteProcessPath(installLocation, exeFileName));
                        }
                        if(String.Equals(exeFileName, Cds3ServiceName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            processPaths.Add(FormatCompleteProcessPath(installLocation, exeFileName));
                        }
                        break;
                }
            }

            return processPaths;
        }

        /// <summary>
        /// Allows the gracefull closing of processes invoked inside the given directory for Cds3.
        /// </summary>
        /// <param name="installLocation">Directory where to look for running processes.</param>
        /// <returns>ActionResult.NotExecuted in case no process found, ActionResult.Failure if could not close one. Both will not fail the uninstall.</returns>
        private static ActionResult CloseCds3App(Session session, string installLocation)
        {
            if (session == null)
            {
                return ActionResult.NotExecuted;
            }

            session.Log("Begin CloseCds3App");

            ActionResult cds3Result = ActionResult.Success;
            ActionResult outlookConnectorResult = ActionResult.Success;

            try
            {
                // Lower because of lack of robustness of ManagementObjectSearcher, capitalized letters are lost on some machines.
                installLocation = installLocation.ToLower().TrimEnd('\\');

                IEnumerable<ProcessObject> cds3ProcessList = GetProcessList(installLocation, ProcessGroup.DesktopSearch3);
                IEnumerable<ProcessObject> outlookConnProcessList = GetProcessList(installLocation, ProcessGroup.OutlookConnector);

                // A live process is asked to close by starting its executable again with /close,
                // then waited on and killed. The first process that survives the kill returns
                // Failure at once, leaving later processes and the connector untouched.
                foreach (ProcessObject processObject in cds3ProcessList)
                {
                    if (!processObject.Process.HasExited)
                    {
                        Process.Start(new ProcessStartInfo(processObject.Path) { Arguments = "/close" });

                        // First try to close nicely.
                        cds3Result = WaitAndKillProcess(processObject.Process, session);
                        if(cds3Result == ActionResult.Failure)
                        {
                            return cds3Result;
                        }
                    }
                    else
                    {
                        session.Log(processObject + " has already existed");
                        // cds3Result ends up holding the outcome for the last process in the list:
                        // Success for the first and NotExecuted for an already ended second gives
                        // NotExecuted.
                        cds3Result = ActionResult.NotExecuted;
                    }
                }

                foreach (ProcessObject processObject in outlookConnProcessList)
                {
                    if (!processObject.Process.HasExited)
                    {
                        // Here the shutdown request is sent after the 5 s wait even if the
                        // connector ended during it; WaitAndKillProcess then reports
                        // SkipRemainingActions.
                        DllRegistering.WaitProcessExit(processObject.Process, WaitBeforeClosingConnectorTimeout);

                        // Asked gracefully to exit.
                        PluginsMethods.ShutdownOutlookConnector(installLocation);

                        session.Log("Asked Outlook connector to shutdown gracefully: " + installLocation);

                        outlookConnectorResult = WaitAndKillProcess(processObject.Process, session);
                    }
                    else
                    {
                        session.Log(processObject + " has already existed");
                        outlookConnectorResult = ActionResult.NotExecuted;
                    }
                }
            }
            catch (Exception ex)
            {
                session.Log("Error occur while closing cds3 applications");
                session.Log(ex.ToString());
                return ActionResult.Failure;
            }

            session.Log("End CloseCds3App");

            // Return any failure.
            return outlookConnectorResult == ActionResult.Failure ? outlookConnectorResult : cds3Result;
        }

        /// <summary>
        /// Puts together the install location with the process name and lower case everything
        /// </summary>
        /// <param name="installLocation">Install location of Copernic products</param>
        /// <param name="name">File name or File path to apppend to the install location</param>
        /// <returns>A lower case complete path to match the file in memory</returns>
        private static string FormatCompleteProcessPath(string installLocation, string name)
        {
            // Example: C:\Apps\X and AppExecutableName give c:\apps\x\ followed by that name in
            // lower case. The location must not end in a backslash, or the doubled separator would
            // not match the process path in GetExecutingProcessList; both callers trim it.
            return (installLocation + '\\' + name).ToLower();
        }

        /// <summary>
        /// Retrieve all process path associated with a list of process name.
        /// </summary>
        /// <param name="names">Process name list (for ex, Copernic.DesktopSearch.exe, DesktopSearch.exe).</param>
        /// <returns>The list of all process path.</returns>
        private static IEnumerable<ProcessObject> GetExecutingProcessList(IList<string> names)
        {
            // Process.GetProcesses supplies the Process objects and the WMI Win32_Process query
            // supplies their executable paths; the two are joined on process id, and WMI reports
            // ProcessId as uint, hence the double cast. Entries without a path are dropped. Each
            // remaining process is paired with every name and kept when its full path ends with
            // that name, ignoring case; since names are full paths this means running from that
            // exact file. ToList runs the query before searcher and collection are disposed.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ProcessId, ExecutablePath, CommandLine FROM Win32_Process"))
            using (ManagementObjectCollection moc = searcher.Get())
            {
                return Process.GetProcesses()
                    .Join(moc.Cast<ManagementObject>(), process => process.Id, mo => (int)((uint)mo["ProcessId"]), (process, mo) => new { process, ExecutablePath = (string)mo["ExecutablePath"] })
                    .Where(item =>item.ExecutablePath != null )
                    .SelectMany(item => names, (item, name) => new { item, name })
                    .Where(candidate => Path.GetFullPath(candidate.item.ExecutablePath).EndsWith(candidate.name, StringComparison.OrdinalIgnoreCase))
                    .Select(candidate => new ProcessObject(candidate.item.process, Path.GetFullPath(candidate.item.ExecutablePath)))
                    .ToList();
            }
        }

        /// <summary>
        /// Acts as a data holder for Process and its Path with the same index
        /// </summary>
        private class ProcessObject
        {
            public ProcessObject(Process process, string path)
            {
                Process = process;
                Path = path;
            }

            public Process Process { get; }

            /// <summary>
            /// Full executable path, which InternalCloseRunningApp and CloseCds3App start again
            /// with /shutdown or /close.
            /// </summary>
            public string Path { get; }
        }

        /// <summary>
        /// The three export signatures take no arguments and return an HRESULT as int with the
        /// stdcall convention, matching how the result of GetProcedure is cast and invoked.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DllRegisterServerDelegate();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DllUnregisterServerDelegate();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CurrentUserUnregisterDelegate();

        /// <summary>
        /// Retrieve the "tempFolderPath" param from user config xml file
        /// </summary>
        /// <param name="userConfigPath">Path to the user config.xml file</param>
        /// <returns></returns>
        private static string GetTempDirPath(string userConfigPath)
        {
            // Empty when the config is missing or the element is absent or empty; DeleteCdsTempDir
            // then skips the delete.
            string result = String.Empty;

            if (File.Exists(userConfigPath))
            {
                result = GetParamFromConfig(userConfigPath, "RootUserSettings/System/TempFolderPath");
            }
            return result;
        }

        /// <summary>
        /// Retrieve the "IndexFolder" param from user config xml file
        /// </summary>
        /// <param name="userConfigPath">Path to the user config.xml file</param>
        /// <returns></returns>
        private static string GetUserIndexPath(string userConfigPath)
        {
            string result = String.Empty;

            if (File.Exists(userConfigPath))
            {
                // XPath from the document root; the queue path read below sits beside it under
                // Engine/SearchPlatform.
                result = GetParamFromConfig(userConfigPath, "RootUserSettings/Engine/SearchPlatform/IndexFolder");
            }
            return result;
        }

        /// <summary>
        /// Retrieve the "QueueFolder" param from user config xml file
        /// </summary>
        /// <param name="userConfigPath">Path to the user config.xml file</param>
        /// <returns></returns>
        private static string GetUserQueuePath(string userConfigPath)
        {
            string result = String.Empty;

            if (File.Exists(userConfigPath))
            {
                result = GetParamFromConfig(userConfigPath, "RootUserSettings/Engine/SearchPlatform/QueueFolder");
            }
            return result;
        }

        /// <summary>
        /// Retrieve the a specified parameter from user config xml file
        /// </summary>
        /// <param name="userConfigPath">Path to the user config.xml file</param>
        /// <param name="xmlPath">XPath to an XML element</param>
        /// <returns>The inner text of the desired element. String.Empty if the item isn't available.</returns>
        private static string GetParamFromConfig(string userConfigPath, string xmlPath)
        {
            string result = string.Empty;

            // The file is loaded fresh on every call, and a malformed file throws XmlException to
            // the caller. Only the first match of the XPath is read.
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(userConfigPath);
            XmlNode node = xmlDocument.SelectSingleNode(xmlPath);
            if (!string.IsNullOrEmpty(node?.InnerText))
            {
                result = node.InnerText;
            }

            return result;
        }

        /// <summary>
        /// De-authenticate the installed license.
        /// </summary>
        /// <param name="licenseDirectory">Path to the license directory file.</param>
        private static void DeauthenticateInstalledLicense(Session session, string licenseDirectory)
        {
            // When LicenseFileName is set only that file is processed, whether or not it exists;
            // otherwise every file in the folder matching LicenseFileNameTemplate is. Each file
            // has its own try, so one failing license does not stop the rest.
            session.Log("Begin DeauthenticateInstalledLicense");

            try
            {
                List<string> licenseFiles = new List<string>();

                //If there is a specific license file name, select the file to de-authenticate
                if (!String.IsNullOrEmpty(CustomActionLicensingParameters.LicenseFileName))
                {
                    licenseFiles.Add(Path.Combine(licenseDirectory, CustomActionLicensingParameters.LicenseFileName));
                }
                else //else, select all the licenses
                {
                    licenseFiles.AddRange(Directory.GetFiles(licenseDirectory, CustomActionLicensingParameters.LicenseFileNameTemplate));
                }

                foreach (string licenseFile in licenseFiles)
                {
                    try
                    {
                        AuthenticatedLicenseProvider licenseProvider = new AuthenticatedLicenseProvider(CustomActionLicensingParameters.AuthenticatedLicenseParameters, licenseFile);
                        using (AuthenticatedLicense license = licenseProvider.GetLicense(false, false))
                        {
                            // A file that yields no license is skipped without a log line.
                            if (license == null)
                            {
                                continue;
                            }

                            ISharedEmbeddedXmlLicenseImporter xmlLicenseImporter = new SharedEmbeddedXmlLicenseImporter();

                            if (xmlLicenseImporter.UseEmbeddedLicense && xmlLicenseImporter.IsEmbeddedLicenseKey(license.LicenseKey))
                            {
                                continue; //If embedded license, do not de-authenticate.
                            }

                            // The provider is then asked again, and the log states whether the
                            // license is still authenticated.
                            licenseProvider.DeauthenticateLicense(license);

                            session.Log(!licenseProvider.IsAuthenticated(license)
                                ? license.ProductName + " " + license.LicenseKey + " license was successfully deactivated"
                                : license.ProductName + " " + license.LicenseKey + " license was not successfully deactivated");
                        }
                    }
                    catch (Exception exception)
                    {
                        session.Log(string.Format("De-authentication for '{0}' failed due to the following exception:{1}{2}",
                            licenseFile, Environment.NewLine, exception));
                    }
                }
            }
            catch (Exception exception)
            {
                session.Log(string.Format("De-authentication failed due to the following exception:{0}{1}", Environment.NewLine, exception));
            }

            session.Log("End DeauthenticateInstalledLicense");
        }
        #endregion

        /// <summary>
        /// Selects which executable names GetFileNames accepts; DesktopSearch3 is the only group
        /// with two names.
        /// </summary>
        private enum ProcessGroup
        {
            DesktopSearch4AndUp,
            DesktopSearch3,
            OutlookConnector,
            PluginsService,
        }
    }
}
