/*
 * Runs the custom actions in CustomActions directly against Sessions filled through the indexer
 * and checks their results, their logged output and the files they leave behind. Each test builds
 * a fresh folder under the temp directory, copies program.sh to wherever an action expects an
 * executable, and reads back the .args file to see the exact command line the action used. Console
 * output is redirected so the log written through Session.Log can be searched. Dispose restores
 * the console, clears the environment variables the tests set, and deletes the whole folder.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selnedor.MsiInstaller.Tests
{
    /// <summary>
    /// Runs each custom action on a Session built as the host in stubs/msiexec builds it, with
    /// stubs/program.sh standing in for the programs that the actions start.
    /// </summary>
    public class CustomActionsTests : IDisposable
    {
        /// <summary>
        /// "N" gives 32 hex digits with no hyphens; the trailing "/" lets every path below be built
        /// by plain concatenation, as in root + "ad.txt".
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "ca-" + Guid.NewGuid().ToString("N")) + "/";
        private readonly string app;
        /// <summary>
        /// Session.Log writes to standard output, so this writer receives every logged line once
        /// the constructor redirects the console to it.
        /// </summary>
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter stdout = Console.Out;

        /// <summary>
        /// xUnit makes a new instance for each test, so every test starts with an empty app folder
        /// that already holds install_log.
        /// </summary>
        public CustomActionsTests()
        {
            app = root + "app/";
            Directory.CreateDirectory(app + "install_log");
            // Console.SetOut is process-wide, which is why the assembly disables test
            // parallelization; otherwise tests would read each other's logs.
            Console.SetOut(log);
        }

        public void Dispose()
        {
            Console.SetOut(stdout);
            Environment.SetEnvironmentVariable("EXIT_CODE", null);
            Environment.SetEnvironmentVariable("AD_DIRECTORY", null);
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Copies stubs/program.sh to the path given and returns the path of the .args file it writes.
        /// </summary>
        private static string Install(string path)
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "program.sh"), path);
            return path + ".args";
        }

        /// <summary>
        /// Builds the CustomActionData string a deferred action reads; values may hold '=' because
        /// parsing splits at the first one, but none may hold ';'. BZREGION is empty, yet the
        /// installer test expects us-west on the command line.
        /// </summary>
        private string Deferred(string uiLevel, string remove, string upgrading)
        {
            return "UILevel=" + uiLevel + ";APPLICATIONROOTDIRECTORY=" + app + ";REMOVE=" + remove + ";UPGRADINGPRODUCTCODE=" + upgrading
                + ";OriginalDatabase=" + root + "product.msi;BZEMAIL=user@example.com;BZGROUPID=group1;BZGROUPTOKEN=secret-token"
                + ";BZREGION=;BZSTAGING=staging;BZPARAM=-extra;MsiLogFileLocation=" + root + "msi.log";
        }

        [Fact]
        public void GetActiveDirectoryEmail_TakesTheDomainAccountsEmail()
        {
            // The current account is on the second line, so the lookup must skip a non-matching
            // entry first.
            File.WriteAllText(root + "ad.txt", "other-account other@example.com\n" + Environment.UserName + " user@example.com\n");
            Environment.SetEnvironmentVariable("AD_DIRECTORY", root + "ad.txt");
            var session = new Session { ["BZGROUPID"] = "group1", ["BZGROUPTOKEN"] = "secret-token", ["UILevel"] = "5" };

            Assert.Equal(ActionResult.Success, CustomActions.GetActiveDirectoryEmail(session));
            Assert.Equal("user@example.com", session["BZEMAIL"]);
            // The group token must appear masked in the log and never in clear.
            Assert.Contains("BZGROUPTOKEN=****", log.ToString());
            Assert.DoesNotContain("secret-token", log.ToString());
        }

        [Theory]
        [InlineData(false, "Expected ContextType to be a Domain")]
        [InlineData(true, "No Email found")]
        public void GetActiveDirectoryEmail_FailsForALocalAccountOrOneWithoutEmail(bool listedWithoutEmail, string reason)
        {
            // true lists the account with no e-mail, giving a domain account with no address;
            // false leaves the account out, giving a local account.
            File.WriteAllText(root + "ad.txt", (listedWithoutEmail ? Environment.UserName : "other-account other@example.com") + "\n");
            Environment.SetEnvironmentVariable("AD_DIRECTORY", root + "ad.txt");
            var session = new Session { ["BZGROUPID"] = "group1", ["BZGROUPTOKEN"] = "secret-token" };

            Assert.Equal(ActionResult.Failure, CustomActions.GetActiveDirectoryEmail(session));
            // BZEMAIL was never set, so the indexer returns "" here.
            Assert.Equal("", session["BZEMAIL"]);
            Assert.Contains(reason, log.ToString());
        }

        [Theory]
        [InlineData("BZEMAIL", "given@example.com")]
        [InlineData("REMOVE", "ALL")]
        public void GetActiveDirectoryEmail_SkipsTheLookUp(string property, string value)
        {
            // An e-mail already given, or REMOVE=ALL, makes the action succeed without reading
            // AD_DIRECTORY, which this test never sets.
            var session = new Session { ["BZGROUPID"] = "group1", ["BZGROUPTOKEN"] = "secret-token", [property] = value };

            Assert.Equal(ActionResult.Success, CustomActions.GetActiveDirectoryEmail(session));
            Assert.Equal(property == "BZEMAIL" ? value : "", session["BZEMAIL"]);
        }

        [Theory]
        [InlineData("/")]
        [InlineData("\\")]
        public void RunBzDoInstaller_StartsTheHelperAndKeepsItsFiles(string separator)
        {
            // Both separators are tried; the expected command line repeats folder unchanged after
            // -doinstall while the helper itself sits in app.
            string folder = root + "app" + separator;
            string args = Install(app + "bzdoinstall.exe");
            // This file sits beside product.msi, the OriginalDatabase, and the test expects it
            // moved into the install folder.
            File.WriteAllText(root + "bzinstallername.txt", "name");
            // MsiLogFileLocation points here; Assert.Single requires exactly one copy matching
            // bzinstall-msi-*.log.
            File.WriteAllText(root + "msi.log", "msi log");
            var session = new Session { ["CustomActionData"] = Deferred("2", "", "").Replace(app, folder) };

            Assert.Equal(ActionResult.Success, CustomActions.RunBzDoInstaller(session));
            // UILevel 2 brings -nogui and BZSTAGING brings -staging; BZPARAM's -extra comes last.
            Assert.Equal("-doinstall " + folder + " -nogui -staging -createaccount_or_signinaccount user@example.com none group1 secret-token us-west -extra\n",
                File.ReadAllText(args));
            Assert.Equal("name", File.ReadAllText(app + "bzinstallername.txt"));
            Assert.False(File.Exists(root + "bzinstallername.txt"));
            Assert.Equal("msi log", File.ReadAllText(Assert.Single(Directory.GetFiles(app + "install_log", "bzinstall-msi-*.log"))));
            Assert.Contains("group1 **** us-west", log.ToString());
            Assert.DoesNotContain("secret-token", log.ToString());
        }

        [Fact]
        public void RunBzDoInstaller_RemovesItsCopyWhenTheHelperFails()
        {
            Install(app + "bzdoinstall.exe");
            File.WriteAllText(root + "bzinstallername.txt", "name");
            // A nonzero EXIT_CODE makes the run fail, after which the copied name file must be
            // gone from app.
            Environment.SetEnvironmentVariable("EXIT_CODE", "1");

            Assert.Equal(ActionResult.Failure, CustomActions.RunBzDoInstaller(new Session { ["CustomActionData"] = Deferred("5", "", "") }));
            Assert.False(File.Exists(app + "bzinstallername.txt"));
        }

        [Fact]
        public void RunBzDoInstaller_FailsAtUninstall()
        {
            string args = Install(app + "bzdoinstall.exe");

            // With REMOVE=ALL the action fails before starting the helper, so no .args file
            // appears.
            Assert.Equal(ActionResult.Failure, CustomActions.RunBzDoInstaller(new Session { ["CustomActionData"] = Deferred("5", "ALL", "") }));
            Assert.False(File.Exists(args));
        }

        [Theory]
        [InlineData("4", "0", "-douninstall -nogui\n", ActionResult.Success)]
        [InlineData("5", "3", "-douninstall\n", ActionResult.Failure)]
        public void RunBzDoUninstaller_StartsTheHelper(string uiLevel, string exitCode, string expected, ActionResult result)
        {
            string args = Install(app + "bzdoinstall.exe");
            Environment.SetEnvironmentVariable("EXIT_CODE", exitCode);

            Assert.Equal(result, CustomActions.RunBzDoUninstaller(new Session { ["CustomActionData"] = Deferred(uiLevel, "ALL", "") }));
            Assert.Equal(expected, File.ReadAllText(args));
        }

        [Theory]
        [InlineData("5", "ALL", "{00000000-0000-0000-0000-000000000001}", ActionResult.Success)]
        [InlineData("5", "", "", ActionResult.Failure)]
        [InlineData("none", "ALL", "", ActionResult.Failure)]
        public void RunBzDoUninstaller_StartsNothing(string uiLevel, string remove, string upgrading, ActionResult result)
        {
            string args = Install(app + "bzdoinstall.exe");

            Assert.Equal(result, CustomActions.RunBzDoUninstaller(new Session { ["CustomActionData"] = Deferred(uiLevel, remove, upgrading) }));
            Assert.False(File.Exists(args));
        }

        [Theory]
        [InlineData("2", true)]
        [InlineData("5", false)]
        public void RunBzBui_StartsTheUiThroughExplorer(string uiLevel, bool quiet)
        {
            // WindowsFolder is root, so the action starts root/explorer.exe with bzbui.exe from
            // app as its argument.
            string args = Install(root + "explorer.exe");
            File.WriteAllText(root + "launchbzui.txt", "-quiet");
            var session = new Session { ["UILevel"] = uiLevel, ["APPLICATIONROOTDIRECTORY"] = app, ["WindowsFolder"] = root, ["TempFolder"] = root };

            Assert.Equal(ActionResult.Success, CustomActions.RunBzBui(session));
            // The action returns without waiting for the started program, so the test polls up to
            // 10000 ms until the .args file ends with its newline.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(args) && File.ReadAllText(args).EndsWith("\n"), 10000));
            Assert.Equal(app + "bzbui.exe\n", File.ReadAllText(args));
            // launchbzui.txt in TempFolder survives at UILevel 2 and is deleted at UILevel 5.
            Assert.Equal(quiet, File.Exists(root + "launchbzui.txt"));
        }

        [Fact]
        public void RunBzBui_StartsNothingAtUninstall()
        {
            string args = Install(root + "explorer.exe");
            var session = new Session { ["UILevel"] = "5", ["APPLICATIONROOTDIRECTORY"] = app, ["REMOVE"] = "ALL", ["WindowsFolder"] = root, ["TempFolder"] = root };

            Assert.Equal(ActionResult.Success, CustomActions.RunBzBui(session));
            // Gives any wrongly started program time to write its .args file before its absence is
            // asserted.
            Thread.Sleep(500);
            Assert.False(File.Exists(args));
        }

        [Fact]
        public void CleanUpByUserCancel_DeletesTheInstallFolder()
        {
            File.WriteAllText(app + "bzdoinstall.exe", "");

            Assert.Equal(ActionResult.Success, CustomActions.CleanUpByUserCancel(new Session { ["UILevel"] = "5", ["APPLICATIONROOTDIRECTORY"] = app }));
            Assert.False(Directory.Exists(app));
            // The folder is already gone, so a second cleanup of the same path fails.
            Assert.Equal(ActionResult.Failure, CustomActions.CleanUpByUserCancel(new Session { ["UILevel"] = "5", ["APPLICATIONROOTDIRECTORY"] = app }));
        }

        [Theory]
        [InlineData("bzinstall.xml", "")]
        [InlineData("bzdoinstall.exe", "{00000000-0000-0000-0000-000000000001}")]
        public void CleanUpByUserCancel_KeepsAnEarlierInstall(string file, string upgrading)
        {
            // Either an existing bzinstall.xml or a set UPGRADINGPRODUCTCODE marks an earlier
            // install, and cleanup must keep the folder.
            File.WriteAllText(app + file, "");

            Assert.Equal(ActionResult.Success, CustomActions.CleanUpByUserCancel(new Session { ["UILevel"] = "5", ["APPLICATIONROOTDIRECTORY"] = app, ["UPGRADINGPRODUCTCODE"] = upgrading }));
            Assert.True(File.Exists(app + file));
        }
    }
}
