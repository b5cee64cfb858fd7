/*
 * Starts, stops and restarts the database and web servers copied from the build output into a
 * temporary install, and checks them through TCP connects, HTTP requests and the MariaDB client.
 * The constructor copies the mariadb and apache trees under root before each test. Tests share the
 * stored password in data/db.secret, which Sql reads for every statement. Dispose stops the
 * servers before the base class restores Root and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using NewsPlayout;
using Xunit;

namespace NewsPlayout.Tests
{
    public class ServerTests : TempInstall
    {
        /// <summary>A temporary install folder holding the bundled servers of NewsPlayout's build output.</summary>
        public ServerTests()
        {
            foreach (string f in Directory.GetFiles(Path.Combine(Build, "mariadb"), "*", SearchOption.AllDirectories)
                .Concat(Directory.GetFiles(Path.Combine(Build, "apache"), "*", SearchOption.AllDirectories)))
            {
                // Each f begins with Build, so cutting that prefix off leaves the relative path:
                // Build + "/apache/bin/httpd.exe" becomes root + "/apache/bin/httpd.exe".
                string to = root + f.Substring(Build.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
        }

        public override void Dispose()
        {
            Launcher.StopServers();
            base.Dispose();
        }

        static bool Answers(int port, string address = "127.0.0.1")
        {
            // Only a refused or failed connection, a SocketException, counts as not listening; any
            // other exception fails the test.
            try { using (new TcpClient(address, port)) return true; } catch (SocketException) { return false; }
        }

        [Fact]
        public void ServersStartServePagesAndStop()
        {
            Launcher.StartServers();
            // The first start creates the database password file; the second start below must
            // reuse it.
            Assert.True(File.Exists(Path.Combine(root, "data", "db.secret")));
            Assert.True(Answers(3399));
            // The web server titles a page from its route, so "dashboard" gives "Dashboard".
            Assert.Contains("<title>Dashboard", Launcher.HttpGet(Launcher.AppBase + "dashboard", 5000));
            // The streaming flag starts false in every newly started web server process.
            Assert.Contains("\"program\":false", Launcher.HttpGet(Launcher.AppBase + "api/streaming", 5000));
            Launcher.StopServers();
            Assert.False(Answers(3399));
            Assert.False(Answers(8899));
            // The second start keeps the first run's password and data folder.
            string secret = File.ReadAllText(Path.Combine(root, "data", "db.secret"));
            Launcher.StartServers();
            Assert.Equal(secret, File.ReadAllText(Path.Combine(root, "data", "db.secret")));
            Assert.True(Answers(8899));
        }

        /// <summary>One statement through Debian's MariaDB client on the test's database server; its output.</summary>
        string Sql(string statement)
        {
            // -N drops column headers, so a one-value query returns just the value. The statement
            // sits inside double quotes and must not contain any.
            var psi = new ProcessStartInfo("mariadb", "-h127.0.0.1 -P3399 -uroot -N -e \"" + statement + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            // MYSQL_PWD hands the password to the client without putting it on the command line.
            psi.EnvironmentVariables["MYSQL_PWD"] = File.ReadAllText(Path.Combine(root, "data", "db.secret")).Trim();
            using (var p = Process.Start(psi)) { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); Assert.Equal(0, p.ExitCode); return o.Trim(); }
        }

        [Fact]
        public void RestoreGivesBackTheBackupAndRefusesOtherZips()
        {
            Launcher.StartServers();
            string key = Path.Combine(root, "app", "app_secret.php"), backup = Path.Combine(root, "b.zip"), other = Path.Combine(root, "other.zip");
            Directory.CreateDirectory(Path.GetDirectoryName(key));
            File.WriteAllText(key, "old key");
            Launcher.SetSetting("zoom", "125");
            // The newsplayout database exists after StartServers; the table and row are the state
            // the backup must later bring back.
            Sql("CREATE TABLE newsplayout.tickers (t VARCHAR(40)); INSERT INTO newsplayout.tickers VALUES ('old news')");
            Launcher.Backup(backup);
            // After the backup, the data, the table list, a setting and the key file all change,
            // so the restore can be checked on each.
            Sql("UPDATE newsplayout.tickers SET t = 'new news'; CREATE TABLE newsplayout.later (n INT)");
            Launcher.SetSetting("zoom", "150");
            File.WriteAllText(key, "new key");

            using (var z = ZipFile.Open(other, ZipArchiveMode.Create)) z.CreateEntry("photo.jpg");
            // A zip holding only a photo is no backup: Restore must throw, leave the database as
            // it was and create no safety-copy folder.
            Assert.ThrowsAny<Exception>(() => Launcher.Restore(other));
            Assert.Equal("new news", Sql("SELECT t FROM newsplayout.tickers"));
            Assert.False(Directory.Exists(Launcher.BackupDir));

            Launcher.Restore(backup);
            Assert.Equal("old news", Sql("SELECT t FROM newsplayout.tickers"));
            // The table made after the backup is gone, so the restore replaces the database
            // instead of merging into it.
            Assert.Equal("tickers", Sql("SHOW TABLES FROM newsplayout"));
            Assert.Equal("125", Launcher.GetSetting("zoom", ""));
            Assert.Equal("old key", File.ReadAllText(key));
            // The safety copy holds the data from before the restore.
            using (var safety = ZipFile.OpenRead(Assert.Single(Directory.GetFiles(Launcher.BackupDir))))
            using (var r = new StreamReader(safety.GetEntry("database.sql").Open()))
                Assert.Contains("new news", r.ReadToEnd());
        }

        [Fact]
        public void PhoneControlOpensTheWebServerToTheNetworkOnly()
        {
            // The test needs a machine with at least one non-loopback network address.
            string[] lan = Launcher.LanAddresses();
            Assert.NotEmpty(lan);
            Assert.All(lan, a => Assert.False(System.Net.IPAddress.IsLoopback(System.Net.IPAddress.Parse(a))));
            Launcher.SetSetting("lan", "1");
            Launcher.RestartWeb();
            Assert.True(Answers(8899, lan[0]));
            Launcher.SetSetting("lan", "0");
            Launcher.RestartWeb();
            // With lan off, the web server is reachable only through loopback.
            Assert.False(Answers(8899, lan[0]));
            Assert.True(Answers(8899));
        }

        [Fact]
        public void CheckForUpdatesComparesWithTheNewestVersion()
        {
            string latest = Path.Combine(root, "apache", "bin", "latest-version.txt");
            // The web server reads this file on each api/version request, so the later change is
            // seen without a restart.
            File.WriteAllText(latest, "1.9.0");
            Launcher.RestartWeb();
            Assert.Contains("You have the newest version", MainForm.UpdateText());
            File.WriteAllText(latest, "1.10.0");
            // Compared as text, "1.10.0" would sort below "1.9.0"; this assertion needs the
            // version parts compared as numbers.
            Assert.Contains("A newer version is available: 1.10.0", MainForm.UpdateText());
            Launcher.StopServers();
            // With the servers stopped the request fails, and the text must report the failure.
            Assert.Contains("The check for updates failed", MainForm.UpdateText());
        }
    }
}
