// Stand-in for the domain's directory (System.DirectoryServices.AccountManagement), which works only
// on Windows in a domain. The domain's accounts are read from the text file named by the environment
// variable AD_DIRECTORY, one line "account e-mail" each, the e-mail optional.
using System;
using System.IO;

namespace System.DirectoryServices.AccountManagement
{
    /// <summary>
    /// Where an account is kept.
    /// </summary>
    public enum ContextType
    {
        Machine,
        Domain
    }

    /// <summary>
    /// A user account.
    /// </summary>
    public class UserPrincipal
    {
        public ContextType ContextType { get; private set; }

        public string EmailAddress { get; private set; }

        /// <summary>
        /// The account that runs this process: a domain account when AD_DIRECTORY lists it, else a
        /// local one with no e-mail.
        /// </summary>
        public static UserPrincipal Current
        {
            get
            {
                string directory = Environment.GetEnvironmentVariable("AD_DIRECTORY");
                if (File.Exists(directory))
                {
                    foreach (string line in File.ReadAllLines(directory))
                    {
                        string[] fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (fields.Length > 0 && String.Equals(fields[0], Environment.UserName, StringComparison.OrdinalIgnoreCase))
                        {
                            return new UserPrincipal { ContextType = ContextType.Domain, EmailAddress = fields.Length > 1 ? fields[1] : null };
                        }
                    }
                }
                return new UserPrincipal { ContextType = ContextType.Machine };
            }
        }
    }
}
