/*
 * Checks Launcher's settings store, its copying of backups to a cloud folder with pruning, and its
 * auto-start registry value. TempInstall points Launcher.Root at a fresh temporary folder for each
 * test, so settings.ini, backups and the cloud folder all live under root and are deleted
 * afterwards.
 */
using System;
using System.IO;
using System.Linq;
using NewsPlayout;
using Xunit;

namespace NewsPlayout.Tests
{
    public class LauncherTests : TempInstall
    {
        [Fact]
        public void AppBaseFollowsCentralUrlAndSettingsSurviveRestart()
        {
            // With no central_url stored, AppBase is the local web server on port 8899.
            Assert.Equal("http://127.0.0.1:8899/", Launcher.AppBase);
            Launcher.SetSetting("central_url", "https://news.example/np//");
            Assert.Equal("https://news.example/np/", Launcher.AppBase);
            // The value itself holds '=', so reading it back needs the key and value split at the
            // first '=' only.
            Launcher.SetSetting("backup_copy_dir", "/mnt/a=b");
            // An empty central_url counts as unset and brings AppBase back to the local address.
            Launcher.SetSetting("central_url", "");
            Assert.Equal("http://127.0.0.1:8899/", Launcher.AppBase);
            // Another process reading the same install folder (a restart) sees the stored values.
            Assert.Contains("backup_copy_dir=/mnt/a=b", File.ReadAllLines(Path.Combine(root, "data", "settings.ini")));
            Assert.Equal("/mnt/a=b", Launcher.GetSetting("backup_copy_dir", ""));
            // A key never written gives back the default passed in, here "1".
            Assert.Equal("1", Launcher.GetSetting("keep_awake", "1"));
        }

        [Fact]
        public void CopyToCloudKeepsTheNewestSevenZips()
        {
            string backup = Path.Combine(root, "NewsPlayout-Backup-2026-12-20.zip"), cloud = Path.Combine(root, "cloud");
            File.WriteAllText(backup, "zip");
            // This first copy runs before backup_copy_dir is set and before the cloud folder
            // exists; the test only needs it not to throw.
            Launcher.CopyToCloud(backup);
            Directory.CreateDirectory(cloud);
            // i = 1 makes the newest daily backup, one day old, and i = 8 the oldest, eight days
            // old.
            for (int i = 1; i <= 8; i++)
            {
                string f = Path.Combine(cloud, "NewsPlayout-Backup-2026-12-1" + (10 - i) + ".zip");
                File.WriteAllText(f, "zip");
                File.SetLastWriteTime(f, DateTime.Now.AddDays(-i));
            }
            // The photos zip is thirty days old, so pruning by age alone would delete it first;
            // pruning must touch only files named like daily backups.
            File.WriteAllText(Path.Combine(cloud, "holiday-photos.zip"), "the user's");
            File.SetLastWriteTime(Path.Combine(cloud, "holiday-photos.zip"), DateTime.Now.AddDays(-30));
            File.WriteAllText(Path.Combine(cloud, "notes.txt"), "kept");
            Launcher.SetSetting("backup_copy_dir", cloud);
            // A backup saved into the cloud folder itself is not copied onto itself; the oldest daily backup is pruned.
            string inCloud = Path.Combine(cloud, "into-cloud-itself.zip");
            File.WriteAllText(inCloud, "zip");
            // The file is already in the cloud folder, so it stays as written, yet the pruning
            // still runs and drops the oldest of the eight daily backups.
            Launcher.CopyToCloud(inCloud);
            Assert.Equal("zip", File.ReadAllText(inCloud));
            Assert.False(File.Exists(Path.Combine(cloud, "NewsPlayout-Backup-2026-12-12.zip")));
            Launcher.CopyToCloud(backup);
            // Copying the newest backup makes eight again, so the then-oldest goes and seven
            // remain. Ordinal sorting puts the capital "N" names before the lowercase ones.
            Assert.Equal(new[] { "NewsPlayout-Backup-2026-12-14.zip", "NewsPlayout-Backup-2026-12-15.zip", "NewsPlayout-Backup-2026-12-16.zip",
                "NewsPlayout-Backup-2026-12-17.zip", "NewsPlayout-Backup-2026-12-18.zip", "NewsPlayout-Backup-2026-12-19.zip",
                "NewsPlayout-Backup-2026-12-20.zip", "holiday-photos.zip", "into-cloud-itself.zip", "notes.txt" },
                Directory.GetFiles(cloud).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray());
        }

        [Fact]
        public void AutoStartWritesAndClearsTheRunValue()
        {
            Launcher.AutoStart = true;
            Assert.True(Launcher.AutoStart);
            using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal("\"" + Path.Combine(root, "NewsPlayout.exe") + "\"", k.GetValue("NewsPlayout"));
            // Turning auto-start off must clear the Run value so that reading AutoStart gives
            // false.
            Launcher.AutoStart = false;
            Assert.False(Launcher.AutoStart);
        }
    }
}
