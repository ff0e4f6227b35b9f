using System;
using System.Reflection;
using Microsoft.Deployment.WindowsInstaller;

namespace CDS.CustomAction.Example
{
    /// <summary>
    /// Does the installer's part for one custom action: opens an install session on the Windows
    /// Installer engine, sets the properties given, and calls the action with the session.
    /// </summary>
    internal static class Program
    {
        private const string Usage = "usage: mono RunCustomAction.exe <Action> [PROPERTY=value ...]";

        private static int Main(string[] args)
        {
            MethodInfo action = args.Length == 0 ? null : typeof(CustomActions).GetMethod(args[0], BindingFlags.Public | BindingFlags.Static);
            if (action == null || action.GetCustomAttribute<CustomActionAttribute>() == null)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            using (Session session = Installer.OpenPackage(string.Empty, true))
            {
                for (int i = 1; i < args.Length; i++)
                {
                    int equals = args[i].IndexOf('=');
                    if (equals <= 0)
                    {
                        Console.Error.WriteLine(Usage);
                        return 2;
                    }
                    session[args[i].Substring(0, equals)] = args[i].Substring(equals + 1);
                }

                ActionResult result = (ActionResult)action.Invoke(null, new object[] { session });
                Console.WriteLine(action.Name + " returned " + result);
                return result == ActionResult.Failure ? 1 : 0;
            }
        }
    }
}
