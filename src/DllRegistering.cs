using System;
using System.Diagnostics;
using System.IO;

namespace CDS.CustomAction
{
    /// <summary>
    /// Registers COM dlls through the 64-bit regsvr32, and starts and waits for processes.
    /// </summary>
    internal static class DllRegistering
    {
        /// <summary>
        /// Milliseconds regsvr32 gets to register or unregister a dll.
        /// </summary>
        private const int RegisterTimeout = 60000;

        /// <summary>
        /// Whether the 64-bit regsvr32.exe exists.
        /// </summary>
        public static bool Regsvr32FileExists
        {
            get
            {
                return File.Exists(Regsvr32Path);
            }
        }

        /// <summary>
        /// The 64-bit regsvr32.exe: a 32-bit process on a 64-bit OS reaches it through Sysnative,
        /// since its System32 is redirected to the 32-bit one.
        /// </summary>
        private static string Regsvr32Path
        {
            get
            {
                string systemFolder = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? "Sysnative" : "System32";
                return Path.Combine(Environment.GetEnvironmentVariable("windir"), systemFolder, "regsvr32.exe");
            }
        }

        /// <summary>
        /// Registers the dll silently through regsvr32.
        /// </summary>
        /// <returns>regsvr32's exit code: 0 when registered.</returns>
        public static int RegisterDll(string directory, string fileName)
        {
            return ExecuteProcess(directory, Regsvr32Path, "/s \"" + Path.Combine(directory, fileName) + "\"", RegisterTimeout);
        }

        /// <summary>
        /// Unregisters the dll silently through regsvr32.
        /// </summary>
        /// <returns>regsvr32's exit code: 0 when unregistered.</returns>
        public static int UnregisterDll(string directory, string fileName)
        {
            return ExecuteProcess(directory, Regsvr32Path, "/u /s \"" + Path.Combine(directory, fileName) + "\"", RegisterTimeout);
        }

        /// <summary>
        /// Starts the program through the shell, so that a UAC prompt can show, and waits for it.
        /// </summary>
        /// <param name="timeout">Milliseconds to wait for the exit.</param>
        /// <returns>The exit code; -1 when the program is still running at the timeout.</returns>
        public static int ExecuteProcess(string workingDirectory, string fileName, string arguments, int timeout)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                WorkingDirectory = workingDirectory,
                UseShellExecute = true
            };

            using (Process process = Process.Start(startInfo))
            {
                return WaitProcessExit(process, timeout) ? process.ExitCode : -1;
            }
        }

        /// <summary>
        /// Waits for the process to exit.
        /// </summary>
        /// <param name="timeout">Milliseconds to wait.</param>
        /// <returns>Whether the process exited in time.</returns>
        public static bool WaitProcessExit(Process process, int timeout)
        {
            return process.WaitForExit(timeout);
        }
    }
}
