using System;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace Copernic.Common.SharedLibrary.System.Registry
{
    /// <summary>
    /// <see cref="IRegistryManager"/> over HKEY_LOCAL_MACHINE in the 32-bit or the 64-bit
    /// registry view.
    /// </summary>
    public class RegistryManager : IRegistryManager
    {
        private readonly RegistryKey baseKey;

        /// <summary>
        /// The registry roots a manager can work below.
        /// </summary>
        public enum BaseKeys
        {
            LocalMachine32,
            LocalMachine64,
        }

        public RegistryManager(BaseKeys baseKey)
        {
            // Any value other than LocalMachine64 selects the 32-bit view.
            RegistryView view = baseKey == BaseKeys.LocalMachine64 ? RegistryView.Registry64 : RegistryView.Registry32;
            // A failure to open the hive surfaces from the constructor as a
            // RegistryManagerException.
            this.baseKey = Run("open the local machine key", () => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view));
        }

        public bool KeyExists(string keyPath)
        {
            return Run("open " + keyPath, () =>
            {
                // A missing key gives null here, so KeyExists returns false instead of throwing.
                using (RegistryKey key = baseKey.OpenSubKey(keyPath))
                {
                    return key != null;
                }
            });
        }

        public void CreateSubKey(string keyPath)
        {
            Run("create " + keyPath, () =>
            {
                using (RegistryKey key = baseKey.CreateSubKey(keyPath))
                {
                    return key != null;
                }
            });
        }

        public void DeleteKey(string keyPath)
        {
            Run("delete " + keyPath, () =>
            {
                // DeleteSubKeyTree throws ArgumentException for a missing key, and Run turns that
                // into a RegistryManagerException; the tests rely on this.
                baseKey.DeleteSubKeyTree(keyPath);
                return true;
            });
        }

        public object GetValue(string keyPath, string valueName, object defaultValue)
        {
            return Run("read " + keyPath + "\\" + valueName, () =>
            {
                using (RegistryKey key = baseKey.OpenSubKey(keyPath))
                {
                    // A missing key and a missing value both yield defaultValue.
                    return key == null ? defaultValue : key.GetValue(valueName, defaultValue);
                }
            });
        }

        public void WriteValue(string keyPath, string valueName, object value, bool createKey)
        {
            Run("write " + keyPath + "\\" + valueName, () =>
            {
                // With createKey false, OpenSubKey is asked for write access, and a missing key
                // gives null.
                using (RegistryKey key = createKey ? baseKey.CreateSubKey(keyPath) : baseKey.OpenSubKey(keyPath, true))
                {
                    if (key == null)
                    {
                        // This IOException reaches the caller wrapped by Run, as the
                        // InnerException of a RegistryManagerException.
                        throw new IOException("The key " + keyPath + " does not exist.");
                    }

                    // Only int values are stored as DWord; every other value is written with the
                    // String kind.
                    key.SetValue(valueName, value, value is int ? RegistryValueKind.DWord : RegistryValueKind.String);
                    return true;
                }
            });
        }

        public void Dispose()
        {
            baseKey.Dispose();
        }

        /// <summary>
        /// Runs one registry operation, turning its failures into a RegistryManagerException.
        /// </summary>
        private static T Run<T>(string operation, Func<T> registryOperation)
        {
            try
            {
                return registryOperation();
            }
            catch (Exception ex) when (ex is IOException || ex is SecurityException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                throw new RegistryManagerException("Unable to " + operation + ".", ex);
            }
        }
    }
}
