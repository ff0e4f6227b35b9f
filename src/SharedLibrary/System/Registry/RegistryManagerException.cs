using System;

namespace Copernic.Common.SharedLibrary.System.Registry
{
    /// <summary>
    /// A failure of a <see cref="IRegistryManager"/> member; the original error is the
    /// InnerException.
    /// </summary>
    [Serializable]
    public class RegistryManagerException : Exception
    {
        public RegistryManagerException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
