/*
 * Runs the setup assembly under mono as a child process and checks the install folder, exit code,
 * log and per-user uninstall registry key. Each test gets a fresh folder that is both the working
 * directory and TMPDIR. Dispose deletes the uninstall key only when its InstallLocation lies
 * inside this test's folder, so any other install's key is left alone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using NewsPlayoutSetup;
using Xunit;

namespace NewsPlayout.Tests
{
    /// <summary>Runs NewsPlayoutSetup.exe as Main is run, in a temporary folder that is also its temp folder.</summary>
    public class SetupTests : IDisposable
    {
        readonly string temp = Path.Combine(Path.GetTempPath(), "np-setup-" + Guid.NewGuid().ToString("N"));

        public SetupTests() { Directory.CreateDirectory(temp); }

        public void Dispose()
        {
            using (var k = Registry.CurrentUser.OpenSubKey(Paths.UninstallKey))
                if (k != null && ((string)k.GetValue("InstallLocation") ?? "").StartsWith(temp)) { k.Close(); Registry.CurrentUser.DeleteSubKeyTree(Paths.UninstallKey); }
            try { Directory.Delete(temp, true); } catch { }
        }

        int Setup(params string[] args)
        {
            // Each argument is wrapped in double quotes so that paths with spaces, such as "a
            // file", stay one argument.
            var psi = new ProcessStartInfo("mono", "\"" + typeof(Paths).Assembly.Location + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, WorkingDirectory = temp };
            // Pointing TMPDIR here puts the setup's log in the test folder, where the failure test
            // reads it.
            psi.EnvironmentVariables["TMPDIR"] = temp;
            using (var p = Process.Start(psi)) { p.WaitForExit(); return p.ExitCode; }
        }

        [Fact]
        public void SilentInstallRegistersUnlessNoregAndKeepsTheSecret()
        {
            string dir = Path.Combine(temp, "NewsPlayout"), secret = Path.Combine(dir, "app", "app_secret.php");
            // The first run ends /D with a separator and the second does not; both must reach the
            // same folder. /NOREG skips both uninstall.exe and the registry key.
            Assert.Equal(0, Setup("/S", "/D=" + dir + Path.DirectorySeparatorChar, "/NOREG"));
            Assert.True(File.Exists(Path.Combine(dir, "NewsPlayout.exe")));
            Assert.True(File.Exists(Path.Combine(dir, "mariadb", "bin", "mysqld.exe")));
            Assert.False(File.Exists(Path.Combine(dir, "uninstall.exe")));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Paths.UninstallKey));

            // A reinstall over the same folder must keep an existing app_secret.php.
            File.WriteAllText(secret, "<?php return 'this install';");
            Assert.Equal(0, Setup("/S", "/D=" + dir));
            Assert.Equal("<?php return 'this install';", File.ReadAllText(secret));
            Assert.True(File.Exists(Path.Combine(dir, "uninstall.exe")));
            using (var k = Registry.CurrentUser.OpenSubKey(Paths.UninstallKey))
            {
                Assert.Equal(dir, k.GetValue("InstallLocation"));
                Assert.Equal("\"" + Path.Combine(dir, "uninstall.exe") + "\" /uninstall", k.GetValue("UninstallString"));
            }
        }

        [Fact]
        public void FailedSilentInstallExitsOneAndWritesItsLog()
        {
            string file = Path.Combine(temp, "a file");
            File.WriteAllText(file, "");
            // The install folder would lie below an existing file, so it cannot be created; setup
            // must exit with 1 and log the exception.
            Assert.Equal(1, Setup("/S", "/D=" + Path.Combine(file, "NewsPlayout")));
            Assert.Contains("Exception", File.ReadAllText(Path.Combine(temp, "NewsPlayoutSetup.log")));
        }
    }
}
