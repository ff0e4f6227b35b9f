// Stand-in for WMI (System.Management) on Linux: answers the one query the custom actions make,
// SELECT ProcessId, ExecutablePath, CommandLine FROM Win32_Process, from /proc.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// Runs a WQL query over the running processes.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex ProcessQuery = new Regex(@"^\s*SELECT\s+(?<properties>.+?)\s+FROM\s+Win32_Process\s*$", RegexOptions.IgnoreCase);

        private readonly string[] properties;

        public ManagementObjectSearcher(string query)
        {
            Match match = ProcessQuery.Match(query);
            if (!match.Success)
            {
                throw new NotSupportedException("Unsupported query: " + query);
            }
            properties = match.Groups["properties"].Value.Split(',').Select(property => property.Trim()).ToArray();
        }

        /// <summary>
        /// One object for each process running now.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            List<ManagementObject> processes = new List<ManagementObject>();
            foreach (string folder in Directory.GetDirectories("/proc"))
            {
                uint processId;
                if (uint.TryParse(Path.GetFileName(folder), out processId))
                {
                    processes.Add(new ManagementObject(ReadProcess(folder, processId)));
                }
            }
            return new ManagementObjectCollection(processes);
        }

        public void Dispose()
        {
        }

        private Dictionary<string, object> ReadProcess(string folder, uint processId)
        {
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (string property in properties)
            {
                switch (property.ToLowerInvariant())
                {
                    case "processid":
                        values[property] = processId;
                        break;
                    case "executablepath":
                        values[property] = ReadLink(Path.Combine(folder, "exe"));
                        break;
                    case "commandline":
                        values[property] = ReadCommandLine(Path.Combine(folder, "cmdline"));
                        break;
                    default:
                        throw new NotSupportedException("Unsupported property: " + property);
                }
            }
            return values;
        }

        /// <summary>
        /// The target of a /proc link, null where it can't be read (another user's process, or
        /// one that just ended).
        /// </summary>
        private static string ReadLink(string link)
        {
            byte[] buffer = new byte[4096];
            long length = NativeMethods.readlink(link, buffer, buffer.Length);
            return length < 0 ? null : Text.Encoding.UTF8.GetString(buffer, 0, (int)length);
        }

        /// <summary>
        /// The command line, its NUL-separated arguments joined by spaces; null where it can't be read.
        /// </summary>
        private static string ReadCommandLine(string file)
        {
            try
            {
                return File.ReadAllText(file).TrimEnd('\0').Replace('\0', ' ');
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        private static class NativeMethods
        {
            [Runtime.InteropServices.DllImport("libc", SetLastError = true)]
            public static extern long readlink(string path, byte[] buffer, long size);
        }
    }

    /// <summary>
    /// The objects a query found.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// One object a query found, its properties read by name.
    /// </summary>
    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!properties.TryGetValue(propertyName, out value))
                {
                    throw new ArgumentException("Not found: " + propertyName);
                }
                return value;
            }
        }
    }
}
