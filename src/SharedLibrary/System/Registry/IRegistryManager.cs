using System;

namespace Copernic.Common.SharedLibrary.System.Registry
{
    /// <summary>
    /// Reads and writes keys and values below one registry root. Every failure comes out as a
    /// <see cref="RegistryManagerException"/>.
    /// </summary>
    public interface IRegistryManager : IDisposable
    {
        /// <summary>
        /// Whether the key exists below the root.
        /// </summary>
        /// <param name="keyPath">Path of the key, relative to the root.</param>
        bool KeyExists(string keyPath);

        /// <summary>
        /// Creates the key, and every missing key above it.
        /// </summary>
        /// <param name="keyPath">Path of the key, relative to the root.</param>
        void CreateSubKey(string keyPath);

        /// <summary>
        /// Deletes the key and all below it.
        /// </summary>
        /// <param name="keyPath">Path of the key, relative to the root.</param>
        void DeleteKey(string keyPath);

        /// <summary>
        /// Reads a value of the key.
        /// </summary>
        /// <param name="keyPath">Path of the key, relative to the root.</param>
        /// <param name="valueName">Name of the value.</param>
        /// <param name="defaultValue">What is returned when the key or the value is missing.</param>
        object GetValue(string keyPath, string valueName, object defaultValue);

        /// <summary>
        /// Writes a value of the key: an int as a DWORD, a string as a string.
        /// </summary>
        /// <param name="keyPath">Path of the key, relative to the root.</param>
        /// <param name="valueName">Name of the value.</param>
        /// <param name="value">The value to write.</param>
        /// <param name="createKey">Whether a missing key is created; when false, a missing key is an error.</param>
        void WriteValue(string keyPath, string valueName, object value, bool createKey);
    }
}
