// Stand-in for Windows Installer's managed API (Microsoft.Deployment.WindowsInstaller), which only
// wraps msi.dll and so cannot run outside Windows Installer. Holds only what the custom actions call.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    /// <summary>
    /// The result that a custom action hands back to the installer.
    /// </summary>
    public enum ActionResult
    {
        Success,
        UserExit,
        Failure
    }

    /// <summary>
    /// Windows Installer's UILevel values that the custom actions compare with.
    /// </summary>
    public enum InstallUIOptions
    {
        Silent = 2,
        Reduced = 4
    }

    /// <summary>
    /// Marks a method as a custom action that the host may call.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class CustomActionAttribute : Attribute
    {
    }

    /// <summary>
    /// The installer's properties and log, as one custom action sees them.
    /// </summary>
    public class Session
    {
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        /// <summary>
        /// A property's value; "" for a property never set, as Windows Installer gives.
        /// </summary>
        public string this[string property]
        {
            get
            {
                string value;
                return properties.TryGetValue(property, out value) ? value : "";
            }
            set
            {
                properties[property] = value;
            }
        }

        /// <summary>
        /// The values that a deferred action receives in the property CustomActionData.
        /// </summary>
        public CustomActionData CustomActionData
        {
            get
            {
                return new CustomActionData(this["CustomActionData"]);
            }
        }

        /// <summary>
        /// Writes a line to the installer's log, here standard output.
        /// </summary>
        public void Log(string msg)
        {
            Console.WriteLine(msg);
        }
    }

    /// <summary>
    /// KEY=VALUE pairs separated by ';', as a deferred action receives them.
    /// </summary>
    public class CustomActionData
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public CustomActionData(string data)
        {
            foreach (string pair in data.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int separator = pair.IndexOf('=');
                values[pair.Substring(0, separator)] = pair.Substring(separator + 1);
            }
        }

        /// <summary>
        /// A key's value; throws KeyNotFoundException for a key that is not there.
        /// </summary>
        public string this[string key]
        {
            get
            {
                return values[key];
            }
        }
    }
}
