// Stand-in for Windows Installer (msiexec): runs one custom action with the properties given to it.
using System;
using System.Reflection;
using Microsoft.Deployment.WindowsInstaller;

namespace Selnedor.MsiInstaller
{
    public static class Program
    {
        /// <summary>
        /// msiexec.exe ACTION [NAME=VALUE]...: sets each property on a new Session, calls the custom
        /// action ACTION and exits 0 for Success, 1 for any other result.
        /// </summary>
        public static int Main(string[] args)
        {
            MethodInfo action = args.Length == 0 ? null : typeof(CustomActions).GetMethod(args[0], BindingFlags.Public | BindingFlags.Static);
            if (action == null || !action.IsDefined(typeof(CustomActionAttribute), false))
            {
                Console.Error.WriteLine("usage: msiexec.exe ACTION [NAME=VALUE]...");
                return 2;
            }

            Session session = new Session();
            for (int i = 1; i < args.Length; i++)
            {
                int separator = args[i].IndexOf('=');
                session[args[i].Substring(0, separator)] = args[i].Substring(separator + 1);
            }

            ActionResult result = (ActionResult)action.Invoke(null, new object[] { session });
            Console.WriteLine(args[0] + " returned " + result);
            return result == ActionResult.Success ? 0 : 1;
        }
    }
}
