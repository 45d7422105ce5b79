/*
 * Windows Installer custom actions that fill in the user's e-mail from Active Directory, run
 * bzdoinstall.exe to install or uninstall, start bzbui.exe through explorer.exe, and delete the
 * install folder when a fresh install is cancelled. Each public entry point takes the installer
 * Session and logs its inputs. It then checks REMOVE, and in some actions UPGRADINGPRODUCTCODE, to
 * decide whether it applies to the current operation, and turns any exception into a logged
 * Failure. The install and uninstall actions read CustomActionData instead of session properties,
 * build a command line and hand it to LaunchExe, whose exit-code mapping becomes their result. No
 * state is kept between calls, and MaskSecret keeps the group token out of log lines.
 */
using System;
using System.Diagnostics;
using Microsoft.Deployment.WindowsInstaller;

namespace Selnedor.MsiInstaller
{
    /// <summary>
    /// All members are static and share no fields; each custom action gets everything it needs from
    /// the Session passed in.
    /// </summary>
    public class CustomActions
    {
        /// <summary>
        /// Fills BZEMAIL with the current domain user's e-mail only when BZEMAIL is empty and both
        /// BZGROUPID and BZGROUPTOKEN are set. In every other install case it leaves BZEMAIL as it
        /// is, even if empty, and returns Success. During removal (REMOVE non-empty) it does
        /// nothing.
        /// </summary>
        [CustomActionAttribute]
        public static ActionResult GetActiveDirectoryEmail(Session session)
        {
            session.Log("##### Begin GetActiveDirectoryEmail ###");
            session.Log("##### BZEMAIL=" + session["BZEMAIL"]);
            session.Log("##### BZGROUPID=" + session["BZGROUPID"]);
            // The token is passed as both text and secret, so a non-empty token logs as "****" and
            // an empty one logs as empty.
            session.Log("##### BZGROUPTOKEN=" + MaskSecret(session["BZGROUPTOKEN"], session["BZGROUPTOKEN"]));
            session.Log("##### UILevel=" + session["UILevel"]);


            try
            {
                if (!String.IsNullOrEmpty(session["REMOVE"]))
                {
                    session.Log("Uninstall ignore email.");
                    return ActionResult.Success;
                }

                if (String.IsNullOrEmpty(session["BZEMAIL"])
                    && !String.IsNullOrEmpty(session["BZGROUPID"]) && !String.IsNullOrEmpty(session["BZGROUPTOKEN"]))
                {
                    // UserPrincipal.Current resolves the identity the action runs under; a local,
                    // non-domain account yields a context other than Domain and is rejected by the
                    // check below.
                    var user = System.DirectoryServices.AccountManagement.UserPrincipal.Current;
                    if (user.ContextType != System.DirectoryServices.AccountManagement.ContextType.Domain)
                    {
                        session.Log("Failed in GetActiveDirectoryEmail: Expected ContextType to be a Domain in ActiveDirectory environment");
                        return ActionResult.Failure;
                    }

                    if (String.IsNullOrEmpty(user.EmailAddress))
                    {
                        session.Log("Failed in GetActiveDirectoryEmail: No Email found in ActiveDirectory Domain");
                        return ActionResult.Failure;
                    }

                    // Writing the property makes the found address the BZEMAIL value for the rest
                    // of the installer session; a Failure from either check above leaves it unset.
                    session["BZEMAIL"] = user.EmailAddress;
                    session.Log("End GetActiveDirectoryEmail. result: '" + user.EmailAddress + "'");
                }
                else
                {
                    // Also reached when the group id or token is missing, in which case BZEMAIL
                    // may still be empty even though the message says it was overridden.
                    session.Log("Override email as BZEMAIL value : '" + session["BZEMAIL"] + "'");
                }

                return ActionResult.Success;
            }
            catch (InvalidCastException e)
            {
                // Only this cast failure from the principal lookup gets its own message; any other
                // exception goes to the general handler, which logs the full stack.
                session.Log("Failed in GetActiveDirectoryEmail: Unable to obtain current UserPrincipal. Most likely the action is executed as a service. The msi MUST be executed on behalf of an ActiveDirectory user. Exception:" + e.Message);
                return ActionResult.Failure;
            }
            catch (Exception ex)
            {
                HandleException(session, ex);
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Launches a exe, waiting for it to exit, if requested.
        /// </summary>
        /// <param name="exePath">Path to exe</param>
        /// <param name="exeArgs">Parameters on the command line</param>
        /// <param name="wait">True if you want to wait for closure</param>
        /// <returns>Standard custom action returns for success or fail.</returns>
        private static ActionResult LaunchExe(string exePath, string exeArgs, bool wait)
        {
            // Disposing the Process releases its handle but does not stop the child, so with wait
            // false the child keeps running and its exit code is never read.
            using (Process exe = new Process())
            {
                exe.StartInfo.FileName = exePath;
                exe.StartInfo.Arguments = exeArgs;

                // Start throws if exePath does not exist, and the exception propagates to the
                // calling custom action's catch blocks, which return Failure.
                exe.Start();

                if (wait)
                {
                    exe.WaitForExit();
                    // Exit code 0 maps to Success, 1602 to UserExit so the installer treats the
                    // child's cancel as the user's, and any other code, e.g. 1 or 1603, to
                    // Failure.
                    if (exe.ExitCode == 0)
                    {
                        return ActionResult.Success;
                    }
                    else if (exe.ExitCode == 1602) // user cancel
                    {
                        return ActionResult.UserExit;
                    }
                    else
                    {
                        return ActionResult.Failure;
                    }
                }

                // Reached only when wait is false: Success here means the process started, not
                // that it finished.
                return ActionResult.Success;
            }
        }

        /// <summary>
        /// Runs bzdoinstall.exe -douninstall during a real removal and waits for it, reading all
        /// values from CustomActionData, the channel through which a deferred action receives
        /// property values. Its result is LaunchExe's, so a child exit of 1602 surfaces as
        /// UserExit.
        /// </summary>
        [CustomActionAttribute]
        public static ActionResult RunBzDoUninstaller(Session session)
        {
            session.Log("##### Begin RunBzDoUninstaller ###");
            session.Log("##### UILevel=" + session.CustomActionData["UILevel"]);
            session.Log("##### APPLICATIONROOTDIRECTORY=" + session.CustomActionData["APPLICATIONROOTDIRECTORY"]);
            session.Log("##### REMOVE=" + session.CustomActionData["REMOVE"]);
            session.Log("##### UPGRADINGPRODUCTCODE=" + session.CustomActionData["UPGRADINGPRODUCTCODE"]);

            try
            {
                // Int32.Parse throws FormatException on a missing or empty UILevel, which lands in
                // the general catch and fails the action. Quiet is true only for the silent and
                // reduced UI levels, so basic and full UI runs do not get -nogui.
                int UILevel = Int32.Parse(session.CustomActionData["UILevel"]);
                Boolean quiet = (UILevel == (int)(InstallUIOptions.Silent) || (UILevel == (int)(InstallUIOptions.Reduced)));

                // Proceeds only when REMOVE is set; reaching this action during an install is
                // treated as an error.
                if (String.IsNullOrEmpty(session.CustomActionData["REMOVE"]))
                {
                    session.Log("\"##### Error : It's Uninstall time, not for install.");
                    return ActionResult.Failure;
                }

                // When another product's upgrade is removing this one, the action returns Success
                // without launching the tool, so the uninstall steps run only on a real removal.
                if (!String.IsNullOrEmpty(session.CustomActionData["UPGRADINGPRODUCTCODE"]))
                {
                    session.Log("\"##### Detected Uninstall for Upgrade : It's not real Uninstall time, just return.");
                    return ActionResult.Success;
                }

                // APPLICATIONROOTDIRECTORY is joined without a separator, so it must end with a
                // backslash: "C:\App\" gives "C:\App\bzdoinstall.exe".
                string exePath = session.CustomActionData["APPLICATIONROOTDIRECTORY"] + "bzdoinstall.exe";
                string exeArgs = "-douninstall";
                if (quiet) exeArgs += " -nogui";

                session.Log("##### LaunchExe ###");
                session.Log("##### exePath=" + exePath);
                session.Log("##### exeArgs=" + exeArgs);
                ActionResult r = LaunchExe(exePath, exeArgs, true);
                session.Log("##### Return=" + r.ToString());

                return r;
            }
            catch (InvalidCastException e)
            {
                session.Log("Failed in RunBzDoUninstaller: Exception:" + e.Message);
                return ActionResult.Failure;
            }
            catch (Exception ex)
            {
                HandleException(session, ex);
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Copies bzinstallername.txt from beside the running MSI into the install folder and runs
        /// bzdoinstall.exe -doinstall with folder, UI, staging, account and extra arguments. It
        /// then tidies up the name file and copies the MSI log into install_log.
        /// </summary>
        [CustomActionAttribute]
        public static ActionResult RunBzDoInstaller(Session session)
        {
            session.Log("##### Begin RunBzDoInstaller ###");
            session.Log("##### UILevel=" + session.CustomActionData["UILevel"]);
            session.Log("##### APPLICATIONROOTDIRECTORY=" + session.CustomActionData["APPLICATIONROOTDIRECTORY"]);
            session.Log("##### REMOVE=" + session.CustomActionData["REMOVE"]);
            session.Log("##### OriginalDatabase=" + session.CustomActionData["OriginalDatabase"]);
            session.Log("##### BZEMAIL=" + session.CustomActionData["BZEMAIL"]);
            session.Log("##### BZGROUPID=" + session.CustomActionData["BZGROUPID"]);
            session.Log("##### BZGROUPTOKEN=" + MaskSecret(session.CustomActionData["BZGROUPTOKEN"], session.CustomActionData["BZGROUPTOKEN"]));
            session.Log("##### BZREGION=" + session.CustomActionData["BZREGION"]);
            session.Log("##### BZSTAGING=" + session.CustomActionData["BZSTAGING"]);
            session.Log("##### BZPARAM=" + session.CustomActionData["BZPARAM"]);
            session.Log("##### MsiLogFileLocation=" + session.CustomActionData["MsiLogFileLocation"]);

            try
            {
                // OriginalDatabase is the path of the MSI package being run, so the source file is
                // looked for in the package's folder.
                string bzinstallernameSrc = System.IO.Path.GetDirectoryName(session.CustomActionData["OriginalDatabase"]) + "\\bzinstallername.txt";
                string bzinstallernameDst = session.CustomActionData["APPLICATIONROOTDIRECTORY"] + "bzinstallername.txt";
                Boolean bWrittenBzInstallerName = false;

                session.Log("##### bzinstallernameSrc=" + bzinstallernameSrc);
                session.Log("##### bzinstallernameDst=" + bzinstallernameDst);

                // An existing destination is never overwritten; bWrittenBzInstallerName records
                // whether this run created it, so the failure cleanup below removes only a file
                // this run wrote.
                if (System.IO.File.Exists(bzinstallernameSrc) && !System.IO.File.Exists(bzinstallernameDst))
                {
                    System.IO.File.Copy(bzinstallernameSrc, bzinstallernameDst);
                    bWrittenBzInstallerName = true;
                }

                int UILevel = Int32.Parse(session.CustomActionData["UILevel"]);
                Boolean quiet = (UILevel == (int)(InstallUIOptions.Silent) || (UILevel == (int)(InstallUIOptions.Reduced)));

                // Only install runs proceed; any REMOVE value fails the action before the tool is
                // launched.
                if (!String.IsNullOrEmpty(session.CustomActionData["REMOVE"]))
                {
                    session.Log("\"##### Error : It's Install time, not for uninstall.");
                    return ActionResult.Failure;
                }

                string exePath = session.CustomActionData["APPLICATIONROOTDIRECTORY"] + "bzdoinstall.exe";
                // The install folder is wrapped in quotes because it can contain spaces, and its
                // trailing backslashes are doubled so that they do not escape the closing quote; the
                // values appended after it are not quoted, so an e-mail, group id, token or region
                // containing a space would split into extra arguments.
                string exeArgs = "-doinstall \"";
                // For "C:\Program Files\App\" this yields -doinstall "C:\Program Files\App\\", and
                // with quiet set the line becomes -doinstall "C:\Program Files\App\\" -nogui.
                exeArgs += System.Text.RegularExpressions.Regex.Replace(session.CustomActionData["APPLICATIONROOTDIRECTORY"], @"(\\+)$", "$1$1");
                exeArgs += "\"";
                if (quiet) exeArgs += " -nogui";

                // BZSTAGING becomes a switch by prefixing a dash: a value of staging adds "
                // -staging".
                if (!String.IsNullOrEmpty(session.CustomActionData["BZSTAGING"]))
                {
                    exeArgs += " -";
                    exeArgs += session.CustomActionData["BZSTAGING"];
                }

                // The account arguments are added only when e-mail, group id and token are all
                // present; otherwise none are passed and BZREGION is ignored. With all three set,
                // the arguments read -createaccount_or_signinaccount, then the e-mail, none, the
                // group id, the token and the region, in that fixed order.
                if (!String.IsNullOrEmpty(session.CustomActionData["BZEMAIL"])
                    && !String.IsNullOrEmpty(session.CustomActionData["BZGROUPID"]) && !String.IsNullOrEmpty(session.CustomActionData["BZGROUPTOKEN"]))
                {
                    exeArgs += " -createaccount_or_signinaccount";
                    exeArgs += " ";
                    exeArgs += session.CustomActionData["BZEMAIL"];
                    exeArgs += " none"; // password, no password
                    exeArgs += " ";
                    exeArgs += session.CustomActionData["BZGROUPID"];
                    exeArgs += " ";
                    exeArgs += session.CustomActionData["BZGROUPTOKEN"];

                    //Region
                    if (!String.IsNullOrEmpty(session.CustomActionData["BZREGION"]))
                    {
                        exeArgs += " ";
                        exeArgs += session.CustomActionData["BZREGION"];
                    }
                    else
                        exeArgs += " us-west"; //default region, used for offline legacy group
                }

                // BZPARAM is appended verbatim at the end, so it can carry further switches after
                // everything built above.
                if (!String.IsNullOrEmpty(session.CustomActionData["BZPARAM"]))
                {
                    exeArgs += " ";
                    exeArgs += session.CustomActionData["BZPARAM"];
                }

                session.Log("##### LaunchExe ###");
                session.Log("##### exePath=" + exePath);
                // Every occurrence of the token in the command line is shown as ****; an empty
                // token leaves the logged line unchanged.
                session.Log("##### exeArgs=" + MaskSecret(exeArgs, session.CustomActionData["BZGROUPTOKEN"]));

                ActionResult r = LaunchExe(exePath, exeArgs, true);
                session.Log("##### Return=" + r.ToString());

                // The source name file is deleted whatever the launch result, so one install
                // attempt consumes it.
                if (System.IO.File.Exists(bzinstallernameSrc))
                {
                    session.Log("##### bzinstallernameSrc delete");
                    System.IO.File.Delete(bzinstallernameSrc);
                }

                // On any result other than Success, including UserExit, the copied name file is
                // removed, but only if this run created it.
                if (r != ActionResult.Success)
                {
                    if (bWrittenBzInstallerName && System.IO.File.Exists(bzinstallernameDst))
                    {
                        session.Log("##### bzinstallernameDst delete");
                        System.IO.File.Delete(bzinstallernameDst);
                    }
                }

                // The log copy runs whatever r is. The 14-digit yyyyMMddHHmmss stamp gives each
                // run its own file, and overwrite true replaces a file from the same second. An
                // exception here turns the result into Failure through the general catch.
                if (System.IO.File.Exists(session.CustomActionData["MsiLogFileLocation"]))
                {
                    System.IO.File.Copy(session.CustomActionData["MsiLogFileLocation"],
                         session.CustomActionData["APPLICATIONROOTDIRECTORY"] + "install_log\\bzinstall-msi-" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + ".log", true);
                }

                return r;
            }
            catch (InvalidCastException e)
            {
                session.Log("Failed in RunBzDoInstaller: Exception:" + e.Message);
                return ActionResult.Failure;
            }
            catch (Exception ex)
            {
                HandleException(session, ex);
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Starts bzbui.exe without waiting and returns Success once the launcher process has
        /// started. The quiet flag goes into launchbzui.txt in the temp folder instead of onto the
        /// command line. Does nothing during removal.
        /// </summary>
        [CustomActionAttribute]
        public static ActionResult RunBzBui(Session session)
        {
            session.Log("##### Begin RunBzBui ###");
            session.Log("##### UILevel=" + session["UILevel"]);
            session.Log("##### APPLICATIONROOTDIRECTORY=" + session["APPLICATIONROOTDIRECTORY"]);
            session.Log("##### REMOVE=" + session["REMOVE"]);

            try
            {
                // Unlike the install and uninstall actions, this one reads UILevel and the folders
                // directly from session properties.
                int UILevel = Int32.Parse(session["UILevel"]);
                Boolean quiet = (UILevel == (int)(InstallUIOptions.Silent) || (UILevel == (int)(InstallUIOptions.Reduced)));

                if (!String.IsNullOrEmpty(session["REMOVE"]))
                {
                    session.Log("\"##### Ignore : It's Initial UI time, not for uninstall.");
                    return ActionResult.Success;
                }

                // Run under user level, "explorer.exe bzbui.exe".
                string exeUserLevelLauncher = session["WindowsFolder"] + "explorer.exe";
                string exePath = session["APPLICATIONROOTDIRECTORY"] + "bzbui.exe";
                string tempParamPath = session["TempFolder"] + "launchbzui.txt";

                session.Log("##### LaunchExe ###");
                session.Log("##### explorerPath=" + exeUserLevelLauncher);
                session.Log("##### exePath=" + exePath);
                session.Log("##### tempParamPath=" + tempParamPath);

                // A leftover file from an earlier quiet run is deleted first, so a non-quiet run
                // leaves neither the file nor a stale -quiet flag.
                if (System.IO.File.Exists(tempParamPath))
                {
                    System.IO.File.Delete(tempParamPath);
                }

                if (quiet)
                {
                    System.IO.File.WriteAllText(tempParamPath, "-quiet");
                }
                
                // The launcher is explorer.exe with the bzbui path as its only argument, and the
                // Process is disposed right after Start, which does not end the started process.
                using (Process exe = new Process())
                {
                    exe.StartInfo.FileName = exeUserLevelLauncher;
                    exe.StartInfo.Arguments = exePath;
                    exe.StartInfo.UseShellExecute = false;
                    exe.StartInfo.CreateNoWindow = true; // we don't care stdout at this moment, no consol shows.
                    exe.Start();
                }

                return ActionResult.Success;               
            }
            catch (InvalidCastException e)
            {
                session.Log("Failed in RunBzDoInstaller: Exception:" + e.Message);
                return ActionResult.Failure;
            }
            catch (Exception ex)
            {
                HandleException(session, ex);
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Format the exception log and write it.
        /// </summary>
        /// <param name="session">Installer session for logging.</param>
        /// <param name="ex">The exception to log.</param>
        private static void HandleException(Session session, Exception ex)
        {
            // Exception.ToString includes the type, message, inner exceptions and stack trace, so
            // this single log line is the full diagnostic for every general catch block.
            session.Log("Error: Exception during custom action execution:" + ex.ToString());
        }

        /// <summary>
        /// Replaces every occurrence of a secret in a text written to the log.
        /// </summary>
        private static string MaskSecret(string text, string secret)
        {
            // Returns the text unchanged when either value is null or empty, which also keeps
            // String.Replace from being called with an empty search string, which it rejects.
            // Example: text "-x abc" with secret "abc" becomes "-x ****".
            if (String.IsNullOrEmpty(text) || String.IsNullOrEmpty(secret))
                return text;
            return text.Replace(secret, "****");
        }

        /// <summary>
        /// Deletes the whole install folder after a cancelled fresh install. It returns Success
        /// without deleting anything during removal, during an upgrade, or when bzinstall.xml is
        /// already in the folder.
        /// </summary>
        [CustomActionAttribute]
        public static ActionResult CleanUpByUserCancel(Session session)
        {
            session.Log("##### Begin CleanUpByUserCancel ###");
            session.Log("##### UILevel=" + session["UILevel"]);
            session.Log("##### APPLICATIONROOTDIRECTORY=" + session["APPLICATIONROOTDIRECTORY"]);
            session.Log("##### REMOVE=" + session["REMOVE"]);
            session.Log("##### UPGRADINGPRODUCTCODE=" + session["UPGRADINGPRODUCTCODE"]);
            session.Log("##### BzExecutable=" + session["BzExecutable"]);

            try
            {
                // An invalid UILevel throws here and fails the action before any check or
                // deletion.
                int UILevel = Int32.Parse(session["UILevel"]);

                if (!String.IsNullOrEmpty(session["REMOVE"]))
                {
                    session.Log("\"##### Error : It's for install time only.");
                    return ActionResult.Success;
                }

                if (!String.IsNullOrEmpty(session["UPGRADINGPRODUCTCODE"]))
                {
                    session.Log("\"##### Detected user cancel for Upgrade : It should preserve existing files, just return.");
                    return ActionResult.Success;
                }

                // A bzinstall.xml in the folder is taken as a sign of an existing installation,
                // whose files must survive the cancel.
                if (System.IO.File.Exists(session["APPLICATIONROOTDIRECTORY"] + "bzinstall.xml"))
                {
                    session.Log("\"##### Detected user cancel for Upgrade : Found bzinstall.xml It should preserve existing files, just return.");
                    return ActionResult.Success;
                }

                // remove installed folder at cancel case.
                string installPath = session["APPLICATIONROOTDIRECTORY"];

                session.Log("##### Remove Installed Folder by User Cancel ###");
                session.Log("##### installPath=" + installPath);

                // The recursive delete removes the folder and everything in it; a missing folder
                // or a locked file throws, and the general catch turns that into Failure.
                System.IO.Directory.Delete(installPath, true);

                return ActionResult.Success;
            }
            catch (InvalidCastException e)
            {
                session.Log("Failed in CleanUpByUserCancel: Exception:" + e.Message);
                return ActionResult.Failure;
            }
            catch (Exception ex)
            {
                HandleException(session, ex);
                return ActionResult.Failure;
            }
        }
    }
}
