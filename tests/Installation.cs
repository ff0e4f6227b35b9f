using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CDS.CustomAction.Tests
{
    /// <summary>
    /// One install session opened as the example host opens it, with its log in a file, a clean
    /// registry and temporary folders that are deleted at the end.
    /// </summary>
    internal sealed class Installation : IDisposable
    {
        private readonly string logFile;
        private readonly List<string> folders = new List<string>();

        public Installation()
        {
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE", false);

            logFile = Path.Combine(NewFolder(), "install.log");
            Installer.EnableLog(InstallLogModes.Info | InstallLogModes.User | InstallLogModes.Error, logFile);
            Session = Installer.OpenPackage(string.Empty, true);
        }

        public Session Session { get; }

        /// <summary>
        /// What the session logged so far.
        /// </summary>
        public string Log
        {
            get
            {
                return File.ReadAllText(logFile);
            }
        }

        /// <summary>
        /// The folder where the stand-ins of stubs/windows were built.
        /// </summary>
        public static string StandIns
        {
            get
            {
                return Path.GetDirectoryName(typeof(Installation).Assembly.Location);
            }
        }

        /// <summary>
        /// A new empty folder with an all lower case path, deleted at the end.
        /// </summary>
        public string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "cds-test-" + Guid.NewGuid().ToString("N"));
            folders.Add(folder);
            return Directory.CreateDirectory(folder).FullName;
        }

        /// <summary>
        /// Writes a shell script that records its arguments in "&lt;path&gt;.ran" and exits with the code.
        /// </summary>
        public static void WriteProgram(string path, int exitCode)
        {
            File.WriteAllText(path, "#!/bin/sh\necho \"$@\" > \"$0.ran\"\nexit " + exitCode + "\n");
            MakeExecutable(path);
        }

        public static void MakeExecutable(string path)
        {
            Assert.Equal(0, chmod(path, Convert.ToUInt32("755", 8)));
        }

        /// <summary>
        /// A private constant of CustomActions, so that the tests write no name it holds.
        /// </summary>
        public static string Constant(string name)
        {
            return (string)typeof(CustomActions).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
        }

        /// <summary>
        /// The string literals a custom action's code holds, read from its IL (ldstr, 0x72).
        /// </summary>
        public static IEnumerable<string> Literals(string action)
        {
            MethodInfo method = typeof(CustomActions).GetMethod(action);
            byte[] il = method.GetMethodBody().GetILAsByteArray();
            return Enumerable.Range(0, il.Length - 4)
                .Where(i => il[i] == 0x72 && il[i + 4] == 0x70)
                .Select(i => method.Module.ResolveString(BitConverter.ToInt32(il, i + 1)))
                .Distinct();
        }

        public void Dispose()
        {
            Session.Dispose();
            foreach (string folder in folders.Where(Directory.Exists))
            {
                Directory.Delete(folder, true);
            }
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, uint mode);
    }
}
