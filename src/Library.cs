using System;
using System.Runtime.InteropServices;
using Microsoft.Deployment.WindowsInstaller;

namespace CDS.CustomAction
{
    /// <summary>
    /// A dll loaded into this process, whose exported functions are called through delegates.
    /// </summary>
    internal sealed class Library : IDisposable
    {
        private IntPtr handle = IntPtr.Zero;

        /// <summary>
        /// Loads the dll.
        /// </summary>
        /// <param name="path">Path to the dll.</param>
        /// <param name="session">Session object, to log a failure.</param>
        /// <returns>Success when loaded, else Failure.</returns>
        public ActionResult Init(string path, Session session)
        {
            handle = SafeNativeMethods.LoadLibrary(path);
            if (handle == IntPtr.Zero)
            {
                session.Log("Unable to load " + path + ", error " + Marshal.GetLastWin32Error());
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// The exported function as a delegate of the given type.
        /// </summary>
        /// <returns>The delegate, or null when the dll does not export the function.</returns>
        public Delegate GetProcedure(string name, Type delegateType)
        {
            IntPtr address = SafeNativeMethods.GetProcAddress(handle, name);
            return address == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer(address, delegateType);
        }

        public void Dispose()
        {
            if (handle != IntPtr.Zero)
            {
                SafeNativeMethods.FreeLibrary(handle);
                handle = IntPtr.Zero;
            }
        }
    }
}
